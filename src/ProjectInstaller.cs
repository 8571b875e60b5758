/*
 * Registers the Windows service with the installer; it runs under the LocalSystem account and
 * starts automatically. The service name here matches the one the service sets for itself and the
 * one Installer_Class looks up to start it, so all three must change together.
 */
namespace IP2LocationDownloader
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        // Installer overrides Dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        // Required by the Component Designer
        private System.ComponentModel.IContainer components;

        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.  
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ServiceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            ServiceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            ServiceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            ServiceProcessInstaller1.Password = null;
            ServiceProcessInstaller1.Username = null;
            ServiceInstaller1.ServiceName = "IP2Location Downloader Service";
            ServiceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            Installers.AddRange(new System.Configuration.Install.Installer[] { ServiceProcessInstaller1, ServiceInstaller1 });
        }

        /// <summary>
        /// Synchronized makes the setter lock the instance while it runs.
        /// </summary>
        internal virtual System.ServiceProcess.ServiceProcessInstaller ServiceProcessInstaller1 { get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                                                                                                  set; }

        internal virtual System.ServiceProcess.ServiceInstaller ServiceInstaller1 { get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                                                                                     set; }
    }
}
