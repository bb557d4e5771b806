/*
 * Registers the program as the SharpHal Windows service under the LocalSystem account with
 * automatic start, and starts it right after installation. The RunInstaller attribute lets
 * installation tools find this class, and InitializeComponent builds both installers and hooks up
 * the after-install handler.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace Lantedor.Sharp.Hal
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region Public Fields

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Fields

        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        #endregion

        #region Private Methods

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            // The name must match the ServiceName set in InitializeComponent, or Start fails
            // because no such service exists.
            using (ServiceController hal = new ServiceController("SharpHal"))
                hal.Start();
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Provides an interface between applications and Sharp hardware";
            this.serviceInstaller1.DisplayName = "Lantedor Sharp - HAL";
            this.serviceInstaller1.ServiceName = "SharpHal";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
