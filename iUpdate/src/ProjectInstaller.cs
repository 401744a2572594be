/*
 * Lets installer tools register the iUpdate service: RunInstaller marks the class, and
 * InitializeComponent sets the LocalSystem account, automatic start and the names.
 */
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;

namespace com.bratanix {
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller iUpdateProcessInstaller;
        private System.ServiceProcess.ServiceInstaller iUpdateInstaller;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.iUpdateProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.iUpdateInstaller = new System.ServiceProcess.ServiceInstaller();
            this.iUpdateProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.iUpdateProcessInstaller.Password = null;
            this.iUpdateProcessInstaller.Username = null;
            this.iUpdateInstaller.DisplayName = "Fabrikam iUpdate";
            this.iUpdateInstaller.ServiceName = "iUpdate";
            this.iUpdateInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.iUpdateProcessInstaller,this.iUpdateInstaller});
        }
        public ProjectInstaller(){InitializeComponent();}
    }
}
