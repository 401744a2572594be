/*
 * Any command-line argument sends the arguments to iUpdateLib.LibMain; with none, ServiceBase.Run
 * hosts an iUpdate instance as a Windows service.
 */
using System;
using System.ServiceProcess;

namespace com.bratanix {
    static class Program {
        private static void Main(String[] args) {
            if ( args.Length > 0 ) {
                iUpdateLib lib = new iUpdateLib();
                lib.LibMain(args);
            } else {
                ServiceBase[] s = new ServiceBase[] {new iUpdate()};
                ServiceBase.Run(s);
            }
        }
    }
}
