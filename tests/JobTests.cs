/*
 * Calls each job's Update directly against the local download server and checks the registry
 * values and log lines it leaves. The cases are a refused download, the retry cap, a schedule that
 * is not yet due, and IP2Proxy's rule for repeating a recent run. TestBase gives each test an
 * empty registry tree, so the values written here are the only state a job sees.
 */
using System;
using System.IO;
using Xunit;

namespace IP2LocationDownloader.Tests
{
    public class JobTests : TestBase
    {
        [Fact]
        public void IP2LocationRefusedDownloadIsAFailure()
        {
            // With a wrong token the server still answers with status 200, but the body is its
            // plain-text refusal, so the job must see the failure from the content; the counter
            // goes from unset to 1.
            Configure("IP2Location", "wrong-token");
            IP2Location.Update();
            Assert.Contains("IP2Location download failed.", File.ReadAllText(LogPath("IP2Location")));
            Assert.Equal("Failed", Value("IP2Location", "Status"));
            Assert.Equal("1", Value("IP2Location", "DownloadCounter"));
            Assert.Equal("False", Value("IP2Location", "Downloading"));
        }

        [Fact]
        public void IP2LocationStopsAfterThreeFailures()
        {
            Configure("IP2Location");
            // A counter of 3 stands for three earlier failures; Update is expected to skip the
            // download, raise the counter to 4 and set NotificationValue to 2.
            using (var key = Key("IP2Location"))
                key.SetValue("DownloadCounter", 3);
            IP2Location.Update();
            Assert.False(Downloaded("IP2Location"));
            Assert.Equal("Failed", Value("IP2Location", "Status"));
            Assert.Equal("2", Value("IP2Location", "NotificationValue"));
            Assert.Equal("4", Value("IP2Location", "DownloadCounter"));
            Assert.Contains("IP2Location exceeded max retries.", File.ReadAllText(LogPath("IP2Location")));
        }

        [Theory]
        [InlineData("UpdateDay")]
        [InlineData("Downloading")]
        [InlineData("LastUpdate")]
        public void IP2LocationWaitsForItsSchedule(string name)
        {
            Configure("IP2Location");
            using (var key = Key("IP2Location"))
            {
                // Each case makes one value say "not now": UpdateDay becomes a day in 1..28 that
                // never equals today's (day 5 gives 6, day 28 gives 1, day 30 gives 3),
                // Downloading marks a run in progress, and a LastUpdate an hour ago marks a run
                // already done.
                if (name == "UpdateDay")
                    key.SetValue(name, (DateTime.Now.Day % 28 + 1).ToString());
                else if (name == "Downloading")
                    key.SetValue(name, true);
                else
                    key.SetValue(name, DateTime.Now.AddHours(-1));
            }
            IP2Location.Update();
            Assert.False(Downloaded("IP2Location"));
            // A skipped run writes no Status at all, so the value stays absent rather than empty.
            Assert.Null(Value("IP2Location", "Status"));
        }

        [Theory]
        [InlineData("Success", false)]
        [InlineData("Failed", true)]
        public void IP2ProxyRepeatsARecentRunOnlyAfterAFailure(string status, bool downloads)
        {
            Configure("IP2Proxy");
            using (var key = Key("IP2Proxy"))
            {
                key.SetValue("Status", status);
                // The same recent LastUpdate blocks a new run after Success but not after Failed.
                key.SetValue("LastUpdate", DateTime.Now.AddHours(-1));
            }
            IP2Proxy.Update();
            Assert.Equal(downloads, Downloaded("IP2Proxy"));
        }
    }
}
