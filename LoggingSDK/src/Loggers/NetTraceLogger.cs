/*
 * Records a Windows network trace with netsh and gathers it into the log collection folder. Start
 * stores the ETL file name and session name, then works on a new thread: it writes the etl2pcapng
 * tool from embedded resources, creates the trace folder and runs netsh trace start. Stop retries
 * netsh trace stop for the same session, can convert the ETL file to pcapng, copies the trace
 * folder into the collection folder and deletes it. LogStarted and LogCollected report progress
 * with isStartedName and isFinishedName. Start must run before Stop or ForceStop, which build
 * their arguments from the session name it sets.
 */
using System;
using System.Threading;
using LoggingSDK.Diagnostics;
using LoggingSDK.Helpers;
using System.IO;
using System.Diagnostics;
using LoggingNetStandardLib.Properties;

namespace LoggingSDK.Loggers
{
    internal class NetTraceLogger
    {
        #region Public properties and Attributes

        /// <summary>
        /// Raised with isFinishedName when collection ends, when the start thread catches an error,
        /// and when every stop attempt has failed.
        /// </summary>
        public event EventHandler<string>? LogCollected;
        /// <summary>
        /// Raised with isStartedName after the netsh start call returns, and also after a start
        /// error.
        /// </summary>
        public event EventHandler<string>? LogStarted;
        public static readonly string NetTraceEtlFileName = "NetTracing.etl";

        #endregion


        #region private Const and Attributes
        private string EtlToPcapngToolFullPath = string.Empty;
        private string etlFileName = string.Empty;
        private string sessionName = string.Empty;

        private static readonly string NetshFileName = "netsh";

        private static readonly string TraceName = "trace";
        private static readonly string LoggingStartCommandName = "start";
        private static readonly string LoggingStopCommandName = "stop";

        private static readonly string CaptureOption = "capture";
        private static readonly string ReportOption = "report";

        private static readonly string TraceFileFullPathOption = "traceFile";
        private static readonly string SessionNameOption = "sessionname";

        private static readonly string EtlToPcapngToolFileName = "etl2pcapng.exe";
        private static readonly string PcapngExtensionName = "pcapng";
        /// <summary>
        /// These are the payload strings handed to the events; they stay empty unless the owner
        /// assigns them.
        /// </summary>
        public string isFinishedName = string.Empty;
        public string isStartedName = string.Empty;
        #endregion private Const and Attributes

        public NetTraceLogger()
        {
            // The tool path is fixed here, as LoggingToolLibraryPath plus etl2pcapng.exe, and
            // every conversion reuses it.
            EtlToPcapngToolFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, EtlToPcapngToolFileName);
        }

        #region Start Trace Capture

        private Thread? windowsNetTraceLoggingStartThread;

        public void Start(string fileName)
        {
            etlFileName = fileName;
            // The ETL name is kept whole, and its form without the extension becomes both the
            // netsh session name and the pcapng base name: Net_01.etl gives session Net_01 and
            // Net_01.pcapng.
            sessionName = Path.GetFileNameWithoutExtension(fileName);

            // The work runs on its own thread, so Start returns before netsh has begun capturing;
            // LogStarted signals when the call is done.
            windowsNetTraceLoggingStartThread = new Thread(() =>
            {
                ReadyForNetTraceLogging();

                try
                {
                   // When the process is not elevated, shell execute is used so the administrator
                   // verb applies, and netsh output is then not captured; LogStarted fires
                   // whatever Execute returned.
                   CmdHelper.Execute(NetshFileName, GetStartArgument(), !FileHelper.IsAdmin);

                        Log.Write("▶▶▶ Network 수신 시작");

                        LogStarted?.Invoke(this, isStartedName);
                }
                catch (Exception e)
                {
                    Log.Write("Network(시작) 오류 발생 : " + e.Message);

                    LogStarted?.Invoke(this, isStartedName);
                    LogCollected?.Invoke(this, isFinishedName);
                }
            });

            windowsNetTraceLoggingStartThread.Start();
        }
        #endregion Start Trace Capture
         
