/*
 * Adds custom install steps. After install it launches the application and its read-me, resets the
 * two config flags in the registry and starts the service. On uninstall it removes the whole
 * registry tree, ends running copies of the application and resets its settings.
 */
using System;
using System.IO;
using IP2LocationDownloader.My;
using Microsoft.Win32;


namespace IP2LocationDownloader
{
    [System.ComponentModel.RunInstaller(true)]
    public class Installer_Class : System.Configuration.Install.Installer
    {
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
        }

        /// <summary>
        /// Parent of the IP2Location and IP2Proxy subkeys, so deleting it on uninstall removes
        /// their settings and state too.
        /// </summary>
        private string basekey;

        public Installer_Class()
        {
            basekey = "SOFTWARE\\IP2LocationDownloader";
            InitializeComponent();
        }

        private RegistryKey GetBase()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // Both paths are built from the folder of the installed assembly; the text file is
            // opened through the shell's associated program.
            System.Diagnostics.Process.Start(Path.GetDirectoryName(Context.Parameters["AssemblyPath"]) + @"\IP2LocationDownloader.exe");
            System.Diagnostics.Process.Start(Path.GetDirectoryName(Context.Parameters["AssemblyPath"]) + @"\Read Me.txt");

            // CreateSubKey with writable true opens or creates the key, and both flags are
            // overwritten with false on every commit.
            using (var hklm = GetBase())
            using (var key = hklm.CreateSubKey(basekey, true))
            {
                key.SetValue("IP2LocationConfig", false);
                key.SetValue("IP2ProxyConfig", false);
            }
            using (var sc = new System.ServiceProcess.ServiceController("IP2Location Downloader Service"))
            {
                // A stopped or stopping service is started once it has stopped; in any other state
                // it is left as it is.
                if (sc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped) | sc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.StopPending))
                {
                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    sc.Start();
                }
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);

            using (var key = GetBase())
            {
                // Passing false avoids an exception when the key tree is already gone.
                key.DeleteSubKeyTree(basekey, false);
            }

            // Every running process of that name is killed and awaited; failures, such as a
            // process that has already exited, are ignored.
            var processes = System.Diagnostics.Process.GetProcessesByName("IP2LocationDownloader");
            for (int i = 0, loopTo = processes.Length - 1; i <= loopTo; i++)
            {
                var p = processes[i];
                try
                {
                    p.Kill();
                    p.WaitForExit();
                }
                catch (Exception ex)
                {

                }
            }
            // Resets the application's settings to their defaults.
            MySettingsProperty.Settings.Reset();
        }

    }
}
