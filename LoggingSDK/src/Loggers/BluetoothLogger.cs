/*
 * Records a Bluetooth stack trace with Windows Performance Recorder (wpr.exe) using a bundled
 * recording profile, then optionally converts the resulting .etl file into .pcapng with a bundled
 * parser tool. Start runs the recording command on a new thread and raises LogStarted. Stop names
 * the output file and calls StopBTTrace repeatedly, waiting Constants.TimeDelay between attempts,
 * until it succeeds or Constants.MaxRetries attempts have been made. LogCollected marks the end of
 * collection and carries isFinishedName. ForceStop cancels the recording.
 */
namespace LoggingSDK.Loggers
{
    using LoggingSDK.Diagnostics;
    using LoggingSDK.Helpers;
    using System;
    using System.IO;
    using System.Threading;

    internal class BluetoothLogger
    {
        private static readonly string WprFileName = "wpr.exe";
        private static readonly string LoggingStartOption = "-start";
        private static readonly string LoggingStopOption = "-stop";
        private static readonly string LoggingCancelOption = "-cancel";
        private static readonly string FileModeOption = "-filemode";
        private static readonly string BluetoothStackName = "BluetoothStack";
        private static readonly string BluetoothEtlFileName = "BthTracing.etl";

        private static readonly string BluetoothTracingRecordingProfileFileName = "BluetoothStack.wprp";
        /// <summary>
        /// This is a folder, not a file. The .etl and .pcapng outputs are placed in it under the
        /// name held in BTFileName.
        /// </summary>
        private static readonly string BluetoothEtlFileFullPath = LoggerPath.LogCollectionFolder;
        private static readonly string EtlToBTPcapngToolFileName = "BTETLParse.exe";
        private static readonly string PcapngExtensionName = "pcapng";

        private string LoggingToolFolderWprpFullPath = string.Empty;
        private string LoggingToolFolderBTETLFullPath = string.Empty;
        private string EtlToBTPcapngToolFullPath = string.Empty;
        /// <summary>
        /// Set by each Stop call. GetStopArgument and GetBTConvertToPcapngArgument build their
        /// paths from it.
        /// </summary>
        private string BTFileName = string.Empty;

        private Thread windowsBluetoothLoggingStartThread;
        private bool IsPcapngEnabled;
        /// <summary>
        /// Reset by Stop and latched to true by StopBTTrace once a wpr stop reports success.
        /// </summary>
        private bool isWprTraceStopped;

        public event EventHandler<string> LogCollected;
        public event EventHandler<string> LogStarted;

        public string isFinishedName = string.Empty;
        public string isStartedName = string.Empty;
        
