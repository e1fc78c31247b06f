/*
 * Registers the proxy as a Windows service that runs under LocalSystem and starts automatically,
 * then starts it as soon as installation commits.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ETMSProxy
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            this.Committed += new System.Configuration.Install.InstallEventHandler(ProjectInstaller_Committed);
        }

        /// <summary>
        /// Handling Committed rather than AfterInstall means the service starts only once the whole
        /// install transaction has succeeded. The name comes from InitializeComponent, so that must
        /// run first.
        /// </summary>
        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            ServiceController controller = new ServiceController(this.serviceInstaller1.ServiceName);
            controller.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.Description = "Handles any possible issues with ET's Master Server and proxies through requests to a Fallback server if required.";
            this.serviceInstaller1.DisplayName = "ET Master Server Proxy Service";
            this.serviceInstaller1.ServiceName = "ET Master Server Proxy";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }
}
