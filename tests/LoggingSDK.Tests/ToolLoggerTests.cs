using LoggingSDK.Loggers;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LoggingSDK.Tests
{
    /// <summary>
    /// Drives Logger through start, collect and stop for each tool-backed setting and checks both
    /// the files the tools leave under Root and the entries of the archive CollectAsync returns.
    /// Each test inherits StandInMachine, so Logger is stopped and both ETW sessions are ended
    /// between tests.
    /// </summary>
    public class ToolLoggerTests : StandInMachine
    {
        /// <summary>
        /// Passes the folder as the fourth positional argument; the pktmon test differs only by
        /// passing true as the fifth.
        /// </summary>
        private static LoggerCollectOptions PcapngInto(string folder) => new LoggerCollectOptions(null, false, true, folder, false, false);

        private static async Task StartAndWait(LoggingSetting setting)
        {
            Assert.True(await Logger.StartAsync(new LoggerStartOptions { Setting = setting }));
            // WaitFor does not fail on timeout, so the next line asserts the Logging state
            // explicitly.
            WaitFor(() => Logger.GetState() == LogState.LogLoggingState);
            Assert.Equal(LogState.LogLoggingState, Logger.GetState());
        }

        [Fact]
        public async Task LogNetworkTracesWithNetshUntilCollectOrStop()
        {
            string netshSessions = Path.Combine(Root, "netsh");
            await StartAndWait(LoggingSetting.Log_Network);
            // netsh leaves one file per running session, named after it, for example NetTracing_
            // followed by 8 digits, an underscore and 6 digits.
            string session = Path.GetFileName(Assert.Single(Directory.GetFiles(netshSessions)));
            Assert.Matches(@"^NetTracing_\d{8}_\d{6}$", session);

            string archive = await Logger.CollectAsync(PcapngInto(NewFolder()));
            string[] entries = ArchiveEntries(archive);
            Assert.Contains(session + ".etl", entries);
            Assert.Contains(session + ".pcapng", entries);
            Assert.Contains("session " + session, ArchiveText(archive, session + ".etl"));
            // Collecting stops the session, which removes its file from the netsh folder.
            Assert.Empty(Directory.GetFiles(netshSessions));

            await StartAndWait(LoggingSetting.Log_Network);
            Assert.Single(Directory.GetFiles(netshSessions));
            await Logger.StopAsync();
            Assert.Empty(Directory.GetFiles(netshSessions));

            // An ETL that netsh still holds after the stop is collected on a retry that does not
            // stop the session again.
            await StartAndWait(LoggingSetting.Log_Network);
            // Holding the .etl makes the first conversion attempt fail and the logger retry; the
            // check below shows the retry did not ask netsh to stop an already stopped session.
            LockEtlUntilRetry();
            string retried = await Logger.CollectAsync(PcapngInto(NewFolder()));
            Assert.Single(ArchiveEntries(retried), name => name.StartsWith("NetTracing_") && name.EndsWith(".etl"));
            Assert.DoesNotContain(sdkLog, line => line.Contains("There is no trace session currently in progress."));
        }

        [Fact]
        public async Task LogBTRecordsTheBluetoothStackProfileWithWpr()
        {
            string recording = Path.Combine(Root, "wpr", "recording");
            await StartAndWait(LoggingSetting.Log_BT);
            // wpr keeps a recording file while it runs, and its text names the profile it was
            // started with.
            Assert.Contains("profile BluetoothStack", File.ReadAllText(recording));

            string archive = await Logger.CollectAsync(PcapngInto(NewFolder()));
            string etl = Assert.Single(ArchiveEntries(archive), name => name.StartsWith("BthTracing_") && name.EndsWith(".etl"));
            Assert.Matches(@"^BthTracing_\d{8}_\d{6}\.etl$", etl);
            // The converted .pcapng takes the .etl's base name.
            Assert.Contains(Path.ChangeExtension(etl, ".pcapng"), ArchiveEntries(archive));
            Assert.Contains("provider Microsoft-Windows-BTH-BTHPORT", ArchiveText(archive, etl));
            Assert.False(File.Exists(recording));

            await StartAndWait(LoggingSetting.Log_BT);
            Assert.True(File.Exists(recording));
            await Logger.StopAsync();
            Assert.False(File.Exists(recording));

            // An .etl that wpr still holds after the stop is converted on a retry that does not
            // stop the recording again.
            await StartAndWait(LoggingSetting.Log_BT);
            LockEtlUntilRetry();
            string retried = await Logger.CollectAsync(PcapngInto(NewFolder()));
            etl = Assert.Single(ArchiveEntries(retried), name => name.StartsWith("BthTracing_") && name.EndsWith(".etl"));
            Assert.Contains(Path.ChangeExtension(etl, ".pcapng"), ArchiveEntries(retried));
            // That text in the log would mean wpr was stopped a second time during the retry.
            Assert.DoesNotContain(sdkLog, line => line.Contains("There are no trace profiles running."));
        }

        [Fact]
        public async Task LogAndroidTakesABugReportOnlyWhenADeviceIsConnected()
        {
            string devices = Path.Combine(Root, "adb", "devices");
            Directory.CreateDirectory(Path.GetDirectoryName(devices));
            // Each line holds a device serial and its model; GetAdbDeviceModelList below must
            // return just the models, in file order.
            File.WriteAllText(devices, "R3CT1234 SM-S918N\nemulator-5554 sdk_gphone64\n");
            var startOptions = new LoggerStartOptions { Setting = LoggingSetting.Log_Android };
            try
            {
                // This CollectAsync overload takes the start options itself, so no StartAndWait is
                // needed first.
                string archive = await Logger.CollectAsync(PcapngInto(NewFolder()), startOptions);
                string bugReport = Assert.Single(ArchiveEntries(archive), name => name.StartsWith("Android_"));
                Assert.Matches(@"^Android_\d{8}_\d{6}\.zip$", bugReport);

                Assert.Equal(new[] { "SM-S918N", "sdk_gphone64" }, await AndroidLogger.GetAdbDeviceModelList());
            }
            finally
            {
                // Deleting the list in finally leaves no connected device for the second collect,
                // even if an assertion above failed.
                File.Delete(devices);
            }

            string withoutDevice = await Logger.CollectAsync(PcapngInto(NewFolder()), startOptions);
            // With no device, collecting still yields an archive, only without an Android_ entry.
            Assert.True(File.Exists(withoutDevice));
            Assert.DoesNotContain(ArchiveEntries(withoutDevice), name => name.StartsWith("Android_"));
        }

        [Fact]
        public async Task SaveTxtFileAddsTheTraceAsTextFromPktmon()
        {
            await Logger.StartAsync();
            // The fifth argument is true here, and the archive then holds a .txt with the same
            // base name as the .etl, whose text names the shared session.
            string archive = await Logger.CollectAsync(new LoggerCollectOptions(null, false, true, NewFolder(), true, false));

            string etl = Assert.Single(ArchiveEntries(archive), name => name.EndsWith(".etl"));
            string txt = Path.ChangeExtension(etl, ".txt");
            Assert.Contains(txt, ArchiveEntries(archive));
            Assert.Contains("session " + Constants.SharedSessionName, ArchiveText(archive, txt));
        }
    }
}