        #region Stop Trace Capture

        private Process? windowsNetTraceLoggingStopProcess;
        private bool IsPcapngEnabled;
        private bool isNetshTraceStopped;

        /// <summary>
        /// Returns false, which makes Stop retry, only when an exception occurs or the ETL file is
        /// still locked after conversion; otherwise it logs, raises LogCollected and returns true.
        /// </summary>
        private bool StopNetshTrace()
        {
            // Runs on each attempt, so the converter file and the trace folder exist before they
            // are used below.
            ReadyForNetTraceLogging();

            bool ret = false;
            try
            {
                // A retry finds the session already stopped, so netsh stop runs only until it has
                // gone through once.
                isNetshTraceStopped = isNetshTraceStopped || CmdHelper.Execute(NetshFileName, GetStopArgument(), !FileHelper.IsAdmin);
                if (isNetshTraceStopped)
                {

                    if (IsPcapngEnabled)
                    {
                        // A missing pcapng output is only logged and does not fail the attempt.
                        CmdHelper.Execute(EtlToPcapngToolFullPath, GetConvertToPcapngArgument());

                        if (!File.Exists(GetPcapngFileFullPath()))
                        {
                            Log.Write("Network(종료) 오류 : .etl→ .pcapng 불가, Input ETL file does not contain an ndiscap packet capture");
                        }

                        if (FileHelper.IsFileLocked(GetNetTraceEtlFileFullPath()))
                        {
                            Log.Write("Network(종료) 오류 : 다른 프로세스 사용 중: " + Log.MaskUserNameFromPath(GetNetTraceEtlFileFullPath()));
                            // A locked ETL file ends the attempt before the folder is copied, so
                            // the next attempt can copy it once the file is free.
                            return ret;
                        }
                    }
                    // The copy comes before the removal, so the trace data is in the collection
                    // folder before the trace folder is deleted.
                    FileHelper.CopyFolder(LoggerPath.LogNetTraceFolder, LoggerPath.LogCollectionFolder);
                    FileHelper.RemoveFolder(LoggerPath.LogNetTraceFolder);
                }

                Log.Write("■■■ Network 로그 취합 종료");

                LogCollected?.Invoke(this, isFinishedName);
                ret = true;
            }
            catch (Exception e)
            {
                Log.Write("Network(종료) 오류(1) 발생 : " + e.Message);
                 
                return ret;
            }
           
            return ret;
        }

        public void Stop(bool isPcapngEnabled)
        {
            this.IsPcapngEnabled = isPcapngEnabled;
            // Resetting the flag makes each Stop call issue netsh trace stop again instead of
            // reusing an earlier call's result.
            isNetshTraceStopped = false;

            int retryCount = 0; // 현재까지 시도 횟수
            const int maxAttempts = 5; // 최대 시도 횟수
            // A sleep also follows the last failed attempt, so giving up takes five delays: 5 ×
            // Constants.TimeDelay milliseconds plus the attempts themselves.
            const int delayBetweenAttempts = Constants.TimeDelay; // 시도 간의 대기 시간 (밀리초)
            bool succeeded = false; // 명령 성공 여부

            while (retryCount < maxAttempts && !succeeded)
            {
                succeeded = StopNetshTrace();

                if (!succeeded)
                {
                    retryCount++;
                    Log.Write($"Network Retrying... Attempt {retryCount} of {maxAttempts}");

                    Thread.Sleep(delayBetweenAttempts);
                }
            }

            if (!succeeded)
            {
                Log.Write($"Network Failed to stop the trace session after multiple{maxAttempts} attempts.");
               

                // Listeners still get the finished signal after every attempt has failed, though
                // no folder was copied.
                LogCollected?.Invoke(this, isFinishedName);
            }
        }

