/*
 * Gives each test a fresh registry tree under HKLM and fresh log files, and starts the local
 * download server on a free loopback port. The server holds one zip per job, each built from the
 * same 20000 random bytes. xUnit constructs this base before each test and disposes it afterwards,
 * which stops the server and deletes the temporary folder. Parallel runs are switched off for the
 * assembly because every test shares the registry key and the log paths. Helpers map a job to its
 * database code, folder, log path and registry key, and Configure writes the values that make a
 * job due.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IP2LocationDownloader.Tests
{
    /// <summary>
    /// A clean registry tree and fresh logs for each test, and the stand-in download server on
    /// 127.0.0.1 serving one archive per job from a folder of its own.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected const string BaseKey = "SOFTWARE\\IP2LocationDownloader";
        protected const string Token = "test-token";
        /// <summary>
        /// A random folder under temp for each instance, so archives and downloads from one test
        /// never carry over to the next.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly string Url;
        private readonly HttpListener server;

        protected TestBase()
        {
            // Passing false means that a missing tree is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(BaseKey, false);
            Directory.CreateDirectory(Path.Combine(Root, "server"));
            // Random bytes, so that the archive stays over the jobs' 10 KB floor once compressed.
            var data = new byte[20000];
            new Random().NextBytes(data);
            foreach (var job in new[] { "IP2Location", "IP2Proxy" })
            {
                // The logs sit beside the test binaries and are shared by all tests, so deleting
                // them keeps each test's asserts to its own lines.
                File.Delete(LogPath(job));
                Directory.CreateDirectory(Folder(job));
                using (var zip = ZipFile.Open(Path.Combine(Root, "server", Code(job) + ".zip"), ZipArchiveMode.Create))
                using (var entry = zip.CreateEntry(Code(job) + ".CSV").Open())
                    entry.Write(data, 0, data.Length);
            }
            // Port 0 lets the system pick a free port; the listener is stopped again so that
            // HttpListener can bind that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/download/";
            port.Stop();
            server = DownloadServer.Program.Start(Url, Token, Path.Combine(Root, "server"));
        }

        public void Dispose()
        {
            // Once the listener stops, the server thread's GetContext throws; IsListening is then
            // false, so the thread's filter catches the exception and the thread ends.
            server.Stop();
            server.Close();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// Any job other than IP2Location maps to PX1.
        /// </summary>
        protected static string Code(string job) => job == "IP2Location" ? "DB1" : "PX1";

        protected string Folder(string job) => Path.Combine(Root, job);

        protected static string LogPath(string job) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, job + ".log");

        protected static RegistryKey Key(string job) => Registry.LocalMachine.CreateSubKey(BaseKey + "\\" + job);

        /// <summary>Writes the values that make the job due now, with StartService left out.</summary>
        protected void Configure(string job, string token = Token)
        {
            using (var key = Key(job))
            {
                key.SetValue("DownloadToken", token);
                key.SetValue("DatabaseCode", Code(job));
                key.SetValue("FilePath", Folder(job));
                key.SetValue("UpdateTime", "00:00");
                // An UpdateTime of 00:00 together with today's day makes the job due at any hour
                // today.
                key.SetValue("UpdateDay", DateTime.Now.Day.ToString());
                key.SetValue("DownloadURL", Url);
            }
        }

        protected static string Value(string job, string name)
        {
            using (var key = Key(job))
                return key.GetValue(name)?.ToString();
        }

        /// <summary>
        /// True when the job's folder holds the archive named after its database code.
        /// </summary>
        protected bool Downloaded(string job) => File.Exists(Path.Combine(Folder(job), Code(job) + ".zip"));
    }
}
