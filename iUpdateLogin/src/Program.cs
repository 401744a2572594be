/*
 * Runs the message loop for a new iUpdateLogin on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace iUpdateLogin {
    static class Program {
        [STAThread]
        private static void Main() {
            Application.Run(new iUpdateLogin());
        }
    }
}