        private void Logger_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            Log.Write(e.Data);
        }
        private void Logger_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }

            Log.Write(e.Data);
        }
        private void windowsNetTraceLoggingStopProcess_Exited(object? sender, EventArgs e)
        {
            windowsNetTraceLoggingStopProcess.Exited -= windowsNetTraceLoggingStopProcess_Exited;
            windowsNetTraceLoggingStopProcess.Close();
            windowsNetTraceLoggingStopProcess.Dispose();
            windowsNetTraceLoggingStopProcess = null;
            if (IsPcapngEnabled)
            {
                CmdHelper.Execute(EtlToPcapngToolFullPath, GetConvertToPcapngArgument());

                if (!File.Exists(GetPcapngFileFullPath()))
                {
                    Log.Write("Network 오류 : .etl→ .pcapng 불가, Input ETL file does not contain an ndiscap packet capture");
                }

                if (FileHelper.IsFileLocked(GetNetTraceEtlFileFullPath()))
                {
                    Log.Write("Network 오류 : 다른 프로세스 사용 중: " + Log.MaskUserNameFromPath(GetNetTraceEtlFileFullPath()));
                }
            }

            Log.Write("■■■ Network 로그 취합 종료");

            LogCollected?.Invoke(this, isFinishedName);
        }
        #endregion Stop Trace Capture

        #region Private Methods

        /// <summary>
        /// Must run before netsh start and before conversion: the converter has to exist, and the
        /// ETL path points into the trace folder.
        /// </summary>
        private void ReadyForNetTraceLogging()
        {
            CopyEtlToPcapngToolFile();
            CreateNetTraceFolder();
        }

        private void CopyEtlToPcapngToolFile()
        {
            FileHelper.CreateFolder(LoggerPath.LoggingToolLibraryPath);
            // The folder is created first so the tool can be written into it; the embedded bytes
            // are written again on every call.
            FileHelper.SaveFile(EtlToPcapngToolFullPath, Resources.etl2pcapng);

        }

        private void CreateNetTraceFolder()
        {
            FileHelper.CreateFolder(LoggerPath.LogNetTraceFolder);
        }

        /// <summary>
        /// For Net_01.etl this gives: trace start capture=yes report=disabled traceFile="&lt;trace
        /// folder&gt;\Net_01.etl" sessionname="Net_01".
        /// </summary>
        private string GetStartArgument()
        {
            return TraceName + " " + LoggingStartCommandName + " " +
            CaptureOption + "=yes" + " " +
            ReportOption + "=disabled" + " " +
            TraceFileFullPathOption + "=" + CmdHelper.QuoteArgument(GetNetTraceEtlFileFullPath()) + " " +
            SessionNameOption + "=" + CmdHelper.QuoteArgument(sessionName);
        }
        private string GetStopArgument()
        {
            // Targets the session by the name Start stored; without a prior Start the quoted name
            // is empty.
            return TraceName + " " + LoggingStopCommandName + " " + SessionNameOption + "=" + CmdHelper.QuoteArgument(sessionName);
        }
        private string GetConvertToPcapngArgument()
        {
            // The input ETL path comes first and the output pcapng path second, both quoted.
            return CmdHelper.QuoteArgument(GetNetTraceEtlFileFullPath()) + " " + CmdHelper.QuoteArgument(GetPcapngFileFullPath());
        }

        private string GetNetTraceEtlFileFullPath()
        {

            return Path.Combine(LoggerPath.LogNetTraceFolder, etlFileName);
        }

        private string GetPcapngFileFullPath()
        {
            return Path.Combine(LoggerPath.LogNetTraceFolder, sessionName + "." + PcapngExtensionName);
        }

        /// <summary>
        /// Issues only netsh trace stop, with no conversion, copying, retry or events.
        /// </summary>
        public void ForceStop()
        {
            CmdHelper.Execute(NetshFileName, GetStopArgument(), !FileHelper.IsAdmin);
        }

        #endregion Private Methods
    }
}
