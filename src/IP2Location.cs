/*
 * Performs one scheduled download of the IP2Location database, keeping both its settings and its
 * state in the IP2Location registry key under HKLM. Update reads the key and returns unless the
 * configured day and time have come and a day has passed since the last success. Otherwise it
 * downloads a zip into FilePath and extracts it there. DownloadCounter, Downloading, Status,
 * LastUpdate and NotificationValue are written back so later calls see whether a run is active,
 * how many attempts were made and how the last one ended.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;


namespace IP2LocationDownloader
{
    public class IP2Location
    {
        private static readonly string BaseKey = "SOFTWARE\\IP2LocationDownloader\\";

        /// <summary>
        /// Opens HKLM in the 64-bit view, so the same keys are used whether this process runs as
        /// 32- or 64-bit.
        /// </summary>
        private static RegistryKey GetBase()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        
        private static RegistryKey CreateOrOpenSub()
        {
            return GetBase().CreateSubKey(BaseKey + "IP2Location", RegistryKeyPermissionCheck.Default);
        }

        public static void Update()
        {
            // Taken at the start; on success this moment, not the end of the download, becomes
            // LastUpdate.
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
            string UpdateDay;
            using (var key = CreateOrOpenSub())
            {
                DownloadCounter = Conversions.ToInteger(key.GetValue("DownloadCounter"));
                LastUpdate = Conversions.ToDate(key.GetValue("LastUpdate"));
                Downloading = Conversions.ToBoolean(key.GetValue("Downloading"));
                CurrentStatus = Conversions.ToString(key.GetValue("Status"));
                // These values are read with ToString directly, so DownloadToken, DatabaseCode,
                // FilePath, UpdateTime and UpdateDay must exist or Update throws before any state
                // changes.
                Token = key.GetValue("DownloadToken").ToString();
                DBCode = key.GetValue("DatabaseCode").ToString();
                FilePath = key.GetValue("FilePath").ToString();
                UpdateTime = key.GetValue("UpdateTime").ToString();
                BaseURL = key.GetValue("DownloadURL", "https://www.ip2location.com/download/").ToString();
                // Padded to match the dd format used below: a stored 5 becomes "05".
                UpdateDay = key.GetValue("UpdateDay").ToString().PadLeft(2, '0');
            }
            // Returns while a run is marked active, on any other day of the month, before
            // UpdateTime, or within 24 hours of the last success. Times compare as ordinal
            // strings, which orders zero-padded HH:mm correctly: with UpdateTime "03:00", a tick
            // at "02:59" returns and one at "03:01" goes on.
            if (Downloading || Operators.CompareString(DateTime.Now.ToString("dd"), UpdateDay, false) != 0 || Operators.CompareString(DateTime.Now.ToString("HH:mm"), UpdateTime, false) < 0 || (DateTime.Now - LastUpdate).TotalHours < 24d)
            {
                return;
            }            
            else if (DownloadCounter < 3)
            {
                // Counters of 0, 1 and 2 allow an attempt, giving three attempts between
                // successes. The raised value is stored before downloading, so an exception still
                // uses up an attempt.
                DownloadCounter += 1;
                using (var key = CreateOrOpenSub())
                {
                    key.SetValue("DownloadCounter", DownloadCounter);
                    // Marked before the download begins so a later tick skips this job. If
                    // anything below throws, the run is marked Failed and the flag cleared before
                    // the exception goes on.
                    key.SetValue("Downloading", true);
                }
                try
                {
                    string DBURL = BaseURL + "?token=" + Token + "&file=" + DBCode;
                    string FileName = DBCode + ".zip";
                    string DLFile = Path.Combine(FilePath, FileName);
                    using (var wc = new WebClient())
                    {
                        wc.DownloadFile(DBURL, DLFile);
                    }
                    var fi = new FileInfo(DLFile);
                    // Length in thousands of bytes, rounded; a result under 10 counts as a failed
                    // download, e.g. 4,200 bytes gives 4. This path throws nothing and leaves
                    // LastUpdate alone, so a later tick on the same day retries.
                    int dlFileSize = checked((int)Math.Round(fi.Length / 1000d));
                    if (dlFileSize < 10)
                    {
                        Log.WriteIP2LocationLog("IP2Location download failed.");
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
                        // An empty FilePath means the current directory. The trailing separator
                        // makes the StartsWith test below match whole folder names, so a root of
                        // C:\db\ does not admit C:\db2\x.
                        string extractRoot = Path.GetFullPath(string.IsNullOrEmpty(FilePath) ? "." : FilePath);
                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                            extractRoot += Path.DirectorySeparatorChar;
                        using (var archive = ZipFile.OpenRead(file))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // Entries that resolve outside extractRoot, such as names
                                // containing ..\, are skipped; the rest overwrite files of the
                                // same name.
                                string destination = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                                if (!destination.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                entry.ExtractToFile(destination, true);
                            }
                        }
                        using (var key = CreateOrOpenSub())
                        {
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
                        key.SetValue("Status", "Failed");
                        key.SetValue("Downloading", false);
                    }
                    throw;
                }


            }
            else
            {
                // Once three attempts are used, each call that passes the schedule check lands
                // here, since only a success resets the counter. It records the failure time and
                // sets NotificationValue 2.
                using (var key = CreateOrOpenSub())
                {
                    key.SetValue("Status", "Failed");
                    key.SetValue("Failed", FailedTime);
                    Log.WriteIP2LocationLog("IP2Location exceeded max retries.");
                    DownloadCounter += 1;
                    key.SetValue("DownloadCounter", DownloadCounter);
                    key.SetValue("NotificationValue", 2);
                }
            }
        }
    }
}
