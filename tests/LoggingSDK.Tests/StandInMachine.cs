/*
 * Base class that xUnit builds anew for each test and disposes after it. On first use of its
 * static fields it creates one temporary Root folder per test process, exports it as
 * WINSTUB_MACHINE and puts the folder of tool programs first on PATH, so the SDK and any child
 * process it starts inherit both. Each instance records every SDK log line into sdkLog and, when
 * asked, holds a converter's .etl open until the logger reports a retry. Dispose undoes the
 * subscription and lock, waits for Logger to settle, then stops logging and ends both ETW
 * sessions.
 */
using LoggingSDK.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace LoggingSDK.Tests
{
    /// <summary>
    /// Gives the test run a stand-in machine (see stubs/winapi) in a folder of its own, before the
    /// SDK first reads its paths, and brings Logger back to Idle with no session between tests.
    /// </summary>
    public abstract class StandInMachine : IDisposable
    {
        internal static readonly string Root = CreateRoot();
        internal static readonly string Profile = Path.Combine(Root, "Users", Environment.UserName);

        private static string CreateRoot()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test process gets its
            // own folder.
            string root = Path.Combine(Path.GetTempPath(), "LoggingSDK.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("WINSTUB_MACHINE", root);

            // The stand-ins for the tools found on PATH (stubs/tools/path) come first on it.
            string folder = Path.GetDirectoryName(typeof(StandInMachine).Assembly.Location);
            // Walks up from the assembly folder until stubs/tools/path exists; if no ancestor has
            // it, GetDirectoryName eventually returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "tools", "path")))
            {
                folder = Path.GetDirectoryName(folder);
            }
            // Prepending makes programs in that folder win over any of the same name later on
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs", "tools", "path") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            return root;
        }

        /// <summary>
        /// Filled from the LogUpdated handler under a lock on the list itself; tests search it
        /// after their awaited calls return.
        /// </summary>
        protected readonly List<string> sdkLog = new List<string>();
        private bool lockEtlUntilRetry;
        private FileStream lockedEtl;

        protected StandInMachine()
        {
            // Subscribing before the first Logger call lets lines raised by that call reach sdkLog
            // too.
            Log.LogUpdated += OnLog;
            Logger.GetState();
        }

        private void OnLog(object sender, string line)
        {
            lock (sdkLog)
            {
                sdkLog.Add(line);
            }

            // The greedy .* makes the group take the last quoted path ending in .etl; for
            // etl2pcapng 명령 : "C:\t\a.etl" "C:\t\a.pcapng" it captures C:\t\a.etl.
            Match converter = Regex.Match(line, "(?:etl2pcapng|BTETLParse) 명령 : .*\"([^\"]+\\.etl)\"");
            // Only the first matching line is acted on, because lockedEtl is never set back to
            // null, even after it is disposed.
            if (lockEtlUntilRetry && converter.Success && lockedEtl == null)
            {
                // FileShare.ReadWrite without Delete lets others read and write the file but makes
                // deleting, moving or opening it exclusively fail while the stream is open.
                lockedEtl = new FileStream(converter.Groups[1].Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else if (line.Contains("Retrying"))
            {
                lockedEtl?.Dispose();
            }
        }

        /// <summary>
        /// Holds the .etl that a converter was just run on open, as a process still writing it
        /// would, until the logger says it retries.
        /// </summary>
        protected void LockEtlUntilRetry() => lockEtlUntilRetry = true;

        protected string SessionFile(string sessionName) => Path.Combine(Root, "etw", sessionName);

        protected static string NewFolder()
        {
            string folder = Path.Combine(Root, "out", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Returns entry paths without directory entries (names ending in "/"), sorted so tests can
        /// compare them in a fixed order.
        /// </summary>
        protected static string[] ArchiveEntries(string zipPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                return archive.Entries.Select(entry => entry.FullName).Where(name => !name.EndsWith("/")).OrderBy(name => name).ToArray();
            }
        }

        protected static string ArchiveText(string zipPath, string entryName)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            using (var reader = new StreamReader(archive.GetEntry(entryName).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, about ten seconds in all, and returns silently
            // on timeout, so callers assert the condition themselves afterwards.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Log.LogUpdated -= OnLog;
            // The lock is dropped before stopping so a stop that touches the .etl is not held up
            // by it.
            lockedEtl?.Dispose();
            // Waits until Logger is in Idle or Logging, so the stop below is not issued while a
            // start or collect is still changing state.
            WaitFor(() => Logger.GetState() == LogState.LogIdleState || Logger.GetState() == LogState.LogLoggingState);
            Logger.StopAsync(true).Wait();
            Logger.TerminateETWSession(true);
            Logger.TerminateETWSession(false);
        }
    }
}
