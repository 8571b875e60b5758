/*
 * Appends timestamped lines to IP2Proxy.log or IP2Location.log in the application's base folder,
 * opening and closing the file on each call so no handle is held between writes.
 */
using System;
using System.IO;


namespace IP2LocationDownloader
{
    public class Log
    {
        public Log()
        {
        }

        public static void WriteIP2ProxyLog(string info)
        {
            using (var w = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + @"\IP2Proxy.log", true))
            {
                w.WriteLine(DateTime.Now.ToString() + ": " + info);
            }
        }

        public static void WriteIP2LocationLog(string info)
        {
            using (var w = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + @"\IP2Location.log", true))
            {
                w.WriteLine(DateTime.Now.ToString() + ": " + info);
            }
        }
    }
}