        public BluetoothLogger()
        {
            LoggingToolFolderWprpFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, BluetoothTracingRecordingProfileFileName);
            LoggingToolFolderBTETLFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, EtlToBTPcapngToolFileName);
            EtlToBTPcapngToolFullPath = Path.Combine(LoggerPath.LoggingToolLibraryPath, EtlToBTPcapngToolFileName);
        }

        public void Start()
        {
            windowsBluetoothLoggingStartThread = new Thread(() =>
            {
                CopyWprpFile();
                // The value is true only when the current process is not an administrator, and it
                // is passed to CmdHelper as the run-as-administrator flag.
                bool runAsAdministrator = !FileHelper.IsAdmin;

                try
                {
                    // Bluetooth 로그 BT 수신 중 : Normal 모드
                    CmdHelper.Execute(WprFileName, GetStartArgument(), runAsAdministrator);
                    Log.Write(@"▶▶▶ BT 수신 시작");
                    LogStarted?.Invoke(this, isStartedName);
                }
                catch (Exception e)
                {
                    Log.Write(@"BT(시작) 오류 발생 : " + e.Message);
                    LogStarted?.Invoke(this, isStartedName);
                    // The error path raises both events, so a caller waiting on either the start
                    // or the completion is released.
                    LogCollected?.Invoke(this, isFinishedName);
                }
            });

            windowsBluetoothLoggingStartThread.Start();
        }

        private bool StopBTTrace()
        {
            CopyWprpFile();
            bool runAsAdministrator = !FileHelper.IsAdmin;
            bool isSuccess = false;

            try
            {
                // Conversion runs only when wpr reported success and pcapng output was requested;
                // otherwise it goes straight to completion. A retry finds the recording already
                // stopped, so wpr stop runs only until it has gone through once.
                isWprTraceStopped = isWprTraceStopped || CmdHelper.Execute(WprFileName, GetStopArgument(), runAsAdministrator);
                if (isWprTraceStopped && IsPcapngEnabled)
                {
                    // The converter's result is not checked. The checks below look at its output
                    // file and at the .etl file instead.
                    CmdHelper.Execute(EtlToBTPcapngToolFullPath, GetBTConvertToPcapngArgument(), false);
                    string convertFile = Path.Combine(BluetoothEtlFileFullPath, $@"{Path.GetFileNameWithoutExtension(BTFileName)}.{PcapngExtensionName}");
                    string lockFile = Path.Combine(BluetoothEtlFileFullPath, BTFileName);
                    

                    // A missing .pcapng is only logged, and the stop still counts as a success.
                    if (!File.Exists(convertFile))
                    {
                        Log.Write(@"BT(종료) 오류 : BT .etl→ .pcapng 대기 중");
                    }

                    // A locked .etl returns false so that Stop retries. Because the wpr stop has
                    // already gone through, a retry only repeats the conversion and these checks.
                    if (FileHelper.IsFileLocked(lockFile))
                    {
                        Log.Write(@"BT(종료) 오류 : 다른 프로세스 사용 중: " + Log.MaskUserNameFromPath(lockFile));
                        return isSuccess;
                    }
                }

                Log.Write(@"■■■ BT 로그 취합 종료");
                LogCollected?.Invoke(this, isFinishedName);
                isSuccess = true;
            }
            catch (Exception e)
            {
                Log.Write(@"BT(종료) 오류(1) 발생 : " + e.Message);
                return isSuccess;
            }
            return isSuccess;
        }

        public void Stop(bool isPcapngEnabled)
        {
            IsPcapngEnabled = isPcapngEnabled;
            // Cleared so that this Stop runs wpr -stop at least once, even if an earlier Stop
            // already did.
            isWprTraceStopped = false;
            // Gives names such as BthTracing_<timestamp>.etl, with the timestamp in
            // Constants.DateTimeStringFormat.
            this.BTFileName = Path.GetFileNameWithoutExtension(BluetoothEtlFileName) + "_"
                               + DateTime.Now.ToString(Constants.DateTimeStringFormat)
                               + Path.GetExtension(BluetoothEtlFileName);


            int retryCount = 0;
            int maxRetries = Constants.MaxRetries;  // 최대 재시도 횟수
            int retryDelayInMilliseconds = Constants.TimeDelay;  // 재시도 간격 (밀리초)
            bool success = false;

            // 최대 3번 재시도
            while (retryCount < maxRetries && !success)
            {
                success = StopBTTrace();

                if (!success)
                {
                    retryCount++;
                    Log.Write($@"BT Retrying... Attempt {retryCount} of {maxRetries}");
                    Thread.Sleep(retryDelayInMilliseconds);  // 일정 시간 후 재시도
                }
            }

            // 최대 재시도 횟수 초과 시 실패 로그 출력
            if (!success)
            {
                Log.Write($@"BT Failed to stop the trace session after multiple{maxRetries} attempts.");
                LogCollected?.Invoke(this, isFinishedName);
            }
        }

        public void ForceStop()
        {
            // Uses wpr -cancel, which ends the recording without saving it. No LogCollected event
            // is raised here.
            CmdHelper.Execute(WprFileName, GetForceStopArgument(), !FileHelper.IsAdmin);
        }

        private void CopyWprpFile()
        {
            // Runs before the start and before each stop attempt, so the profile and parser are
            // rewritten even if the shared tool folder was deleted in between.
            FileHelper.CreateFolder(LoggerPath.LoggingToolLibraryPath);
            FileHelper.SaveFile(LoggingToolFolderWprpFullPath, LoggingNetStandardLib.Properties.Resources.BluetoothStack);
            FileHelper.SaveFile(LoggingToolFolderBTETLFullPath, LoggingNetStandardLib.Properties.Resources.BTETLParse);
        }

        private string GetStartArgument()
        {
            // Gives -start "<tool folder>\BluetoothStack.wprp"!BluetoothStack -filemode, which
            // selects the BluetoothStack profile inside the file and records in file mode.
            return $@"{LoggingStartOption} ""{LoggingToolFolderWprpFullPath}""!{BluetoothStackName} {FileModeOption}";
        }

        private string GetStopArgument()
        {
            // Relies on Stop having set BTFileName first, for example -stop "<collection
            // folder>\BthTracing_<timestamp>.etl".
            return $@"{LoggingStopOption} ""{Path.Combine(BluetoothEtlFileFullPath, BTFileName)}""";
        }

        private string GetForceStopArgument()
        {
            return LoggingCancelOption;
        }

        private string GetBTConvertToPcapngArgument()
        {
            string inputPath = Path.Combine(BluetoothEtlFileFullPath, BTFileName);
            string outputPath = Path.Combine(BluetoothEtlFileFullPath, $@"{Path.GetFileNameWithoutExtension(BTFileName)}.{PcapngExtensionName}");
            
            // The output path comes before the input path. The output matches the convertFile that
            // StopBTTrace checks for afterwards.
            return $@"-pcapng ""{outputPath}"" ""{inputPath}""";
        }
    }
}
