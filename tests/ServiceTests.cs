/*
 * Runs IP2Service through its start and stop hooks and its timers, against the local download
 * server and the registry tree that TestBase builds. A nested subclass reaches the protected
 * hooks, calls a job's tick handler through reflection, and finds the timers among the service's
 * private fields. TickOnce shortens their interval so that a real tick happens within the test.
 * The tests check the start and stop log lines, that only the job with StartService set downloads,
 * that a throwing download leaves the timers running and the job marked failed, and that uninstall
 * deletes the whole tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IP2LocationDownloader.Tests
{
    public class ServiceTests : TestBase
    {
        /// <summary>Calls OnStart and OnStop as the service host does.</summary>
        private class Service : IP2Service
        {
            /// <summary>
            /// The service gets an empty argument list, so nothing reaches OnStart through its
            /// arguments.
            /// </summary>
            public void Begin() => OnStart(new string[0]);

            public void End() => OnStop();

            /// <summary>Runs the job's tick handler on this thread, as its timer does.</summary>
            public void Tick(string job) => typeof(IP2Service).GetMethod(job + "Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { this, null });

            /// <summary>
            /// Takes every instance field declared on IP2Service whose value is a
            /// System.Timers.Timer, whatever its name; OfType drops fields that hold other types or
            /// null.
            /// </summary>
            public System.Timers.Timer[] Timers() => typeof(IP2Service).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Select(field => field.GetValue(this)).OfType<System.Timers.Timer>().ToArray();

            /// <summary>
            /// Makes each timer that OnStart set going tick once now, then keep its minute, and
            /// returns when both ticks have ended, so that the registry is not read during a tick.
            /// </summary>
            public void TickOnce()
            {
                // The count of 2 expects one timer per job. The IsSet check stops a later tick
                // from signalling past zero, because Signal throws once the count is spent.
                var ticked = new CountdownEvent(2);
                foreach (var timer in Timers())
                {
                    timer.Elapsed += (sender, e) =>
                    {
                        // On the first tick the interval goes back to a minute, so the one-second
                        // interval set below fires only once.
                        timer.Interval = 60000;
                        if (!ticked.IsSet)
                            ticked.Signal();
                    };
                    // Setting Interval on a running timer restarts its count, so each timer fires
                    // about a second from now.
                    timer.Interval = 1000;
                }
                // Thirty seconds covers both one-second ticks and the downloads they start; if
                // either timer never ticks, Wait returns false and the test fails.
                Assert.True(ticked.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void StartAndStopAreLoggedForBothJobs()
        {
            var service = new Service();
            service.Begin();
            service.End();
            Assert.Contains("Starting IP2Location timer.", File.ReadAllText(LogPath("IP2Location")));
            Assert.Contains("Stopping IP2Location timer.", File.ReadAllText(LogPath("IP2Location")));
            Assert.Contains("Starting IP2Proxy timer.", File.ReadAllText(LogPath("IP2Proxy")));
            Assert.Contains("Stopping IP2Proxy timer.", File.ReadAllText(LogPath("IP2Proxy")));
        }

        [Theory]
        [InlineData("IP2Location", "IP2Proxy")]
        [InlineData("IP2Proxy", "IP2Location")]
        public void TimerTickRunsTheStartedJobOnly(string job, string other)
        {
            Configure(job);
            Configure(other);
            using (var key = Key(job))
                key.SetValue("StartService", "True");
            var service = new Service();
            service.Begin();
            // Stopping and reading the registry only after both ticks have finished keeps the
            // asserts from seeing a download that is half done.
            service.TickOnce();
            service.End();

            // 20000 is the size of the random entry that TestBase zips, so the CSV was extracted
            // whole.
            Assert.Equal(20000, new FileInfo(Path.Combine(Folder(job), Code(job) + ".CSV")).Length);
            Assert.Equal("Success", Value(job, "Status"));
            Assert.Equal("0", Value(job, "DownloadCounter"));
            Assert.Equal("1", Value(job, "NotificationValue"));
            Assert.Equal("False", Value(job, "Downloading"));
            // The other job is configured and due but has no StartService, so its tick must not
            // download.
            Assert.False(Downloaded(other));
            Assert.Null(Value(other, "Status"));
        }

        [Theory]
        [InlineData("IP2Location")]
        [InlineData("IP2Proxy")]
        public void TickWhoseDownloadThrowsLeavesTheJobFreeToRunAgain(string job)
        {
            Configure(job);
            using (var key = Key(job))
            {
                key.SetValue("StartService", "True");
                key.SetValue("Status", "Success");
                // The stand-in answers 404 outside its prefix, so the download throws.
                key.SetValue("DownloadURL", Url.Replace("/download/", "/missing/"));
            }
            var service = new Service();
            service.Begin();
            // Invoke wraps whatever the handler throws in a TargetInvocationException; the inner
            // WebException comes from the 404.
            var thrown = Assert.Throws<TargetInvocationException>(() => service.Tick(job));
            Assert.IsType<WebException>(thrown.InnerException);
            // The timers stay enabled after the throw, so the next minute's tick can still run.
            Assert.All(service.Timers(), timer => Assert.True(timer.Enabled));
            service.End();

            // The Status of Success set above must have turned into Failed, with the counter
            // raised once and Downloading cleared.
            Assert.Equal("Failed", Value(job, "Status"));
            Assert.Equal("False", Value(job, "Downloading"));
            Assert.Equal("1", Value(job, "DownloadCounter"));
        }

        [Fact]
        public void UninstallRemovesTheRegistryTree()
        {
            Configure("IP2Location");
            Configure("IP2Proxy");
            // A value on the base key itself, alongside the job subkeys, checks that uninstall
            // removes the whole tree and not just the job keys.
            using (var key = Registry.LocalMachine.CreateSubKey(BaseKey))
                key.SetValue("IP2LocationConfig", false);

            new Installer_Class().Uninstall(null);

            // The base key must be gone, not merely emptied.
            Assert.Null(Registry.LocalMachine.OpenSubKey(BaseKey));
        }
    }
}
