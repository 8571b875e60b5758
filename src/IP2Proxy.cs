/*
 * Performs one scheduled download of the IP2Proxy database in the same way as the IP2Location
 * updater, but with its own registry key, its own log and a daily schedule with no day-of-month
 * setting. State written back to the key carries the in-progress flag, the attempt count and the
 * outcome between timer ticks.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;


namespace IP2LocationDownloader
{
    public class IP2Proxy
    {
        private static readonly string BaseKey = "SOFTWARE\\IP2LocationDownloader\\";

        private static RegistryKey GetBase()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Opens or creates the writable IP2Proxy subkey, separate from the IP2Location one.
        /// </summary>
        private static RegistryKey CreateOrOpenSub()
        {
            return GetBase().CreateSubKey(BaseKey + "IP2Proxy", RegistryKeyPermissionCheck.Default);

        }

        public static void Update()
        {
            var last_attempt = DateTime.Now;
            var FailedTime = DateTime.Now;
            int DownloadCounter;
            DateTime LastUpdate;
            var Downloading = false;
            var CurrentStatus = "Failed";
            string Token;
            string DBCode;
            string FilePath;
            string UpdateTime;
            string BaseURL;
            using (var key = CreateOrOpenSub())
            {
                DownloadCounter = Conversions.ToInteger(key.GetValue("DownloadCounter"));
                LastUpdate = Conversions.ToDate(key.GetValue("LastUpdate"));
                Downloading = Conversions.ToBoolean(key.GetValue("Downloading"));
                CurrentStatus = Conversions.ToString(key.GetValue("Status"));
                // DownloadToken, DatabaseCode, FilePath and UpdateTime must exist, since ToString
                // is called on them directly; DownloadURL falls back to a default.
                Token = key.GetValue("DownloadToken").ToString();
                DBCode = key.GetValue("DatabaseCode").ToString();
                FilePath = key.GetValue("FilePath").ToString();
                UpdateTime = key.GetValue("UpdateTime").ToString();
                BaseURL = key.GetValue("DownloadURL", "https://www.ip2location.com/download/").ToString();
            }
            // && binds tighter than ||, so this returns while a run is active, before UpdateTime,
            // or after UpdateTime when the last run succeeded less than 24 hours ago. After a
            // failure the last clause is false, so every later tick that day retries until the
            // counter reaches 3. In the minute equal to UpdateTime neither time clause holds: with
            // UpdateTime "03:00", a tick at 03:00 goes on even after a recent success.
            if (Downloading || Operators.CompareString(DateTime.Now.ToString("HH:mm"), UpdateTime, false) < 0 
                            || Operators.CompareString(DateTime.Now.ToString("HH:mm"), UpdateTime, false) > 0 
                               && Operators.CompareString(CurrentStatus, "Success", false) == 0 
                               && (DateTime.Now - LastUpdate).TotalHours < 24d)
                return;
            // Allows three attempts, for counters 0 to 2. The raised counter is saved before the
            // download, so an attempt that throws still counts.
            if (DownloadCounter < 3)
            {
                DownloadCounter += 1;
                using (var key = CreateOrOpenSub())
                {
                    key.SetValue("DownloadCounter", DownloadCounter);
                    // Marked before the download so a later tick skips this job. If anything below
                    // throws, the run is marked Failed and the flag cleared before the exception
                    // goes on.
                    key.SetValue("Downloading", true);
                }
                try
                {
                    string DBURL = BaseURL + "?token=" + Token + "&file=" + DBCode;
                    // The zip is saved as DatabaseCode.zip in FilePath, replacing an earlier copy
                    // of that name.
                    string FileName = DBCode + ".zip";
                    string DLFile = Path.Combine(FilePath, FileName);
                    using (var wc = new WebClient())
                    {
                        wc.DownloadFile(DBURL, DLFile);
                    }
                    var fi = new FileInfo(DLFile);
                    // Rounded thousands of bytes; a result below 10, such as 9 for 9,400 bytes,
                    // marks the run Failed without an exception.
                    int dlFileSize = checked((int)Math.Round(fi.Length / 1000d));
                    if (dlFileSize < 10)
                    {
                        Log.WriteIP2ProxyLog("IP2Proxy download failed.");
                        using (var key = CreateOrOpenSub())
                        {
                            key.SetValue("DownloadCounter", DownloadCounter);
                            key.SetValue("Status", "Failed");
                            key.SetValue("Downloading", false);
                        }
                    }

                    else
                    {
                        string file = FilePath + @"\" + FileName;
                        string extractRoot = Path.GetFullPath(string.IsNullOrEmpty(FilePath) ? "." : FilePath);
                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            extractRoot += Path.DirectorySeparatorChar;
                        using (var archive = ZipFile.OpenRead(file))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // Skips entries that resolve outside the folder. Because
                                // extractRoot ends in a separator, a sibling folder sharing its
                                // name prefix does not match.
                                string destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                                if (!destination.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                entry.ExtractToFile(destination, true);
                            }
                        }
                        using (var key = CreateOrOpenSub())
                        {
                            // LastUpdate gets the start time of this call, so the next 24-hour
                            // window is measured from when the attempt began.
                            key.SetValue("LastUpdate", last_attempt);
                            key.SetValue("DownloadCounter", 0);
                            key.SetValue("Status", "Success");
                            key.SetValue("Downloading", false);
                            key.SetValue("NotificationValue", 1);
                        }
                    }
                }
                catch
                {
                    using (var key = CreateOrOpenSub())
                    {
                        // Clears the in-progress flag before rethrowing; otherwise every later
                        // tick would return at the schedule check.
                        key.SetValue("Status", "Failed");
                        key.SetValue("Downloading", false);
                    }
                    throw;
                }


            }
            else
            {
                // Reached once three attempts are spent. Because only a success resets the
                // counter, each later tick after UpdateTime comes here, raising the counter and
                // setting NotificationValue 2.
                using (var key = CreateOrOpenSub())
                {
                    key.SetValue("Status", "Failed");
                    key.SetValue("Failed", FailedTime);
                    Log.WriteIP2ProxyLog("IP2Proxy exceeded max retries.");
                    DownloadCounter += 1;
                    key.SetValue("DownloadCounter", DownloadCounter);
                    key.SetValue("NotificationValue", 2);
                }
            }




        }
    }
}
