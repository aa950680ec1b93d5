/*
 * Drives Logger's static start, collect, stop and session calls end to end on the StandInMachine
 * base and reads the results through its helpers: session files, archive entries, the explorer log
 * under Root and the captured SDK log lines in sdkLog. Because Logger and LoggerPath are static,
 * state such as running sessions, timers and computed paths can carry from one test into the next.
 * For that reason some tests restore that state in finally blocks or wait out an earlier test's
 * timer.
 */
using LoggingSDK.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace LoggingSDK.Tests
{
    public class LoggerTests : StandInMachine
    {
        /// <summary>
        /// Both the non-shared session and the archive names are expected to use this name.
        /// </summary>
        private static readonly string ProcessName = Constants.AppDomainSessionName;

        [Fact]
        public async Task StartAsyncStartsTheSharedOrTheProcessSessionAndReportsItsStates()
        {
            var states = new List<LogState>();
            Assert.True(await Logger.StartAsync(new LoggerStartOptions { Callback = (sender, state) => states.Add(state) }));

            // On a plain start the callback sees the preparation state before the logging state,
            // and nothing else.
            Assert.Equal(new[] { LogState.LogLoggingPreparationState, LogState.LogLoggingState }, states.ToArray());
            Assert.Equal(LogState.LogLoggingState, Logger.GetState());
            string shared = File.ReadAllText(SessionFile(Constants.SharedSessionName));
            // The shared session is expected to list 13 providers, each line ending in 5, and a
            // default maximum file size of 50.
            Assert.Equal(13, Regex.Matches(shared, "^provider .* 5$", RegexOptions.Multiline).Count);
            Assert.Contains("maximumfilesize 50\n", shared);

            // While only ETW runs, a start reuses the running shared session; once more than ETW
            // runs, another start is refused.
            File.AppendAllText(SessionFile(Constants.SharedSessionName), "marker\n");
            Assert.True(await Logger.StartAsync(new LoggerStartOptions { Setting = LoggingSetting.Log_Window }));
            // The marker surviving shows that the running session file was not rewritten.
            Assert.EndsWith("marker\n", File.ReadAllText(SessionFile(Constants.SharedSessionName)));
            // Now that Log_Window runs as well, a plain start is refused and the state stays as it
            // was.
            Assert.False(await Logger.StartAsync());
            Assert.Equal(LogState.LogLoggingState, Logger.GetState());
            // A plain stop leaves the shared session running, as the StopAsync test shows.
            await Logger.StopAsync();

            // The 20 reappears as maximumfilesize 20, and with these arguments the session is
            // named after the process instead of the shared name.
            Assert.True(await Logger.StartAsync(new LoggerStartOptions(null, 20, LoggingSetting.Log_ETW, LoggingApplication.Log_QuavilorFlow, false)));
            string own = File.ReadAllText(SessionFile(ProcessName));
            Assert.Equal(7, Regex.Matches(own, "^provider ", RegexOptions.Multiline).Count);
            Assert.Contains("provider 68450f4a-a4cf-523e-d2ab-f489128e04cd 5", own);
            Assert.Contains("maximumfilesize 20\n", own);
        }

        [Fact]
        public async Task CollectAsyncZipsTheFlushedTraceIntoTheLogDirectoryAndShowsIt()
        {
            // An earlier test's collect shows its folder 500 ms later, on a timer that would take
            // this collect's place; it has fired once this wait is over.
            await Task.Delay(600);
            await Logger.StartAsync();
            string folder = NewFolder();
            string callbackPath = null;
            // "run1" ends up as a suffix of the archive name, and folder becomes the archive's
            // directory.
            string archive = await Logger.CollectAsync(new LoggerCollectOptions((sender, path) => callbackPath = path, "run1", false, true, folder, false, true));

            Assert.Equal(archive, callbackPath);
            Assert.Equal(folder, Path.GetDirectoryName(archive));
            // The name is the process name, "_log_", groups of 8 and 6 digits, then the suffix.
            Assert.Matches("^" + Regex.Escape(ProcessName) + @"_log_\d{8}_\d{6}_run1\.zip$", Path.GetFileName(archive));
            string etl = Assert.Single(ArchiveEntries(archive));
            // The trace entry takes the archive's name without the suffix and with .etl.
            Assert.Equal(Path.GetFileNameWithoutExtension(archive).Replace("_run1", "") + ".etl", etl);
            string trace = ArchiveText(archive, etl);
            Assert.Contains("session " + Constants.SharedSessionName, trace);
            Assert.Contains("provider aa1ecfe4-01f8-553b-ae7f-a1d31beb167c 5", trace);
            Assert.Equal(LogState.LogIdleState, Logger.GetState());

            string explorerLog = Path.Combine(Root, "explorer.log");
            // Explorer is started on a timer after collect returns, so the test polls until the
            // archive shows up in the log; the two expected lines show the folder opened, then the
            // archive selected.
            WaitFor(() => File.Exists(explorerLog) && File.ReadAllText(explorerLog).Contains(archive));
            Assert.Equal("open " + folder + "\nselect " + archive + "\n", File.ReadAllText(explorerLog));

            // Collecting while idle starts logging first; with no LogDirectory the archive goes
            // to Documents\<process> of the console user.
            string defaultArchive = await Logger.CollectAsync(new LoggerCollectOptions { OpenLogFolder = false });
            Assert.Equal(Path.Combine(Profile, "Documents", ProcessName), Path.GetDirectoryName(defaultArchive));
            Assert.True(File.Exists(defaultArchive));
        }

        [Fact]
        public async Task WhileCollectingASecondCollectAndAStartAreRefused()
        {
            string secondFolder = NewFolder();
            string secondArchive = "not called";
            bool? restarted = null;
            await Logger.StartAsync(new LoggerStartOptions
            {
                Callback = (sender, state) =>
                {
                    if (state == LogState.LogCollectingState)
                    {
                        // Blocking on .Result inside the callback works only because refused calls
                        // return at once; if they waited for the running collect, the callback and
                        // the collect would wait on each other.
                        secondArchive = Logger.CollectAsync(new LoggerCollectOptions(null, false, true, secondFolder, false, false)).Result;
                        restarted = Logger.StartAsync().Result;
                    }
                }
            });

            string folder = NewFolder();
            string callbackPath = null;
            string archive = await Logger.CollectAsync(new LoggerCollectOptions((sender, path) => callbackPath = path, null, false, true, folder, false, false));

            // The nested collect gives null and the nested start false, while the first collect
            // finishes normally and the refused collect's folder stays empty.
            Assert.Null(secondArchive);
            Assert.False(restarted);
            Assert.Equal(folder, Path.GetDirectoryName(archive));
            Assert.Equal(archive, callbackPath);
            Assert.Empty(Directory.GetFiles(secondFolder));
        }

        [Fact]
        public async Task IsEncryptEnabledPutsAnEncryptedSfelInPlaceOfTheEtl()
        {
            await Logger.StartAsync();
            // The object initializer sets IsEncryptEnabled on top of the positional arguments.
            string archive = await Logger.CollectAsync(new LoggerCollectOptions(null, false, true, NewFolder(), false, false) { IsEncryptEnabled = true });

            string sfel = Assert.Single(ArchiveEntries(archive));
            Assert.EndsWith(".sfel", sfel);
            // The plain trace text, such as its session line, must not be readable in the entry.
            Assert.DoesNotContain("session", ArchiveText(archive, sfel));
            // For example, a 304-byte entry passes, because 304 - 256 = 48 is three whole AES
            // blocks.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(archive))
            {
                // AES blocks, then the IV and the key, each wrapped in one 128-byte RSA block.
                Assert.Equal(0, (zip.GetEntry(sfel).Length - 256) % 16);
            }
        }

        [Fact]
        public async Task LogWindowExportsTheThreeChannelsAndLogsAMissingOne()
        {
            string logs = Path.Combine(Root, "Windows", "System32", "winevt", "Logs");
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "System.evtx"), "system events");
            File.WriteAllText(Path.Combine(logs, "Application.evtx"), "application events");
            // In an evtx file name, %4 stands for the slash in the channel name, so this file is
            // the Operational channel of WLAN-AutoConfig.
            File.WriteAllText(Path.Combine(logs, "Microsoft-Windows-WLAN-AutoConfig%4Operational.evtx"), "wlan events");
            var startOptions = new LoggerStartOptions { Setting = LoggingSetting.Log_Window };

            // The second argument supplies the setting used for that start, here Log_Window.
            string archive = await Logger.CollectAsync(new LoggerCollectOptions(null, false, true, NewFolder(), false, false), startOptions);
            // The WLAN channel is stored under the shorter name WLAN_AutoConfig.evtx, next to the
            // other two channels.
            Assert.Equal(new[] { "WindowsEvent/Application.evtx", "WindowsEvent/System.evtx", "WindowsEvent/WLAN_AutoConfig.evtx" },
                ArchiveEntries(archive).Where(name => name.StartsWith("WindowsEvent/")));
            Assert.Equal("wlan events", ArchiveText(archive, "WindowsEvent/WLAN_AutoConfig.evtx"));

            File.Delete(Path.Combine(logs, "Microsoft-Windows-WLAN-AutoConfig%4Operational.evtx"));
            archive = await Logger.CollectAsync(new LoggerCollectOptions(null, false, true, NewFolder(), false, false), startOptions);
            Assert.Equal(2, ArchiveEntries(archive).Count(name => name.StartsWith("WindowsEvent/")));
            // A missing channel costs only its own entry: the other two are still exported, and
            // the error code is written to the SDK log.
            Assert.Contains(sdkLog, line => line.EndsWith("WLAN AutoConfig Event Log Export Error : 15007"));
        }

        [Fact]
        public async Task LogMcfAccountAndSettingCopyTheSourceFolders()
        {
            string local = Path.Combine(Profile, "AppData", "Local", "Packages");
            string mcf = Path.Combine(local, "SAMSUNGELECTRONICSCoLtd.QuavilorContinuityService_wyx1vj98g3asy", "LocalState");
            string account = Path.Combine(local, "SAMSUNGELECTRONICSCO.LTD.QuavilorAccount_3c1yjt4zspk6g", "LocalState");
            // This folder lies under the real CommonApplicationData rather than under Profile, so
            // the finally block below removes it.
            string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quavilor", "QuavilorSettings");
            Directory.CreateDirectory(Path.Combine(mcf, "Quavilor", "MCFCore", "Logs"));
            File.WriteAllText(Path.Combine(mcf, "state.log"), "s");
            File.WriteAllText(Path.Combine(mcf, "Quavilor", "MCFCore", "Logs", "MCFCore.dll.log"), "m");
            Directory.CreateDirectory(Path.Combine(account, "Quavilor", "SAClient", "Logs"));
            File.WriteAllText(Path.Combine(account, "Quavilor", "SAClient", "Logs", "sa.log"), "a");
            Directory.CreateDirectory(Path.Combine(settings, "Sub"));
            File.WriteAllText(Path.Combine(settings, "Sub", "deep.log"), "d");
            try
            {
                var startOptions = new LoggerStartOptions { Setting = LoggingSetting.Log_MCF | LoggingSetting.Log_Account | LoggingSetting.Log_Setting };
                string archive = await Logger.CollectAsync(new LoggerCollectOptions(null, false, true, NewFolder(), false, false), startOptions);

                // Files from the first two sources land flat under one folder each, even when they
                // come from nested Logs folders, while the settings tree keeps its Sub folder; the
                // .etl trace is left out of the comparison.
                Assert.Equal(new[] { "MCFCore/MCFCore.dll.log", "MCFCore/state.log", "QuavilorAccount/sa.log", "QuavilorSettings/Sub/deep.log" },
                    ArchiveEntries(archive).Where(name => !name.EndsWith(".etl")));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(settings), true);
            }
        }

        [Fact]
        public async Task StopAsyncDiscardsTheCollectionAndEndsTheSessionOnlyWhenAsked()
        {
            await Logger.StartAsync();
            // A start creates the collection folder. A plain stop removes it but keeps the shared
            // session, and StopAsync(true) ends that session too.
            Assert.True(Directory.Exists(LoggerPath.LogCollectionFolder));

            await Logger.StopAsync();
            Assert.Equal(LogState.LogIdleState, Logger.GetState());
            Assert.False(Directory.Exists(LoggerPath.LogCollectionFolder));
            Assert.True(File.Exists(SessionFile(Constants.SharedSessionName)));

            await Logger.StartAsync();
            await Logger.StopAsync(true);
            Assert.Equal(LogState.LogIdleState, Logger.GetState());
            Assert.False(File.Exists(SessionFile(Constants.SharedSessionName)));
        }

        [Fact]
        public void WithNoOneSignedInAtTheConsoleThePathsComeFromTheRunningAccount()
        {
            string signedOut = Path.Combine(Root, "console-signed-out");
            // With this file under Root, no one counts as signed in at the console, and the paths
            // are expected to come from this process's own profile instead.
            File.WriteAllText(signedOut, "");
            try
            {
                // Constructing a CoreLogger is expected to recompute LoggerPath's paths.
                new CoreLogger();
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Assert.Equal(Path.Combine(profile, "Documents"), LoggerPath.LocalDocumentDataPath);
                Assert.Equal(Path.Combine(profile, "AppData", "Local"), LoggerPath.LocalApplicationDataPath);
            }
            finally
            {
                File.Delete(signedOut);
                // Recomputes the paths once the marker is gone, so later tests see the console
                // user's paths again.
                LoggerPath.Initialize();
            }
        }

        [Fact]
        public async Task IsETWSessionActiveAndTerminateETWSessionReachTheChosenSession()
        {
            // The argument picks the shared session (true) or this process's own session (false);
            // neither is running here.
            Assert.False(Logger.IsETWSessionActive(true));
            Assert.False(Logger.TerminateETWSession(true));

            await Logger.StartAsync(new LoggerStartOptions { UseSharedSession = false });
            Assert.True(Logger.IsETWSessionActive(false));
            Assert.False(Logger.IsETWSessionActive(true));
            await Logger.StopAsync();

            await Logger.StartAsync();
            Assert.True(Logger.TerminateETWSession(true));
            Assert.False(Logger.IsETWSessionActive(true));
            // The process session is still running from the start above, because the plain stop
            // did not end it.
            Assert.True(Logger.TerminateETWSession(false));
            Assert.False(Logger.IsETWSessionActive(false));
        }

        [Fact]
        public void SubscribeSDKLogSendsTheSdkLogToTheChannelUntilUnsubscribed()
        {
            Logger.SubscribeSDKLog("MultiControl_Channel");
            Assert.Equal("MultiControl_Channel", Diagnostics.Log.ChannelName);
            Logger.IsETWSessionActive(true);
            Logger.UnsubscribeSDKLog();
            Logger.IsETWSessionActive(true);

            // Lines logged while subscribed carry the LoggingSDK tag; after unsubscribing, the
            // last line is expected to carry an empty tag.
            Assert.Contains(sdkLog, line => line.StartsWith("[LoggingSDK] ") && line.EndsWith("Subscribed on MultiControl_Channel"));
            Assert.Contains(sdkLog, line => line.StartsWith("[LoggingSDK] ") && line.EndsWith("Unsubscribed"));
            Assert.True(string.IsNullOrEmpty(Diagnostics.Log.ChannelName));
            Assert.StartsWith("[] ", sdkLog.Last());
        }

        [Fact]
        public void GetVersionGivesMajorMinorBuildOfTheSdk()
        {
            Version version = typeof(Logger).Assembly.GetName().Version;
            // Only major, minor and build are compared, and the revision is left out.
            Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", Logger.GetVersion());
            Assert.Equal("1.0.0", Logger.GetVersion());
        }
    }
}
