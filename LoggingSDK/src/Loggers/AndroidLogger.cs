/*
 * Drives a bundled adb executable to list connected Android devices and to save a bugreport zip
 * into a log folder, and signals the end of collection through the LogCollected event. The adb
 * paths are static fields. The constructor and the static methods all point them at the tool
 * library folder, so every instance and every static helper shares one adb copy. CopyAdb and
 * GetAdbDeviceModelList write adb and its two DLLs there from embedded resources before using it.
 * Several operations end with TerminateAdb, which stops the adb server. GetAdbDeviceModelList and
 * KillAdb also delete the whole tool folder, so a later call has to copy adb again.
 */
using System.Text.RegularExpressions;

namespace LoggingSDK.Loggers
{
    using LoggingSDK.Diagnostics;
    using LoggingSDK.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal class AndroidLogger
    {
        private static readonly string AdbFileName = "adb.exe";
        private static readonly string AdbWinApiFileName = "AdbWinApi.dll";
        private static readonly string AdbWinUsbApiFileName = "AdbWinUsbApi.dll";
        private static readonly string AdbShellPidofQuavilorFlowArgument = "shell pidof com.quavilor.android.galaxycontinuity";
        private static readonly string AdbShellPidofArgument = "shell pidof";
        private static readonly string AdbBugReportArgument = "bugreport";
        private static readonly string AdbBugReportFilePrefix = "Android_";
        private static readonly string AdbBugReportFileExtension = ".zip";
        private static readonly string AdbLogcatClearArgument = "logcat -c";
        private static readonly string AdbKillServerArgument = "kill-server";

        /// <summary>
        /// These are static, so a value set by one instance or by a static method is seen by all of
        /// them. They stay empty until the constructor or a static method sets them.
        /// </summary>
        private static string LoggingToolFolderAdbFullPath = string.Empty;
        private static string LoggingToolFolderAdbWinApiFullPath = string.Empty;
        private static string LoggingToolFolderAdbWinUsbApiFullPath = string.Empty;

        private Process androidBugReportProcess;

        public event EventHandler<string> LogCollected;

        /// <summary>
        /// Passed unchanged as the argument of every LogCollected raise in this class.
        /// </summary>
        public string isFinishedName = string.Empty;

        private string androidLogPath = string.Empty;

        public AndroidLogger()
        {
            LoggingToolFolderAdbFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbFileName);
            LoggingToolFolderAdbWinApiFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbWinApiFileName);
            LoggingToolFolderAdbWinUsbApiFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbWinUsbApiFileName);
        }

        /// <summary>
        /// Full Path 에 있는 Adb 가 정상 작동하는지 여부
        /// </summary>
        public bool IsAdbAvailable()
        {
            bool isAdbAvailable = false;

            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = LoggingToolFolderAdbFullPath,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // Process.Start returns true when it launched a new process, so this only reports
                // that adb.exe could be started, not what it printed. A missing file or a failed
                // launch throws and ends in the catch as false.
                isAdbAvailable = process.Start();

                // Close releases the handle without waiting for adb to exit.
                process.Close();
                process.Dispose();

                Log.Write($@"{isAdbAvailable}");
            }
            catch (Exception e)
            {
                Log.Write($@"{isAdbAvailable} - Exception: {e.Message}");
                isAdbAvailable = false;
            }

            return isAdbAvailable;
        }

        private void CopyAdb()
        {
            // Creates the tool folder first so the three writes have a target.
            // CheckDeviceConnection calls this before it runs adb.
            FileHelper.CreateFolder(LoggerPath.LoggingToolLibraryPath);
            FileHelper.SaveFile(LoggingToolFolderAdbFullPath, LoggingNetStandardLib.Properties.Resources.adb);
            FileHelper.SaveFile(LoggingToolFolderAdbWinApiFullPath, LoggingNetStandardLib.Properties.Resources.AdbWinApi);
            FileHelper.SaveFile(LoggingToolFolderAdbWinUsbApiFullPath, LoggingNetStandardLib.Properties.Resources.AdbWinUsbApi);
        }

        public void GetBugReport(string logFolderPath)
        {
            // The result looks like <logFolderPath>\Android_<timestamp>.zip, with the timestamp in
            // Constants.DateTimeStringFormat. GetStopArgument reads this field, so it must be set
            // before the bugreport command is built.
            androidLogPath = Path.Combine(logFolderPath, $@"{AdbBugReportFilePrefix}{DateTime.Now.ToString(Constants.DateTimeStringFormat)}{AdbBugReportFileExtension}");
            Log.Write(@"▷▷▷ Android 로그 Path 생성 : " + Log.MaskUserNameFromPath(androidLogPath));

            try
            {
                // Runs adb bugreport into androidLogPath through CmdHelper and ignores the
                // returned output. The adb server is then stopped.
                CmdHelper.ExecuteAndGetOutput(LoggingToolFolderAdbFullPath, GetStopArgument(), true);
                TerminateAdb();

                Log.Write(@"■■■ Android 로그 취합 종료");
                // LogCollected is raised on both the normal path and the error path, so a listener
                // always learns that collection has ended.
                LogCollected?.Invoke(this, isFinishedName);
            }
            catch (Exception e)
            {
                Log.Write(@"Android(종료) 오류 발생 : " + e.Message);
                LogCollected?.Invoke(this, isFinishedName);
            }
        }

        private void AndroidBugReportProcess_Exited(object sender, EventArgs e)
        {
            // The field is cleared after disposal, so a second Exited call for the same process
            // does nothing and does not raise LogCollected again.
            if (androidBugReportProcess != null)
            {
                androidBugReportProcess.Close();
                androidBugReportProcess.Dispose();
                androidBugReportProcess = null;
                TerminateAdb();

                Log.Write(@"■■■ Android 로그 취합 종료");
                LogCollected?.Invoke(this, isFinishedName);
            }
        }

        private void ClearLogcat()
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = LoggingToolFolderAdbFullPath,
                    Arguments = AdbLogcatClearArgument,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Started without waiting. Close releases the handle while logcat -c may still be
            // running.
            process.Start();
            process.Close();
            process.Dispose();
        }

        private string GetQuavilorFlowPID()
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = LoggingToolFolderAdbFullPath,
                    Arguments = AdbShellPidofQuavilorFlowArgument,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            // Only the first line of stdout is read. ReadLine returns null when adb printed
            // nothing, as pidof does when no matching process runs.
            string pid = process.StandardOutput.ReadLine();
            process.Close();
            process.Dispose();

            return pid;
        }

        private string GetPID(string packageName)
        {
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = LoggingToolFolderAdbFullPath,
                    Arguments = $@"{AdbShellPidofArgument} {packageName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();
            string pid = process.StandardOutput.ReadLine();
            process.Close();
            process.Dispose();

            return pid;
        }

        private static void TerminateAdb()
        {
            // kill-server stops the adb background server. The one-second sleep holds the caller
            // before it continues, for example to delete the tool folder.
            CmdHelper.ExecuteAndGetOutput(LoggingToolFolderAdbFullPath, AdbKillServerArgument, false);
            Thread.Sleep(1000);
        }

        public static async Task<List<string>> GetAdbDeviceModelList()
        {
            FileHelper.CreateFolder(LoggerPath.LoggingToolLibraryPath);
            // Sets the static paths itself, because this method can run before any instance
            // exists.
            LoggingToolFolderAdbFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbFileName);
            LoggingToolFolderAdbWinApiFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbWinApiFileName);
            LoggingToolFolderAdbWinUsbApiFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbWinUsbApiFileName);

            FileHelper.SaveFile(LoggingToolFolderAdbFullPath, LoggingNetStandardLib.Properties.Resources.adb);
            FileHelper.SaveFile(LoggingToolFolderAdbWinApiFullPath, LoggingNetStandardLib.Properties.Resources.AdbWinApi);
            FileHelper.SaveFile(LoggingToolFolderAdbWinUsbApiFullPath, LoggingNetStandardLib.Properties.Resources.AdbWinUsbApi);

            Log.Write("Get Device List");
            string result = "";
            
            // The adb commands run on a thread-pool thread. The file copying above runs
            // synchronously on the caller's thread.
            return await Task.Run(() =>
            {
                result = CmdHelper.ExecuteAndGetOutput(LoggingToolFolderAdbFullPath, "devices", false);
                var listId = ExtractDeviceIds(result);
                var listString = new List<String>();

                Log.Write($"Connected Device 갯수 : {listId.Length}");
                foreach (var item in listId)
                {
                    // The -s option sends each getprop to one device serial. The raw command
                    // output is stored as that device's model string.
                    var model = CmdHelper.ExecuteAndGetOutput(LoggingToolFolderAdbFullPath, "-s " + item + " shell getprop ro.product.model", false);
                    listString.Add(model);
                }

                TerminateAdb();
                // The server is stopped before the folder is removed. The same folder also holds
                // the Bluetooth logger's tool files.
                FileHelper.RemoveFolder(Path.GetDirectoryName(LoggingToolFolderAdbFullPath));
                return listString;
            });
        }
        
        private static string[] ExtractDeviceIds(string input)
        {
            List<string> deviceIds = new List<string>();
            
            // Regex pattern to find "ID device"; the ID is the whole serial, which may hold '-',
            // '.' or ':' (emulator-5554, 192.168.0.2:5555)
            string pattern = @"\b(\S+)\s+(device)\b";
            
            foreach (Match match in Regex.Matches(input, pattern))
            {
                // For the input line "emulator-5554\tdevice", group 1 is "emulator-5554". The
                // header "List of devices attached" has no match, because "device" there is
                // followed by "s" and the \b fails. Lines marked "offline" or "unauthorized" are
                // skipped.
                deviceIds.Add(match.Groups[1].Value);
            }
            
            return deviceIds.ToArray();
        }

        /// <summary>
        /// ADB 연결되는 디바이스가 있는지 여부
        /// </summary>
        public bool CheckDeviceConnection()
        {
            // Copies adb first, because KillAdb or GetAdbDeviceModelList may already have deleted
            // it.
            CopyAdb();
            bool isDeviceConnected = false;

            var listId = ExtractDeviceIds(CmdHelper.ExecuteAndGetOutput(LoggingToolFolderAdbFullPath, "devices", false));
            Log.Write($"Connected Device 갯수 : {listId.Length}");

            if (listId.Length != 0)
            {
                isDeviceConnected = true;
            }

            // The adb server is stopped only when no device was found; otherwise it keeps running.
            if (!isDeviceConnected)
            {
                TerminateAdb();
            }

            return isDeviceConnected;
        }

        /// <summary>
        /// Adb 프로세스 제거하기 
        /// </summary>
        public static int KillAdb()
        {
            // Matches every process named adb, not only those started from the tool folder.
            // WaitForExit after each Kill means none is still running when the folder is deleted
            // below.
            Process[] processes = Process.GetProcessesByName("adb");
            Log.Write($"제거 안된 ADB Process 갯수 : {processes.Length}");

            foreach (Process process in processes)
            {
                process.Kill();
                process.WaitForExit();
            }

            // Recomputed so the folder can be found even when no instance was ever created.
            LoggingToolFolderAdbFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, AdbFileName);
            FileHelper.RemoveFolder(Path.GetDirectoryName(LoggingToolFolderAdbFullPath));

            return processes.Length;
        }

        private string GetStopArgument()
        {
            // Produces, for example, bugreport "C:\logs\Android_<timestamp>.zip". The quotes keep
            // a path with spaces as a single argument.
            return $@"{AdbBugReportArgument} ""{androidLogPath}""";
        }
    }
}
