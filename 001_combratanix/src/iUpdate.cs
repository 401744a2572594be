using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;

namespace com.bratanix {
    public class iUpdate : ServiceBase {
        private iUpdateMain ssrv;
        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker bg;

        public iUpdate() {
            InitializeComponent();
        }

        protected override void OnStart(String[] args) {
            // The work runs on a background thread so OnStart returns promptly to the service
            // controller.
            bg.RunWorkerAsync();
        }

        protected override void OnStop() {
            ssrv.Abort = true; // Ask the worker to terminate just in case
            // 25 polls of 200 ms give the five-second limit; after that OnStop returns even if the
            // worker is still busy.
            int counter = 0;
            // After 5 seconds give up on waiting ...
            while ( bg.IsBusy && counter < 25 ) {
                counter++;
                Thread.Sleep(200);
            }
        }

        private void bg_DoWork(object sender, DoWorkEventArgs e) {
            try {
                iUpdateLib.MyLog(ServiceName,"Service started",EventLogEntryType.Information);
                ssrv = new iUpdateMain(ServiceName);
                ssrv.Main();
                iUpdateLib.MyLog(ServiceName,"Service stopped",EventLogEntryType.Information);
            } catch(Exception exc) {
                // Exceptions are logged and not rethrown, so the worker finishes normally.
                iUpdateLib.MyLog(ServiceName,String.Format("Exception: {0}",exc.Message),EventLogEntryType.Information);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.bg = new System.ComponentModel.BackgroundWorker();
            this.bg.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bg_DoWork);
            this.ServiceName = "iUpdate";
        }
    }
}
