namespace IP2LocationDownloader.My
{
    /// <summary>
    /// The application settings, laid out as Visual Basic's My.Settings; it holds no setting of
    /// its own, and Installer_Class.Uninstall resets it.
    /// </summary>
    [System.Runtime.CompilerServices.CompilerGenerated()]
    internal sealed partial class MySettings : System.Configuration.ApplicationSettingsBase
    {
        private static MySettings defaultInstance = (MySettings)Synchronized(new MySettings());

        public static MySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }

    internal static class MySettingsProperty
    {
        internal static MySettings Settings
        {
            get
            {
                return MySettings.Default;
            }
        }
    }
}
