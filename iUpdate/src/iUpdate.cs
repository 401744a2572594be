/*
 * Runs the service's work on a BackgroundWorker so OnStart can return at once: bg_DoWork builds
 * iUpdateMain, calls its Main and logs start, stop and exceptions. OnStop signals termination
 * through the stopping flag and iUpdateMain.Abort, then waits up to five seconds for the worker.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;

namespace com.bratanix {
    public class iUpdate : ServiceBase {
        private iUpdateMain ssrv;
        private bool stopping;
        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker bg;

        public iUpdate() {
            InitializeComponent();
        }

        protected override void OnStart(String[] args) {
            // Returning quickly matters because the service control manager treats a slow OnStart
            // as a failed start.
            bg.RunWorkerAsync();
        }

        protected override void OnStop() {
            stopping = true; // a worker that has not built ssrv yet reads this
            if (ssrv != null) { ssrv.Abort = true; } // Ask the worker to terminate just in case
            int counter = 0;
            // After 5 seconds give up on waiting ...
            while ( bg.IsBusy && counter < 25 ) {
                // Polls every 200 ms, so 25 checks cover the limit; OnStop then returns even if
                // the worker is still busy.
                counter++;
                Thread.Sleep(200);
            }
        }

        private void bg_DoWork(object sender, DoWorkEventArgs e) {
            try {
                iUpdateLib.MyLog(ServiceName,"Service started",EventLogEntryType.Information);
                ssrv = new iUpdateMain(ServiceName);
                // Covers a stop that arrived before ssrv was assigned, when OnStop could not yet
                // set Abort itself.
                if (stopping) { ssrv.Abort = true; }
                ssrv.Main();
                iUpdateLib.MyLog(ServiceName,"Service stopped",EventLogEntryType.Information);
            } catch(Exception exc) {
                iUpdateLib.MyLog(ServiceName,String.Format("Exception: {0}",exc.Message),EventLogEntryType.Error);
                Stop(); // the service does nothing more: don't leave it reported as running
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
