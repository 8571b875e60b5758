using System;
using System.Runtime.CompilerServices;
using System.Timers;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;


namespace IP2LocationDownloader
{
    /// <summary>
    /// Windows service running one timer per database; each job runs only while its StartService
    /// value is true.
    /// </summary>
    [DesignerGenerated()]
    public class IP2Service : System.ServiceProcess.ServiceBase
    {
        private Timer proxyTimer;
        private Timer locationTimer;
        private bool update;
        /// <summary>
        /// The interval of both timers: one minute, in milliseconds.
        /// </summary>
        private int minute = 60000;

        private readonly string BaseKey = "SOFTWARE\\IP2LocationDownloader\\";

        private RegistryKey GetBase()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        private RegistryKey CreateOrOpenSubIP2Proxy()
        {
            return GetBase().CreateSubKey(BaseKey + "IP2Proxy", RegistryKeyPermissionCheck.Default);
        }

        private RegistryKey CreateOrOpenSubIP2Location()
        {
            return GetBase().CreateSubKey(BaseKey + "IP2Location", RegistryKeyPermissionCheck.Default);
        }

        public IP2Service()
        {

            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Timer raises Elapsed on a thread-pool thread, so both jobs can run at the same time.
            proxyTimer = new Timer();
            proxyTimer.Interval = minute;
            locationTimer = new Timer();
            locationTimer.Interval = minute;
            locationTimer.Elapsed += IP2LocationRun;
            proxyTimer.Elapsed += IP2ProxyRun;
            proxyTimer.Enabled = true;
            locationTimer.Enabled = true;
            Log.WriteIP2LocationLog("Starting IP2Location timer.");
            Log.WriteIP2ProxyLog("Starting IP2Proxy timer.");
        }

        private void IP2ProxyRun(object sender, ElapsedEventArgs e)
        {
            bool ConfigStart = false;

            using (var key = CreateOrOpenSubIP2Proxy())
            {
                // A missing StartService value counts as false; any other value goes through
                // Conversions.ToBoolean.
                ConfigStart = Conversions.ToBoolean(Interaction.IIf(key.GetValue("StartService") == null, false, RuntimeHelpers.GetObjectValue(key.GetValue("StartService"))));
            }
            if (!ConfigStart)
            {
            }
            else
            {
                // Stopped during the update so a long download isn't started again by the next
                // tick. It is started again even if Update throws.
                proxyTimer.Stop();
                try
                {
                    IP2Proxy.Update();
                }
                finally
                {
                    proxyTimer.Start();
                }
            }
        }

        private void IP2LocationRun(object sender, ElapsedEventArgs e)
        {
            bool ConfigStart = false;
            using (var key = CreateOrOpenSubIP2Location())
            {
                ConfigStart = Conversions.ToBoolean(Interaction.IIf(key.GetValue("StartService") == null, false, RuntimeHelpers.GetObjectValue(key.GetValue("StartService"))));
            }
            if (!ConfigStart)
            {
            }
            else
            {
                // Stopped during the update so a long download isn't started again by the next
                // tick. It is started again even if Update throws.
                locationTimer.Stop();
                try
                {
                    IP2Location.Update();
                }
                finally
                {
                    locationTimer.Start();
                }
            }
        }

        protected override void OnStop()
        {
            // Disabling stops later ticks, but an update already running is not interrupted.
            proxyTimer.Enabled = false;
            locationTimer.Enabled = false;
            Log.WriteIP2LocationLog("Stopping IP2Location timer.");
            Log.WriteIP2ProxyLog("Stopping IP2Proxy timer.");
        }

        // Required by the Component Designer
        private System.ComponentModel.IContainer components;

        // NOTE: The following procedure is required by the Component Designer
        // It can be modified using the Component Designer.  
        // Do not modify it using the code editor.
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            ServiceName = "IP2Location Downloader Service";
        }

        //Service overrides dispose to clean up the component list.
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

        [System.MTAThread()]
        [System.Diagnostics.DebuggerNonUserCode()]
        public static void Main()
        {
            var ServicesToRun = new System.ServiceProcess.ServiceBase[] { new IP2Service() };
            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
    }
}
