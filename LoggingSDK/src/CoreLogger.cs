/*
 * Runs one logging session through the states Idle, Preparation, Logging, Collecting and Stopping.
 * It starts an ETW trace session and, if selected, network, Bluetooth and Android sources, and
 * packs their output into one zip archive. StartAsync chooses the sources and the session kind,
 * and each source reports its start by name through Logger_LogStarted; once all three start flags
 * are set, the state becomes Logging. CollectAsync moves Logging to Collecting and gathers every
 * selected source into the collection folder, with each source reporting through
 * Logger_LogCollected. The report that completes all six finish flags runs ConversionZip, which
 * zips and moves the archive and calls the caller's callback. StopAsync ends the sources without
 * archiving and returns to Idle.
 */
using LoggingSDK.Diagnostics;
using LoggingSDK.Helpers;
using LoggingSDK.Loggers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LoggingSDK
{
    /// <summary>
    /// Implements ILogger on top of static per-process logger objects and per-instance state flags,
    /// so the start, collect and stop calls are expected to be made in that order on one instance.
    /// </summary>
    internal class CoreLogger : ILogger
    {
        #region Fields
        /// <summary>
        /// Holds the caller's collect callback. ApplyCollectionSetting replaces it, so only the
        /// handler from the latest collect call is invoked, with the final archive path.
        /// </summary>
        private event EventHandler<string> LogCollected;
        /// <summary>
        /// Holds the caller's state callback. IsReadyForLogging and ApplyLoggingSetting assign it,
        /// and the logState setter raises it on every real change.
        /// </summary>
        private event EventHandler<LogState> LogCheckState;

        /// <summary>
        /// Target folder for the finished archive, resolved by GetRelativeDirectoryPath from the
        /// caller's LogDirectory or from the package-based default.
        /// </summary>
        private string RelativeDirectoryPath;
        /// <summary>
        /// Final archive path handed to the collect callback and returned to callers; ConversionZip
        /// rewrites it at each fallback step.
        /// </summary>
        private string DestfilefullName;
        /// <summary>
        /// Path of the ETW output after the optional encryption step; ConversionZip uses it for the
        /// archive name and its folder.
        /// </summary>
        private string SourcefilefullName = string.Empty;
        /// <summary>
        /// Shared by every instance to time the preparation, collection and stop phases; each phase
        /// starts it, and the code that ends the phase stops and resets it.
        /// </summary>
        private static Stopwatch timer = new Stopwatch();
        /// <summary>
        /// Prefix for the ETW output file names, taken from the process's friendly name; for a
        /// process named Tool.exe it is "Tool_log_".
        /// </summary>
        private string prefixName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + "_log_";

        /// <summary>
        /// Start flags, one per source. A source sets its flag when it reports through
        /// Logger_LogStarted, and sources that are not selected are set at once by the TryStart
        /// methods.
        /// </summary>
        private bool isWindowsBluetoothLoggingStarted = false;
        private bool isWindowsNetTraceLoggingStarted = false;
        private bool isWindowsETWLoggingStarted = false;
        /// <summary>
        /// Finish flags, one per part of a collection. When all six are set, Logger_LogCollected
        /// zips the result and clears them.
        /// </summary>
        private bool isWindowsBluetoothLoggingFinished = false;
        private bool isWindowsNetTraceLoggingFinished = false;
        private bool isAndroidLoggingFinished = false;
        private bool isFolderCopyLoggingFinished = false;
        private bool isWindowsETWLoggingFinished = false;
        private bool isWindowsEventLoggingFinished = false;

        /// <summary>
        /// Static, so one ETW logger and its LogStarted subscription are shared by every CoreLogger
        /// instance and survive between runs.
        /// </summary>
        private static ETWLogger etwLogger = null;
        /// <summary>
        /// Collection options copied in by ApplyCollectionSetting; Encrypt, CreateTxt and the
        /// network and Bluetooth stop calls read them.
        /// </summary>
        private bool IsEncryptEnabled = false;
        private bool IsPcapngEnabled = false;
        private bool SaveTxtFile = false;

        /// <summary>
        /// Created on first use by StartBTLog, StartNetLog and CreateAndroidLogger, which also
        /// subscribe this instance's handlers once; later instances reuse them without subscribing
        /// again.
        /// </summary>
        private static BluetoothLogger windowsBluetoothLogger;
        private static NetTraceLogger windowsNetTraceLogger;
        private static AndroidLogger androidLogger;

        /// <summary>
        /// Collection tasks added by CollectLog's helpers. CollectLog awaits them all and then
        /// clears the list for the next run.
        /// </summary>
        private List<Task> tasks = new List<Task>();
        /// <summary>
        /// Either an empty string or an underscore followed by the caller's suffix, appended to the
        /// archive name by GetZipFilePath.
        /// </summary>
        private string AddUserFileName = string.Empty;
        private bool openLogFolder = false;
        /// <summary>
        /// ETW circular buffer size in MB, chosen by ApplyLoggingSetting from the session kind and
        /// the caller's MaxFileSizeMB.
        /// </summary>
        private int circularBufferMB = Constants.CircularBufferMB;
        /// <summary>
        /// ETW channels to enable, picked from the presets by ApplyLoggingSetting.
        /// </summary>
        private List<LogChannelItem> channels;
        private string LogDirectory = string.Empty;
        /// <summary>
        /// Bit flags for the selected sources. Log_ETW is always included after a start, and the
        /// setting returns to ETW alone after a stop or a completed collection.
        /// </summary>
        private LoggingSetting loggingSetting = LoggingSetting.Log_ETW;
        private string currentEtlLogFileName = string.Empty;

        /// <summary>
        /// Decides between the shared ETW session name and the per-app one; StartAsync overwrites
        /// it from the options.
        /// </summary>
        private bool useSharedSession = true;

        /// <summary>
        /// Preset folder lists that CollectLog copies when the matching Log_MCF, Log_Account or
        /// Log_Setting bit is set.
        /// </summary>
        private List<OtherLog> MCFCoreLogs = Preset.MCFCoreLogs;
        private List<OtherLog> QuavilorAccountLogs = Preset.QuavilorAccountLogs;
        private List<OtherLog> QuavilorSettingsLogs = Preset.QuavilorSettingsLogs;

        /// <summary>
        /// Keeps the one-shot open-folder timer referenced until its callback has run and disposed
        /// it.
        /// </summary>
        private Timer openLogFolderTimer;

        private const string LoggingSDKTagName = "LoggingSDK";

        /// <summary>
        /// Static lock that makes each update and check of the shared start and finish flags in the
        /// two report handlers atomic, since sources report from different threads.
        /// </summary>
        private static readonly object collectedLock = new object();
        #endregion Fields

        #region Properties
        /// <summary>
        /// Backing state field, starting at Idle; writes go through logState so that changes raise
        /// the callback.
        /// </summary>
        private LogState _logState = LogState.LogIdleState;

        /// <summary>
        /// Setter raises LogCheckState only when the value really changes, so setting the current
        /// state again produces no callback.
        /// </summary>
        private LogState logState
        {
            get { return _logState; }
            set
            {
                if (_logState != value)
                {
                    _logState = value;
                    LogCheckState?.Invoke(this, _logState);
                }
            }
        }

        /// <summary>
        /// Read-only view of the current state for callers.
        /// </summary>
        public LogState GetState()
        {
            return logState;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Maps the session kind to a constant name: the shared name for true, the per-app-domain
        /// name for false.
        /// </summary>
        private string GetSessionName(bool useSharedSession)
        {
            if (!useSharedSession)
            {
                return Constants.AppDomainSessionName;
            }

            return Constants.SharedSessionName;
        }

        /// <summary>
        /// Finds out whether the named ETW session exists by probing it with
        /// IsETWSessionAlreadyExists; the handle it fills is not used here.
        /// </summary>
        public bool IsETWSessionActive(bool useSharedSession = true)
        {
            ulong sessionHandle = 0;
            var sessionName = GetSessionName(useSharedSession);

            if (IsETWSessionAlreadyExists(sessionName, ref sessionHandle) == false)
            {
                Log.Write($"ETW 세션 '{sessionName}'을(를) 찾을 수 없습니다.");

                return false;
            }

            Log.Write($"ETW Session {sessionName} 활성화되어 있습니다.");

            return true;
        }

        /// <summary>
        /// Stops the named session only if the probe finds it. It returns false both when no
        /// session exists and when the stop call fails, and true only after a successful stop.
        /// </summary>
        public bool TerminateETWSession(bool useSharedSession = true)
        {
            ulong sessionHandle = 0;
            var sessionName = GetSessionName(useSharedSession);

            if (IsETWSessionAlreadyExists(sessionName, ref sessionHandle) == false)
            {
                Log.Write($"종료할 ETW 세션이 존재하지 않습니다.");

                return false;
            }

            if (StopETWSession(sessionHandle, sessionName) == false)
            {
                Log.Write($"ETW Session 종료 오류 : {sessionName} 종료하지 못했습니다.");

                return false;
            }

            Log.Write($"ETW Session {sessionName}이 종료되었습니다.");

            return true;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Sets up the LoggerPath folders before any start or collect call reads them.
        /// </summary>
        public CoreLogger()
        {
            LoggerPath.Initialize();
        }
        #endregion

        #region Log Start
        /// <summary>
        /// Handles start reports from every source under collectedLock. The first call that finds
        /// all three start flags set moves the state to Logging, logs the preparation time and
        /// clears the flags for the next run.
        /// </summary>
        private void Logger_LogStarted(object sender, string str)
        {
            lock (collectedLock)
            {
                MapLogStartedName(str);

                if (AllLoggingStarted() == true)
                {
                    timer.Stop();
                    Log.Write(string.Format("◈◈◈ Logging 준비 완료(소요시간 : {0:F2} ms) ◈◈◈", timer.Elapsed.TotalMilliseconds));
                    timer.Reset();

                    logState = LogState.LogLoggingState;

                    ResetLoggingStarted();
                }
            }
        }

        /// <summary>
        /// The string must match the isStartedName assigned to the reporting logger; unknown names
        /// are ignored, so a misspelled name leaves the state stuck in Preparation.
        /// </summary>
        private void MapLogStartedName(string startedName)
        {
            if (startedName == "isWindowsETWLoggingStarted")
            {
                isWindowsETWLoggingStarted = true;
                return;
            }
            if (startedName == "isWindowsBluetoothLoggingStarted")
            {
                isWindowsBluetoothLoggingStarted = true;
                return;
            }
            if (startedName == "isWindowsNetTraceLoggingStarted")
            {
                isWindowsNetTraceLoggingStarted = true;
                return;
            }
        }

        /// <summary>
        /// True only when ETW, network and Bluetooth are all marked started; sources that are not
        /// selected were already marked by the TryStart methods.
        /// </summary>
        private bool AllLoggingStarted()
        {
            return isWindowsBluetoothLoggingStarted && isWindowsNetTraceLoggingStarted && isWindowsETWLoggingStarted;
        }

        /// <summary>
        /// Clears the start flags after the switch to Logging, so the next StartAsync waits for
        /// fresh reports.
        /// </summary>
        private void ResetLoggingStarted()
        {
            isWindowsBluetoothLoggingStarted = false;
            isWindowsNetTraceLoggingStarted = false;
            isWindowsETWLoggingStarted = false;
        }
        #endregion

        #region Log Collected
        /// <summary>
        /// Handles finish reports under collectedLock. The report that completes all six flags zips
        /// the collection, clears the flags and schedules the optional folder opening with the
        /// final archive path.
        /// </summary>
        private void Logger_LogCollected(object sender, string str)
        {
            lock (collectedLock)
            {
                MapLogCollectedName(str);

                if (AllLoggingFinished() == true)
                {
                    // ConversionZip has to run before ResetLoggingFinished, because its own check
                    // for the return to Idle reads the same flags.
                    ConversionZip();
                    ResetLoggingFinished();

                    TryOpenLogFolder(DestfilefullName);
                }
            }
        }

        /// <summary>
        /// Names must match each logger's isFinishedName or the literal strings passed by
        /// CollectLog and its helpers; unknown names are ignored.
        /// </summary>
        private void MapLogCollectedName(string collectedName)
        {
            if (collectedName == "isWindowsETWLoggingFinished")
            {
                isWindowsETWLoggingFinished = true;
                return;
            }
            if (collectedName == "isWindowsBluetoothLoggingFinished")
            {
                isWindowsBluetoothLoggingFinished = true;
                return;
            }
            if (collectedName == "isWindowsNetTraceLoggingFinished")
            {
                isWindowsNetTraceLoggingFinished = true;
                return;
            }
            if (collectedName == "isFolderCopyLoggingFinished")
            {
                isFolderCopyLoggingFinished = true;
                return;
            }
            if (collectedName == "isAndroidLoggingFinished")
            {
                isAndroidLoggingFinished = true;
                return;
            }
            if (collectedName == "isWindowsEventLoggingFinished")
            {
                isWindowsEventLoggingFinished = true;
                return;
            }
        }

        /// <summary>
        /// All six parts must be done: ETW, network, Bluetooth, Android, Windows events and the
        /// folder copies, which CollectLog always reports last after awaiting its tasks.
        /// </summary>
        private bool AllLoggingFinished()
        {
            return (isWindowsNetTraceLoggingFinished && isWindowsBluetoothLoggingFinished 
                && isFolderCopyLoggingFinished && isAndroidLoggingFinished 
                && isWindowsETWLoggingFinished && isWindowsEventLoggingFinished);
        }

        /// <summary>
        /// Clears every finish flag so that the next collection starts counting from zero.
        /// </summary>
        private void ResetLoggingFinished()
        {
            isWindowsNetTraceLoggingFinished = false;
            isWindowsBluetoothLoggingFinished = false;
            isFolderCopyLoggingFinished = false;
            isAndroidLoggingFinished = false;
            isWindowsETWLoggingFinished = false;
            isWindowsEventLoggingFinished = false;
        }

        /// <summary>
        /// Zips the whole collection folder, moves the archive to RelativeDirectoryPath, falls back
        /// to the app's document folder and then to the archive's original place, removes the
        /// working folders, and finally invokes LogCollected with the resulting path.
        /// </summary>
        private void ConversionZip()
        {
            // Preset to the folder of the ETW output, so this value remains if the move steps
            // below throw.
            DestfilefullName = Path.GetDirectoryName(SourcefilefullName) + "\\";

            // Zipping must come before RemoveAllLogCollectionFolder below, which deletes the
            // folder that is being archived. A null result means nothing was zipped, and the path
            // handling below then throws into the catch.
            var etlZippedFilePath = ZipFile(SourcefilefullName);

            try
            {
                // The archive keeps its file name and only moves between folders.
                DestfilefullName = Path.Combine(RelativeDirectoryPath, Path.GetFileName(etlZippedFilePath));

                FileHelper.CreateFolder(RelativeDirectoryPath);

                // First attempt: the caller's folder or the package-based default folder.
                if (FileHelper.MoveFile(etlZippedFilePath, DestfilefullName) == false)
                {
                    Log.Write("산출물 이동 실패 : " + Log.MaskUserNameFromPath(DestfilefullName));

                    // Second attempt: the local documents app folder, created first in case it is
                    // missing.
                    DestfilefullName = Path.Combine(LoggerPath.GetLocalDocumentAppFolderPath(), Path.GetFileName(etlZippedFilePath));
                    FileHelper.CreateFolder(Path.GetDirectoryName(DestfilefullName));

                    if (FileHelper.MoveFile(etlZippedFilePath, DestfilefullName) == false)
                    {
                        Log.Write("산출물 Default 경로 이동 실패 : " + Log.MaskUserNameFromPath(DestfilefullName));

                        // If both moves fail, the archive stays where ZipFile wrote it and that
                        // path is reported.
                        DestfilefullName = etlZippedFilePath;
                    }
                }

                // Removed only after the archive has been moved, and skipped when an exception is
                // thrown above.
                RemoveAllLogCollectionFolder();
            }
            catch (Exception ex)
            {
                Log.Write("오류 발생(ConversionZip) : " + ex.ToString());
            }

            // Remove files and Directory in the log directory
            FileHelper.RemoveFolder(LoggerPath.LoggingToolLibraryPath);

            // Stops the timer that CollectLog's caller or CreateETWAndZip started, so the logged
            // time includes zipping.
            timer.Stop();
            Log.Write(string.Format("◈◈◈ Collecting 완료(소요시간(압축 포함) : {0:F2} sec) ◈◈◈", timer.Elapsed.TotalSeconds));

            // Only when the remaining source flags are still set does the run return to Idle and
            // the setting reset to ETW only. When this is called from Logger_LogCollected, the
            // flags are still set at this point, because ResetLoggingFinished runs after it.
            if (isWindowsNetTraceLoggingFinished && isWindowsBluetoothLoggingFinished && isFolderCopyLoggingFinished && isAndroidLoggingFinished && isWindowsEventLoggingFinished)
            {
                logState = LogState.LogIdleState;
                loggingSetting = LoggingSetting.Log_ETW;
                timer.Reset();
            }

            // collect 완료후 호출할 콜백
            // The callback gets the final archive path. This may be the fallback path or the path
            // inside the collection root.
            LogCollected?.Invoke(this, DestfilefullName);
        }

        /// <summary>
        /// Returns the archive path in the collection root, or null if the collection folder is
        /// missing or CreateFromDirectory throws, for example when a file with that name already
        /// exists.
        /// </summary>
        private string ZipFile(string filePath)
        {
            string zipFilePath = GetZipFilePath(filePath);
            string logCollectionFolderPath = GetLogCollectionFolderPath();

            try
            {
                // The folder is checked before redirection is turned off, so an early return
                // leaves redirection untouched.
                if (!Directory.Exists(logCollectionFolderPath))
                {
                    Log.Write("에러(zipFile) : 로깅 폴더 없음: " + Log.MaskUserNameFromPath(logCollectionFolderPath));
                    return null;
                }

                // File-system redirection is turned off while the archive is written. A 32-bit
                // process then sees the real system folders when it reads the collection folder.
                // The old value is restored afterwards, even when the archive fails.
                IntPtr xOldValue = IntPtr.Zero;
                // Well-known Windows calls: turning off file-system redirection lets a 32-bit
                // process read the real system folders, and the saved value is needed for the
                // restore.
                InteropService.Wow64DisableWow64FsRedirection(ref xOldValue);

                try
                {
                    // Archives the folder's contents, not the folder itself, into a file outside
                    // it in the collection root.
                    System.IO.Compression.ZipFile.CreateFromDirectory(logCollectionFolderPath, zipFilePath);
                }
                finally
                {
                    InteropService.Wow64RevertWow64FsRedirection(xOldValue);
                }
            }
            catch (Exception ex)
            {
                Log.Write("에러(zipFile) : " + ex.ToString());
                return null;
            }
            
            return zipFilePath;
        }

        /// <summary>
        /// Replaces the file with an RSA-encrypted copy when encryption is on. It returns the new
        /// path, the input path unchanged when encryption is off, or null after logging any
        /// failure.
        /// </summary>
        private string Encrypt(string filePath)
        {
            try
            {
                // With encryption off the .etl file stays, and it is what ends up inside the
                // archive.
                if (!IsEncryptEnabled)
                {
                    return filePath;
                }

                var plainData = File.ReadAllBytes(filePath);
                if (plainData == null)
                {
                    Log.Write("ETW Encrypt 에러: plainData is null");
                    return null;
                }

                var encryptedData = CryptoHelper.RsaEncrypt(plainData, Constants.PublicKeyXml);
                if (encryptedData == null)
                {
                    Log.Write("ETW Encrypt 에러: encryptedData is null");
                    return null;
                }

                // The encrypted file sits next to the original under the Sfel extension; the
                // original is deleted only after the save.
                var encryptedFilePath = GetEncryptedFilePath(filePath);
                FileHelper.SaveFile(encryptedFilePath, encryptedData);

                FileHelper.RemoveFile(filePath);

                Log.Write("파일 변경(암호화) .elf → .sfel");

                return encryptedFilePath;
            }
            catch (Exception ex)
            {
                Log.Write("ETW Encrypt 에러: " + ex.ToString());

                return null;
            }
        }

        /// <summary>
        /// Runs only when the caller asked for a text export; a failed export is logged inside
        /// CreateTxtFromEtl and does not stop the collection.
        /// </summary>
        private void CreateTxt(string filePath)
        {
            if (SaveTxtFile == false)
            {
                return;
            }

            if (CreateTxtFromEtl(filePath))
            {
                Log.Write("txt 파일 저장 완료");
            }
        }

        /// <summary>
        /// Converts the .etl file to a same-named .txt file with the packet monitor tool. Success
        /// means only that the .txt file exists after the tool returns.
        /// </summary>
        private bool CreateTxtFromEtl(string etlFilePath)
        {
            var result = true;
            // For a trace at folder\Tool_log_T.etl the expected output is folder\Tool_log_T.txt.
            var outputTxtPath = Path.Combine(Path.GetDirectoryName(etlFilePath), Path.GetFileNameWithoutExtension(etlFilePath)) + ".txt";

            // An old export is deleted first, so the existence check below only counts a file made
            // by this run.
            if (File.Exists(outputTxtPath))
            {
                FileHelper.RemoveFile(outputTxtPath);
            }

            IntPtr xOldValue = IntPtr.Zero;
            // Redirection is turned off only when pointers are not 8 bytes, which means a 32-bit
            // process; the same test guards the restore below.
            if (IntPtr.Size != 8)
            {
                InteropService.Wow64DisableWow64FsRedirection(ref xOldValue);
            }

            // The path is quoted so that folders with spaces reach the tool as a single argument.
            CmdHelper.Execute(Constants.PacketMonitor, "etl2txt \"" + etlFilePath + "\"", false);

            if (!File.Exists(outputTxtPath))
            {
                Log.Write("ETW 오류 : ETW .etl→ .txt 생성 못함");

                result = false;
            }

            // Only logged; a locked .etl does not change the result.
            if (FileHelper.IsFileLocked(etlFilePath))
            {
                Log.Write("ETW 오류 : 다른 프로세스 사용 중: " + Log.MaskUserNameFromPath(etlFilePath));
            }

            if (IntPtr.Size != 8)
            {
                InteropService.Wow64RevertWow64FsRedirection(xOldValue);
            }

            return result;
        }
        #endregion Log Collected

        #region Log Collect
        /// <summary>
        /// Public collect entry. An Idle logger is started first, a preparing or running logger is
        /// collected through OnETWWriteStop on the thread pool, and the result is the archive path
        /// or null.
        /// </summary>
        public async Task<string> CollectAsync(LoggerCollectOptions collectOptions, LoggerStartOptions startOptions)
        {
            // Null options are replaced with defaults, so the option reads below never see null.
            if (collectOptions == null)
            {
                collectOptions = LoggerCollectOptions.GetDefault();
            }

            // If the state is not ready, a collect already running refuses a second one, and while
            // Stopping this falls back to a direct ETW-only collect from the existing session. It
            // returns null if no session exists.
            if ((await IsReadyForCollecting(startOptions)) == false)
            {
                if (logState == LogState.LogCollectingState)
                {
                    return null;
                }

                Task<string> collectTask = CollectETWLoggingAsync(collectOptions);
                if (collectTask == null)
                {
                    Log.Write("로깅 Collect 에러.");
                    return null;
                }

                string collectResult = await collectTask;
                if (collectResult == null)
                {
                    Log.Write($"어플 로깅 Collect 함수 호출 실패 : {GetState()}.");
                    return null;
                }
                else
                {
                    return collectResult;
                }
            }

            // Applied only on the normal path; the fallback above applies the options itself in
            // ReadyCollectETWLogging.
            ApplyCollectionSetting(collectOptions);

            // Runs the wait and the collection on a thread pool thread and passes its string
            // result back.
            return await Task.Run(async () =>
            {
                return await OnETWWriteStop();
            });
        }

        /// <summary>
        /// Decides whether the normal collect path can run. Idle triggers a full StartAsync,
        /// Preparation and Logging pass, and Collecting or Stopping log a reason and refuse.
        /// </summary>
        private async Task<bool> IsReadyForCollecting(LoggerStartOptions startOptions)
        {
            switch (logState)
            {
                // Starting from Idle returns true at once after StartAsync, even though the state
                // may still be Preparation; OnETWWriteStop then waits for Logging.
                case LogState.LogIdleState:
                    await StartAsync(startOptions);
                    // Short pause after the start before the collection begins.
                    await Task.Delay(100);
                    return true;

                case LogState.LogLoggingPreparationState:
                case LogState.LogLoggingState:
                    return true;

                default:
                    Log.Write(GetLogCollectStateTraceMessage());
                    return false;
            }
        }

        private string GetLogCollectStateTraceMessage()
        {
            switch (logState)
            {
                case LogState.LogCollectingState:
                    return "※※※ Collecting 실패 : 이미 Collecting 진행 중입니다 ※※※";

                case LogState.LogStoppingState:
                    return "※※※ Collecting 실패 : 현재 Stopping 진행 중입니다 ※※※";

                default:
                    return $"※※※ Collecting 실패 : 현재 없는 State({logState}) 입니다. ※※※";
            }
        }

        /// <summary>
        /// Collects only the current ETW session and skips the state machine. It returns null when
        /// no session exists, or otherwise DestfilefullName after CreateETWAndZip.
        /// </summary>
        public async Task<string> CollectETWLoggingAsync(LoggerCollectOptions options)
        {
            if (ReadyCollectETWLogging(options) == false)
            {
                return null;
            }

            // The blocking ETW export, encryption and zipping run on the thread pool.
            return await Task.Run(() =>
            {
                CreateETWAndZip();
                return DestfilefullName;
            });
        }

        /// <summary>
        /// Order matters here: the session check comes first, so a refused collect does not wipe
        /// the collection folder.
        /// </summary>
        private bool ReadyCollectETWLogging(LoggerCollectOptions options)
        {
            if (IsReadyForCollectingETW() == false)
            {
                return false;
            }

            // Empties the collection folder, so only files from this collect go into the archive.
            ClearAndCreateSaveFolder();

            ApplyCollectionSetting(options);

            return true;
        }

        /// <summary>
        /// Uses the session kind from the last StartAsync, or the shared session if no start has
        /// happened yet.
        /// </summary>
        private bool IsReadyForCollectingETW()
        {
            if (IsETWSessionActive(useSharedSession) == false)
            {
                Log.Write("※※※ Collecting 실패 : ETW Session이 없습니다. ※※※");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the collect options into fields that the later steps read; this must happen
        /// before any zipping because the archive name and target come from here.
        /// </summary>
        private void ApplyCollectionSetting(LoggerCollectOptions options)
        {
            // Replaces rather than adds to any earlier callback, so only the latest caller is
            // notified.
            LogCollected = options.Callback;
            AddUserFileName = GetAddUserFileName(options.AddUserFileName);
            IsEncryptEnabled = options.IsEncryptEnabled;
            IsPcapngEnabled = options.IsPcapngEnabled;
            SaveTxtFile = options.SaveTxtFile;
            openLogFolder = options.OpenLogFolder;
            LogDirectory = options.LogDirectory;
            
            // Reads the LogDirectory field set on the line above, so the order of these two
            // assignments matters.
            RelativeDirectoryPath = GetRelativeDirectoryPath(options.LogDirectory);
        }

        /// <summary>
        /// Gives "" for null or empty input; otherwise it adds an underscore, so "case1" becomes
        /// "_case1" in the archive name.
        /// </summary>
        private string GetAddUserFileName(string addUserFileName)
        {
            if (string.IsNullOrEmpty(addUserFileName))
            {
                return "";
            }

            return "_" + addUserFileName;
        }

        /// <summary>
        /// The parameter is not read. The field LogDirectory, set just before in
        /// ApplyCollectionSetting, decides. Null or invalid paths fall back to the package-based
        /// log folder.
        /// </summary>
        private string GetRelativeDirectoryPath(string localDirectory)
        {
            if (LogDirectory == null)
            {
                return LoggerPath.FindLogFullPathFromPackageFamilyName();
            }

            if (!IsValidDirectoryPath(LogDirectory))
            {
                return LoggerPath.FindLogFullPathFromPackageFamilyName();
            }

            return LogDirectory;
        }

        /// <summary>
        /// Accepts only rooted paths whose full form contains no invalid path characters. Any
        /// exception from DirectoryInfo or GetFullPath also means invalid and is logged.
        /// </summary>
        private bool IsValidDirectoryPath(string path)
        {
            bool result = true;
            try
            {
                var pathInfo = new DirectoryInfo(path);
                string fullPath = pathInfo.FullName;

                // Relative paths are rejected even when they could be resolved, because they would
                // depend on the working directory.
                if (!Path.IsPathRooted(path))
                {
                    Log.Write("디렉토리 경로(" + Log.MaskUserNameFromPath(path) + ") 오류 : 경로가 절대 경로가 아닙니다");
                    result = false;
                    return result;
                }

                // The full path is used only for the character check; the caller keeps the path as
                // passed.
                fullPath = Path.GetFullPath(path);
                result = !string.IsNullOrWhiteSpace(fullPath) && fullPath.IndexOfAny(Path.GetInvalidPathChars()) == -1;

                return result;
            }
            catch (Exception ex)
            {
                result = false;
                Log.Write("디렉토리 경로(" + Log.MaskUserNameFromPath(path) + ") 오류 : " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Writes the live ETW session to a fresh timestamped file, then makes the text export,
        /// encrypts, zips and opens the folder, all in sequence on the calling thread.
        /// </summary>
        private void CreateETWAndZip()
        {
            // The name carries the current local time, so each direct collect writes a new file
            // name.
            var filePath = GetCurrentEtlLogFilePath();

            // An existing logger is pointed at the current session name and new path before
            // GetLog; a new one is first wired to Logger_LogStarted.
            if (etwLogger != null)
            {
                etwLogger.SessionName = GetSessionName(useSharedSession);
                etwLogger.OutputFilePath = filePath;
                etwLogger.GetLog();
            }
            else
            {
                etwLogger = new ETWLogger();
                etwLogger.LogStarted += Logger_LogStarted;
                etwLogger.isStartedName = "isWindowsETWLoggingStarted";

                etwLogger.SessionName = GetSessionName(useSharedSession);
                etwLogger.OutputFilePath = filePath;
                etwLogger.GetLog();
            }

            // This runs after GetLog has written the file, so text export and encryption see the
            // complete trace. The text export comes first, as encryption deletes the .etl.
            CreateTxt(filePath);
            SourcefilefullName = Encrypt(filePath);

            Log.Write("■■■ ETW 로그 취합 종료");

            // Starts the timer whose elapsed time ConversionZip logs as the collection time.
            timer.Start();

            // Here ConversionZip runs without the finish-flag handshake; its reset to Idle applies
            // only if those flags happen to be set from an earlier run.
            ConversionZip();
            TryOpenLogFolder(DestfilefullName);
        }

        /// <summary>
        /// Waits while the state is Preparation, then moves Logging to Collecting and runs
        /// CollectLog. Any other outcome returns null without collecting.
        /// </summary>
        private async Task<string> OnETWWriteStop()
        {
            string destFilePath = null;
            // Polls at most MaxRetries plus one times, TimeDelay milliseconds apart; with
            // MaxRetries at 3 that makes up to four waits.
            if (logState == LogState.LogLoggingPreparationState)
            {
                int attempt = 0;
                int maxRetries = Constants.MaxRetries;
                int timeDelay = Constants.TimeDelay;
                bool success = false;

                // The loop ends early on the first poll that sees any state other than
                // Preparation, whether or not that state is Logging.
                while (attempt <= maxRetries && success == false)
                {
                    if (!success)
                    {
                        Log.Write($"Log 취합 재시도 {attempt} of {maxRetries}");

                        // 재시도 전 대기
                        attempt++;
                        await Task.Delay(timeDelay);
                    }

                    if (logState == LogState.LogLoggingState)
                    {
                        success = true;
                    }

                    if (logState != LogState.LogLoggingPreparationState)
                    {
                        Log.Write($"※※※ Logging 취합({logState}) 중 입니다. ※※※");

                        break;
                    }
                }
            }

            // Only Logging is collected; if the wait ended in any other state, null is returned.
            if (logState == LogState.LogLoggingState)
            {
                // Collecting blocks a second collect or a new start until ConversionZip or a stop
                // sets the state back to Idle.
                logState = LogState.LogCollectingState;

                timer.Start();
                Log.Write("◈◈◈ Collecting 시작 ◈◈◈");

                destFilePath = await CollectLog();
                return destFilePath;
            }
            return destFilePath;
        }

        /// <summary>
        /// Starts every selected source into the collection folder, marks sources that are not
        /// selected as finished at once, copies the preset folders, awaits the source tasks and
        /// then reports the folder copy. It returns DestfilefullName as it stands at that moment.
        /// </summary>
        private async Task<string> CollectLog()
        {
            // Clears the collection folder before any source writes into it, so files from an
            // earlier run are not archived.
            ClearAndCreateSaveFolder();

            // Each bit test either starts collecting that source or marks it finished, so
            // AllLoggingFinished can later become true even for sources that were not picked.
            if ((loggingSetting & LoggingSetting.Log_Window) == LoggingSetting.Log_Window)
            {
                Log.Write("▷▷▷ WindowsEvent 로그 취합 중...");

                CollectWindowEventLog();
            }
            else
            {
                // This flag is set directly, without Logger_LogCollected, so it cannot complete
                // the set by itself.
                isWindowsEventLoggingFinished = true;
            }

            if ((loggingSetting & LoggingSetting.Log_Android) == LoggingSetting.Log_Android)
            {
                Log.Write("▷▷▷ Android 로그 취합 중...");

                CollectAndroidLog();
            }
            else
            {
                isAndroidLoggingFinished = true;
            }

            if ((loggingSetting & LoggingSetting.Log_ETW) == LoggingSetting.Log_ETW)
            {
                Log.Write("▷▷▷ ETW 로그 취합 중...");

                CollectETWLog();
            }
            else
            {
                isWindowsETWLoggingFinished = true;
            }

            // Network and Bluetooth are also skipped when their finish flag is already set, for
            // example by an earlier stop on the synchronous stop path.
            if ((loggingSetting & LoggingSetting.Log_Network) == LoggingSetting.Log_Network && (isWindowsNetTraceLoggingFinished == false))
            {
                Log.Write("▷▷▷ Network 로그 취합 중...");

                CollectNetLog(IsPcapngEnabled);
            }
            else
            {
                isWindowsNetTraceLoggingFinished = true;
            }

            if ((loggingSetting & LoggingSetting.Log_BT) == LoggingSetting.Log_BT && (isWindowsBluetoothLoggingFinished == false))
            {
                Log.Write("▷▷▷ BT 로그 취합 중...");

                CollectBTLog(IsPcapngEnabled);
            }
            else
            {
                isWindowsBluetoothLoggingFinished = true;
            }

            // The folder copies below run on this thread, so they finish before the tasks are
            // awaited.
            if ((loggingSetting & LoggingSetting.Log_MCF) == LoggingSetting.Log_MCF)
            {
                Log.Write("▷▷▷ MCFCore 로그 취합 중...");
                CollectOtherLogs(MCFCoreLogs);
            }

            if ((loggingSetting & LoggingSetting.Log_Account) == LoggingSetting.Log_Account)
            {
                Log.Write("▷▷▷ QuavilorAccount 로그 취합 중...");
                CollectOtherLogs(QuavilorAccountLogs);
            }

            if ((loggingSetting & LoggingSetting.Log_Setting) == LoggingSetting.Log_Setting)
            {
                Log.Write("▷▷▷ QuavilorSettings 로그 취합 중...");
                CollectOtherLogs(QuavilorSettingsLogs);
            }

            Log.Write("■■■ 폴더 Copy 로그 취합 종료");

            // Waits for the Android, ETW, network and Bluetooth tasks; an exception thrown from
            // one of them propagates out of here.
            await Task.WhenAll(tasks);

            // An empty list is logged as an error, but the folder-copy report below still happens.
            if (tasks.Count > 0)
            {
                tasks.Clear();
            }
            else
            {
                Log.Write("!!! 오류 : 로그 취합을 위한 Task 없음");
            }

            // Reported last, so the archive can only be built after every copy and task above is
            // done.
            Logger_LogCollected(this, "isFolderCopyLoggingFinished");

            Log.Write("★★★ 최종 산출물 : " + Log.MaskUserNameFromPath(DestfilefullName));

            // Holds the new archive path only if the report above completed the set and
            // ConversionZip ran; otherwise it still holds an earlier value.
            return DestfilefullName;
        }
        /// <summary>
        /// Exports the event logs and then reports the event part finished, whether or not the
        /// exports worked.
        /// </summary>
        private void CollectWindowEventLog()
        {
            ExportAllWindowsEventLogs();
            Logger_LogCollected(this, "isWindowsEventLoggingFinished");
        }

        /// <summary>
        /// The &amp;&amp; chain stops at the first failed export, so a failed System export also
        /// skips the Application and WLAN exports.
        /// </summary>
        private bool ExportAllWindowsEventLogs()
        {
            CreateWindowsEventDestinationFolder();

            // Each export writes one file into the Windows event subfolder of the collection
            // folder, named by a Constants value.
            if (ExportSystemEventLog() && ExportApplicationEventLog() && ExportWLANAutoConfigEventLog())
            {
                return true;
            }

            return false;
        }

        private bool ExportSystemEventLog()
        {
            if (ExportEventLog(Constants.SystemEventLogChannelPath, GetEvtExportLogTargetFilePath(Constants.SystemEventLogTargetFileName)) == false)
            {
                uint errorCode = InteropService.GetLastError();
                Log.Write($"System Event Log Export Error : {errorCode}");
                return false;
            }

            return true;
        }

        private bool ExportApplicationEventLog()
        {
            if (ExportEventLog(Constants.ApplicationEventLogChannelPath, GetEvtExportLogTargetFilePath(Constants.ApplicationEventLogTargetFileName)) == false)
            {
                uint errorCode = InteropService.GetLastError();
                Log.Write($"Application Event Log Export Error : {errorCode}");
                return false;
            }

            return true;
        }

        private bool ExportWLANAutoConfigEventLog()
        {
            if (ExportEventLog(Constants.WLANAutoConfigEventLogChannelPath, GetEvtExportLogTargetFilePath(Constants.WLANAutoConfigEventLogTargetFileName)) == false)
            {
                uint errorCode = InteropService.GetLastError();
                Log.Write($"WLAN AutoConfig Event Log Export Error : {errorCode}");
                return false;
            }

            return true;
        }

        private bool ExportEventLog(string channelPath, string targetFilePath)
        {
            // The flag marks the path as a channel, and the query limits each export to the time
            // range built by GetExportEventLogQuery.
            return InteropService.EvtExportLog(IntPtr.Zero, channelPath, GetExportEventLogQuery(), targetFilePath, Constants.EvtExportLogFlags_ChannelPath);
        }

        /// <summary>
        /// Builds an XPath filter for events created in the last seven days, from now minus seven
        /// days up to now, both in UTC and formatted to whole seconds.
        /// </summary>
        private string GetExportEventLogQuery()
        {
            // One clock reading is used for both ends, so the window is exactly seven days long.
            DateTime utcNow = DateTime.UtcNow;
            DateTime baseDate = utcNow.AddDays(-7);
            string startDate = baseDate.ToString("yyyy-MM-ddTHH:mm:ss");
            string endDate = utcNow.ToString("yyyy-MM-ddTHH:mm:ss");

            return "*[System[TimeCreated[@SystemTime>='" + startDate + "' and @SystemTime<'" + endDate + "']]]";
        }

        /// <summary>
        /// Queues the Android bug report on the thread pool. A missing device or an exception
        /// reports the Android part finished at once; on the success path this method reports
        /// nothing and leaves it to the AndroidLogger's LogCollected event.
        /// </summary>
        private void CollectAndroidLog()
        {
            // Creates the logger and subscribes it only once per process.
            CreateAndroidLogger();

            tasks.Add(
                Task.Run(() =>
                {
                    // Without a connected device, the part is reported finished so that the
                    // archive is not blocked waiting for it.
                    if (androidLogger.CheckDeviceConnection() == false)
                    {
                        Log.Write("■■■ Android 로그 취합 종료(No Logging) : 디바이스 접속 확인하세요.");

                        Logger_LogCollected(this, androidLogger.isFinishedName);
                        return;
                    }

                    try
                    {
                        // The report is written straight into the collection folder that gets
                        // zipped.
                        androidLogger.GetBugReport(GetLogCollectionFolderPath());
                    }
                    catch (Exception ex) 
                    {
                        Log.Write("CollectAndroidLog 오류: " + ex.Message);
                        Logger_LogCollected(this, androidLogger.isFinishedName);
                    }
                })
            );
        }

        /// <summary>
        /// The isFinishedName must match the string that MapLogCollectedName checks.
        /// </summary>
        private void CreateAndroidLogger()
        {
            if (androidLogger == null)
            {
                androidLogger = new AndroidLogger();
                androidLogger.LogCollected += Logger_LogCollected;
                androidLogger.isFinishedName = "isAndroidLoggingFinished";
            }
        }

        /// <summary>
        /// Queues the export of the running ETW session. Nothing is queued when no ETW logger
        /// exists, and then the ETW finish flag is never set by this path.
        /// </summary>
        private void CollectETWLog()
        {
            // The task runs GetLog, the text export, encryption and the finish report in that
            // order, because each step needs the file the previous one left.
            if (etwLogger != null)
            {
                tasks.Add(
                    Task.Run(() =>
                    {
                        Log.Write("◈◈◈ 수집된 ETW 로그를 파일로 획득합니다. ◈◈◈");
                        etwLogger.GetLog();

                        CreateTxt(etwLogger.OutputFilePath);

                        SourcefilefullName = Encrypt(etwLogger.OutputFilePath);

                        Log.Write("■■■ ETW 로그 취합 종료");
                        Logger_LogCollected(this, "isWindowsETWLoggingFinished");
                    })
                );
            }
        }

        /// <summary>
        /// Queues a stop of the network trace. When no logger exists, the flag is set directly
        /// without a report.
        /// </summary>
        private void CollectNetLog(bool IsPcapngEnabled)
        {
            tasks.Add(
                Task.Run(() =>
                {
                    // Set without going through Logger_LogCollected, so a later report from
                    // another source finds it already set.
                    if (windowsNetTraceLogger == null)
                    {
                        isWindowsNetTraceLoggingFinished = true;
                    }

                    windowsNetTraceLogger?.Stop(IsPcapngEnabled);
                })
            );
        }

        /// <summary>
        /// Same pattern as CollectNetLog, for the Bluetooth logger.
        /// </summary>
        private void CollectBTLog(bool IsPcapngEnabled)
        {
            tasks.Add(
                Task.Run(() =>
                {
                    if (windowsBluetoothLogger == null)
                    {
                        isWindowsBluetoothLoggingFinished = true;
                    }

                    windowsBluetoothLogger?.Stop(IsPcapngEnabled);
                })
            );
        }
        #endregion Log Collect

        #region FileSystem
        /// <summary>
        /// Copies each preset log folder set into its own subfolder of the collection folder.
        /// </summary>
        private void CollectOtherLogs(List<OtherLog> otherLogs)
        {
            foreach (OtherLog otherLog in otherLogs)
            {
                CopyOtherLogToLoggerFolder(otherLog);
            }
        }

        private string GetLogCollectionRootFolderPath()
        {
            return LoggerPath.LogCollectionRootFolder;
        }

        private string GetLogCollectionFolderPath()
        {
            return LoggerPath.LogCollectionFolder;
        }

        private string GetNetTraceFolderPath()
        {
            return LoggerPath.LogNetTraceFolder;
        }

        private string GetLoggingLibraryFolderPath()
        {
            return LoggerPath.LoggingToolLibraryPath;
        }

        private void CreateSaveFolder()
        {
            string saveFolder = GetLogCollectionFolderPath();
            FileHelper.CreateFolder(saveFolder);
        }

        /// <summary>
        /// Deletes and recreates the collection folder, discarding anything left from earlier runs.
        /// </summary>
        private void ClearAndCreateSaveFolder()
        {
            string saveFolder = GetLogCollectionFolderPath();
            FileHelper.RemoveFolder(saveFolder);
            FileHelper.CreateFolder(saveFolder);
        }

        private void CreateWindowsEventDestinationFolder()
        {
            string folderPath = GetWindowsEventDestinationFolder();
            FileHelper.CreateFolder(folderPath);
        }

        private void RemoveAllLogCollectionFolder()
        {
            FileHelper.RemoveFolder(GetLogCollectionFolderPath());
            FileHelper.RemoveFolder(GetNetTraceFolderPath());
        }

        private void RemoveLoggingToolFolder()
        {
            FileHelper.RemoveFolder(GetLoggingLibraryFolderPath());
        }

        /// <summary>
        /// Builds collection folder + prefix + local timestamp + EtlLogExtension; with prefix
        /// "Tool_log_" and timestamp T this gives Tool_log_T followed by the extension.
        /// </summary>
        private string GetCurrentEtlLogFilePath()
        {
            string saveFolder = GetLogCollectionFolderPath();
            return Path.Combine(saveFolder, prefixName + DateTime.Now.ToString(Constants.DateTimeStringFormat) + Constants.EtlLogExtension);
        }

        private string GetEvtExportLogTargetFilePath(string fileName)
        {
            return Path.Combine(GetWindowsEventDestinationFolder(), fileName);
        }

        private string GetWindowsEventDestinationFolder()
        {
            return Path.Combine(GetLogCollectionFolderPath(), Constants.WindowsEventFolderName);
        }

        /// <summary>
        /// Places the archive in the collection root, for example Tool_log_T with AddUserFileName
        /// "_case1" becomes Tool_log_T_case1 plus ZipExtension.
        /// </summary>
        private string GetZipFilePath(string filePath)
        {
            string zippedFileName = Path.GetFileNameWithoutExtension(filePath) + AddUserFileName + Constants.ZipExtension;
            return Path.Combine(GetLogCollectionRootFolderPath(), zippedFileName);
        }

        /// <summary>
        /// Cuts as many trailing characters as EtlLogExtension has and appends SfelLogExtension, so
        /// the path must end with the ETL extension; a 4-character ".etl" ending is replaced by the
        /// Sfel ending.
        /// </summary>
        private string GetEncryptedFilePath(string filePath)
        {
            var lengthEtl = Constants.EtlLogExtension.Length;
            return filePath.Remove(filePath.Length - lengthEtl, lengthEtl) + Constants.SfelLogExtension;
        }

        /// <summary>
        /// Skips the whole set if its destination folder cannot be created.
        /// </summary>
        private void CopyOtherLogToLoggerFolder(OtherLog otherLog)
        {
            string otherLogPath = GetOtherLogPath(otherLog.RelativePath);
            if (FileHelper.CreateFolder(otherLogPath) == false)
            {
                return;
            }

            foreach (SourceLogFolder sourceFolder in otherLog.SourceFolders)
            {
                CopySourceLogFolder(sourceFolder, otherLogPath);
            }
        }

        /// <summary>
        /// Falls back to the collection folder itself when the combined path is not valid, so the
        /// copies still land inside the archive.
        /// </summary>
        private string GetOtherLogPath(string otherLogRelativePath)
        {
            string otherLogPath = Path.Combine(GetLogCollectionFolderPath(), otherLogRelativePath);
            if (FileHelper.IsValidPath(otherLogPath) == false)
            {
                return GetLogCollectionFolderPath();
            }

            return otherLogPath;
        }

        /// <summary>
        /// An empty SpecialFolder means AbsolutePath is used; otherwise the path is built from the
        /// special folder and RelativePath.
        /// </summary>
        private void CopySourceLogFolder(SourceLogFolder sourceFolder, string destinationFolder)
        {
            if (string.IsNullOrEmpty(sourceFolder.SpecialFolder))
            {
                CopyFolderForAbsolutePath(sourceFolder, destinationFolder);
                return;
            }

            CopyFolderForRelativePath(sourceFolder, destinationFolder);
        }

        private void CopyFolderForAbsolutePath(SourceLogFolder sourceFolder, string otherLogPath)
        {
            CopyFolder(sourceFolder.AbsolutePath, otherLogPath, sourceFolder.CopyTopFilesOnly);
        }

        /// <summary>
        /// Copies either the whole tree or only the top-level files, depending on the preset's
        /// CopyTopFilesOnly.
        /// </summary>
        private void CopyFolder(string sourceFolder, string destinationFolder, bool copyTopFilesOnly)
        {
            if (!copyTopFilesOnly)
            {
                FileHelper.CopyFolder(sourceFolder, destinationFolder);
                return;
            }

            FileHelper.CopyTopFolderFilesOnly(sourceFolder, destinationFolder);
        }

        /// <summary>
        /// Resolves the special folder through LoggerPath before copying.
        /// </summary>
        private void CopyFolderForRelativePath(SourceLogFolder sourceFolder, string otherLogPath)
        {
            var relativePath = LoggerPath.GetCombinedRelativePath(sourceFolder.SpecialFolder, sourceFolder.RelativePath);

            CopyFolder(relativePath, otherLogPath, sourceFolder.CopyTopFilesOnly);
        }

        /// <summary>
        /// System.Threading.Timer with a 500 ms due time and an infinite period fires exactly once;
        /// the field keeps it from being collected before it fires.
        /// </summary>
        private void TryOpenLogFolder(string filePath)
        {
            openLogFolderTimer = new Timer(OnOpenLogFolderTimedEvent, filePath, 500, Timeout.Infinite);
        }

        /// <summary>
        /// Runs on a thread pool thread after the delay and opens Explorer only if the last collect
        /// options asked for it; the timer is disposed in every case.
        /// </summary>
        private void OnOpenLogFolderTimedEvent(Object filePath)
        {
            Log.Write(string.Format("The OpenLogFolder event was raised at {0}", DateTime.Now));

            // Tries to open Explorer with the archive selected first, and falls back to just
            // opening its folder.
            if (openLogFolder)
            {
                var folderPath = GetLogResultFolder((string)filePath);
                var fileName = Path.GetFileName((string)filePath);

                if (ExplorerHelper.Show(folderPath, fileName) == false)
                {
                    FileHelper.OpenExplorer(folderPath);
                }
            }

            openLogFolderTimer.Dispose();
        }

        /// <summary>
        /// A null or empty result path falls back to the parent of the logging tool folder.
        /// </summary>
        private string GetLogResultFolder(string logResultFilePath)
        {
            // 로깅 재시도시 제장파일 경로가 null이 되는 경우 존재
            if (!String.IsNullOrEmpty(logResultFilePath))
            {
                return Path.GetDirectoryName(logResultFilePath);
            }

            return Path.GetDirectoryName(LoggerPath.LoggingToolLibraryPath);
        }
        #endregion FileSystem

        #region Log Start
        /// <summary>
        /// Public start entry. It checks the state, applies the settings and starts the sources on
        /// the thread pool. It returns true once the start calls have run, before every source may
        /// have reported; the state turns to Logging only through Logger_LogStarted.
        /// </summary>
        public async Task<bool> StartAsync(LoggerStartOptions options)
        {
            // Adjust the input value when the delivery value is null
            if (options == null)
            {
                options = LoggerStartOptions.GetDefault();
            }


            // This check also moves the state to Preparation, so an overlapping start is refused
            // from here on.
            if (IsReadyForLogging(options.Callback) == false)
            {
                return false;
            }

            // Must come before OnStart, which reads loggingSetting, channels, buffer size and
            // session kind.
            ApplyLoggingSetting(options);

            // The timer is stopped and logged in Logger_LogStarted once all sources have started.
            timer.Start();
            Log.Write("◈◈◈ Logging 준비 시작 ◈◈◈");

            // The blocking start calls run on the thread pool, and the caller awaits their
            // completion.
            await Task.Run(async () =>
            {
                await OnStart();
            });

            return true;
        }

        private bool IsReadyForLogging(EventHandler<LogState> callback)
        {
            // Log_ETW is masked out before the check. A running ETW-only setup in the Logging
            // state therefore does not block a new start, while any extra source (network, BT,
            // Android and so on) requires the idle state. For example, Log_ETW alone in the
            // Logging state is allowed to restart, but Log_ETW|Log_Network is refused, and so is
            // any start while preparing, collecting or stopping.
            LoggingSetting tempLoggingSetting = loggingSetting & (~LoggingSetting.Log_ETW);

            if (logState != LogState.LogIdleState && ((int)tempLoggingSetting != 0 || logState != LogState.LogLoggingState))
            {
                Log.Write(GetLogStartStateTraceMessage());
                return false;
            }

            // The state callback is set before the change below, so the caller sees Preparation.
            LogCheckState = callback;

            logState = LogState.LogLoggingPreparationState;

            return true;
        }

        private string GetLogStartStateTraceMessage()
        {
            switch (logState)
            {
                case LogState.LogLoggingPreparationState:
                    return "※※※ Logging 실패 : 현재 Logging 준비 중입니다 ※※※";

                case LogState.LogLoggingState:
                    return "※※※ Logging 실패 : 이미 Logging 진행 중입니다 ※※※";

                case LogState.LogCollectingState:
                    return "※※※ Logging 실패 : 이미 Collecting 진행 중입니다 ※※※";

                case LogState.LogStoppingState:
                    return "※※※ Logging 실패 : 현재 Stopping 진행 중입니다 ※※※";

                default:
                    return $"Logging 실패 : ※※※ 현재 {logState} 상태 입니다 ※※※";
            }
        }

        /// <summary>
        /// Copies the start options into fields; Log_ETW is always added, so ETW runs even when the
        /// caller selects only other sources.
        /// </summary>
        private void ApplyLoggingSetting(LoggerStartOptions options)
        {
            LogCheckState = options.Callback;
            loggingSetting = options.Setting | LoggingSetting.Log_ETW;

            useSharedSession = options.UseSharedSession;

            // A shared session always records every app's channels with the shared buffer size; a
            // per-app session uses the chosen application and MaxFileSizeMB.
            if (useSharedSession)
            {
                channels = Preset.SelectChannel(LoggingApplication.Log_All_App);
                circularBufferMB = Constants.SharedCircularBufferMB;
            }
            else
            {
                channels = Preset.SelectChannel(options.Application);
                // Zero or negative MaxFileSizeMB falls back to the default buffer size.
                circularBufferMB = options.MaxFileSizeMB > 0 ? options.MaxFileSizeMB : Constants.CircularBufferMB;
            }
        }

        /// <summary>
        /// Clears the collection folder and starts network, Bluetooth and ETW in that order; only
        /// the ETW start is awaited here.
        /// </summary>
        private async Task OnStart()
        {
            ClearAndCreateSaveFolder();

            TryStartNetTraceLog();
            TryStartBluetoothLog();

            await TryStartETWLog();
        }

        private async Task TryStartETWLog()
        {
            if ((loggingSetting & LoggingSetting.Log_ETW) == LoggingSetting.Log_ETW)
            {
                await StartETWLog();
            }
            else
            {
                // Since ApplyLoggingSetting always adds Log_ETW, this branch is taken only if
                // loggingSetting was changed some other way.
                isWindowsETWLoggingStarted = true;
            }
        }

        private void TryStartNetTraceLog()
        {
            if ((loggingSetting & LoggingSetting.Log_Network) == LoggingSetting.Log_Network)
            {
                StartNetLog();
            }
            else
            {
                isWindowsNetTraceLoggingStarted = true;
            }
        }

        private void TryStartBluetoothLog()
        {
            if ((loggingSetting & LoggingSetting.Log_BT) == LoggingSetting.Log_BT)
            {
                StartBTLog();
            }
            else
            {
                isWindowsBluetoothLoggingStarted = true;
            }
        }

        /// <summary>
        /// Creates the ETW logger once, starts or reuses the session and then records the file name
        /// and session name that the collect steps pass to GetLog.
        /// </summary>
        private async Task StartETWLog()
        {
            var fileName = GetCurrentEtlLogFilePath();

            // The LogStarted subscription happens only at creation, so it stays tied to the first
            // CoreLogger instance.
            if (etwLogger == null)
            {
                etwLogger = new ETWLogger();
                etwLogger.LogStarted += Logger_LogStarted;
                etwLogger.isStartedName = "isWindowsETWLoggingStarted";
            }

            string sessionName = GetSessionName(useSharedSession);
            await StartETWLogBySessionKind(sessionName, fileName);

            // Set after the session start, and read later by CollectETWLog through OutputFilePath.
            etwLogger.OutputFilePath = fileName;
            etwLogger.SessionName = sessionName;

            Log.Write("▶▶▶ ETW 수신 시작: " + Log.MaskUserNameFromPath(fileName));
        }

        /// <summary>
        /// A running shared session is reused and only reported as started. A missing shared
        /// session is created. A per-app session is always ended and started fresh.
        /// </summary>
        private async Task StartETWLogBySessionKind(string sessionName, string fileName)
        {
            if (useSharedSession)
            {
                if (IsETWSessionActive(useSharedSession) == false)
                {
                    await etwLogger.WriteRealTimeEventLog(sessionName, fileName, channels, circularBufferMB);
                }
                else
                {
                    etwLogger.CallLogStarted();
                }
            }
            else
            {
                // The result is ignored, because having no previous session is the normal case.
                TerminateETWSession(useSharedSession);

                await etwLogger.WriteRealTimeEventLog(sessionName, fileName, channels, circularBufferMB);
            }
        }

        /// <summary>
        /// Probes for a session by name. If StartTrace reports that the name already exists, the
        /// answer is true; otherwise the returned handle is queried with ETW control code 0 and
        /// success means true. Any exception gives false.
        /// </summary>
        private bool IsETWSessionAlreadyExists(string sessionName, ref ulong sessionHandle)
        {
            // The buffer holds the properties struct followed by 4096 bytes for the two names.
            int sessionPropertiesSize = Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES)) + 4096;

            IntPtr buffer = Marshal.AllocHGlobal(sessionPropertiesSize);
            // Zeroed so that unset struct fields and the name areas start empty.
            ZeroMemory(buffer, sessionPropertiesSize);

            try
            {
                InteropService.EVENT_TRACE_PROPERTIES sessionProperties = new InteropService.EVENT_TRACE_PROPERTIES();
                sessionProperties.Wnode.BufferSize = (uint)sessionPropertiesSize;
                // The logger name is stored right after the struct, and the log file name 2048
                // bytes further on, inside the 4096-byte tail.
                sessionProperties.LoggerNameOffset = (uint)Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES));
                sessionProperties.LogFileNameOffset = (uint)(Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES)) + 2048);

                // Copies the filled struct to the start of the unmanaged buffer passed to the ETW
                // calls.
                Marshal.StructureToPtr(sessionProperties, buffer, true);

                int result = InteropService.StartTrace(out sessionHandle, sessionName, buffer);

                LogStartTrace(result);

                if (result == (int)InteropService.ERROR_CODE.ALREADY_EXISTS)
                {
                    return true;
                }

                result = InteropService.ControlTrace(sessionHandle, sessionName, buffer, 0);
                LogControlTrace(result);

                return result == 0;
            }
            catch (Exception ex)
            {
                Log.Write("CheckETWSessionExists 오류 : " + ex.Message);
                return false;
            }
            finally
            {
                // Freed in every case, including early returns and exceptions.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Fills the unmanaged block by copying a zeroed managed array of the same size.
        /// </summary>
        private void ZeroMemory(IntPtr ptr, int size)
        {
            Marshal.Copy(new byte[size], 0, ptr, size);
        }

        /// <summary>
        /// Result 161 is not logged; every other result is.
        /// </summary>
        private void LogStartTrace(int result)
        {
            if (result != 161)
            {
                Log.Write($"StartTrace result : {result}");
            }
        }

        /// <summary>
        /// Access denied gets its own message, results 0 and 4201 stay silent, and everything else
        /// is logged with its value.
        /// </summary>
        private void LogControlTrace(int result)
        {
            if (result == (int)InteropService.ERROR_CODE.ACCESS_DENIED)
            {
                Log.Write($"ControlTrace Error : ACCESS DENIED");
                return;
            }

            if (result == 0 || result == 4201)
            {
                return;
            }

            Log.Write($"ControlTrace result : {result}");
        }

        /// <summary>
        /// Stops the session with ETW control code 1, using the same buffer layout as the probe. It
        /// returns true only for result 0.
        /// </summary>
        private bool StopETWSession(ulong sessionHandle, string sessionName)
        {
            int sessionPropertiesSize = Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES)) + 4096;

            IntPtr buffer = Marshal.AllocHGlobal(sessionPropertiesSize);
            ZeroMemory(buffer, sessionPropertiesSize);

            try
            {
                InteropService.EVENT_TRACE_PROPERTIES sessionProperties = new InteropService.EVENT_TRACE_PROPERTIES();
                sessionProperties.Wnode.BufferSize = (uint)sessionPropertiesSize;
                sessionProperties.LoggerNameOffset = (uint)Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES));
                sessionProperties.LogFileNameOffset = (uint)(Marshal.SizeOf(typeof(InteropService.EVENT_TRACE_PROPERTIES)) + 2048);

                Marshal.StructureToPtr(sessionProperties, buffer, true);

                int result = InteropService.ControlTrace(sessionHandle, sessionName, buffer, 1);

                return result == 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex.Message}");
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Creates the network logger and wires it to both report handlers once, then starts a
        /// trace file named from the logger's base name and the local time.
        /// </summary>
        private void StartNetLog()
        {
            CreateSaveFolder();

            if (windowsNetTraceLogger == null)
            {
                windowsNetTraceLogger = new NetTraceLogger();
                windowsNetTraceLogger.LogCollected += Logger_LogCollected;
                windowsNetTraceLogger.LogStarted += Logger_LogStarted;
                windowsNetTraceLogger.isFinishedName = "isWindowsNetTraceLoggingFinished";
                windowsNetTraceLogger.isStartedName = "isWindowsNetTraceLoggingStarted";
            }

            // For a base name N.etl this produces N_T followed by EtlLogExtension, where T is the
            // current timestamp.
            var fileName = Path.GetFileNameWithoutExtension(NetTraceLogger.NetTraceEtlFileName) + "_" + DateTime.Now.ToString(Constants.DateTimeStringFormat) + Constants.EtlLogExtension;
            windowsNetTraceLogger.Start(fileName);
        }

        /// <summary>
        /// Same wiring as StartNetLog for the Bluetooth logger, which takes no file name.
        /// </summary>
        private void StartBTLog()
        {
            CreateSaveFolder();

            if (windowsBluetoothLogger == null)
            {
                windowsBluetoothLogger = new BluetoothLogger();
                windowsBluetoothLogger.LogCollected += Logger_LogCollected;
                windowsBluetoothLogger.LogStarted += Logger_LogStarted;
                windowsBluetoothLogger.isFinishedName = "isWindowsBluetoothLoggingFinished";
                windowsBluetoothLogger.isStartedName = "isWindowsBluetoothLoggingStarted";
            }

            windowsBluetoothLogger.Start();
        }
        #endregion Log Start

        #region Log Stop
        /// <summary>
        /// Public stop entry; it runs the stop sequence on the thread pool. ETW is ended only when
        /// stopETW is true, so by default the session keeps running after the stop.
        /// </summary>
        public async Task StopAsync(bool stopETW = false)
        {
            await Task.Run(async () =>
            {
                await StopLogging(false, stopETW);
            });
        }

        /// <summary>
        /// Stop tasks for the current stop call, cleared after they are awaited.
        /// </summary>
        private List<Task> stopTasks = new List<Task>();

        /// <summary>
        /// Waits out Preparation, refuses to stop unless the state is Logging or Idle, then marks
        /// Stopping, stops the sources, removes the working folders and returns to Idle.
        /// </summary>
        private async Task StopLogging(bool isSync, bool stopETW)
        {
            // Blocks the thread while the logger is still in Preparation, so a stop right after a
            // start can still end the sources.
            WaitForStop();

            // Collecting and Stopping cannot be interrupted, and Preparation left over after the
            // wait is refused as well.
            if (IsPossibleToStop() == false)
            {
                return;
            }

            StartStopLogging();

            if (isSync)
            {
                RunStopLogging(stopETW);
            }
            else
            {
                await RunStopLoggingAsync(stopETW);
            }

            // Runs only after every stop task has finished.
            FinishStopLogging();
        }

        /// <summary>
        /// Same polling rule as OnETWWriteStop, but blocking with Thread.Sleep: at most MaxRetries
        /// plus one waits, ending early once the state leaves Preparation.
        /// </summary>
        private void WaitForStop()
        {
            if (logState != LogState.LogLoggingPreparationState)
            {
                return;
            }

            int attempt = 0;
            int maxRetries = Constants.MaxRetries;
            int timeDelay = Constants.TimeDelay;
            bool success = false;

            while (attempt <= maxRetries && success == false)
            {
                if (!success)
                {
                    Log.Write($"강제 종료 재시도 {attempt} of {maxRetries}");

                    // 재시도 전 대기
                    attempt++;
                    Thread.Sleep(timeDelay);
                }

                if (logState == LogState.LogLoggingState)
                {
                    success = true;
                }

                if (logState != LogState.LogLoggingPreparationState)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Idle is allowed, so a stop with nothing running still runs the cleanup and leaves the
        /// state at Idle.
        /// </summary>
        private bool IsPossibleToStop()
        {
            if (logState != LogState.LogLoggingState && logState != LogState.LogIdleState)
            {
                Log.Write($"※※※ 강제 종료 실패 : 현재 {logState} 상태 입니다 ※※※");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stopping blocks new starts and collects while the sources shut down.
        /// </summary>
        private void StartStopLogging()
        {
            logState = LogState.LogStoppingState;

            Log.Write("◈◈◈ 강제 종료 시작 ◈◈◈ ");
            timer.Start();
        }

        /// <summary>
        /// Synchronous form of the stop: ETW when requested, then network and Bluetooth if they
        /// have not finished, followed by clearing their finish flags.
        /// </summary>
        private void RunStopLogging(bool stopETW)
        {
            if ((loggingSetting & LoggingSetting.Log_ETW) == LoggingSetting.Log_ETW)
            {
                if (stopETW == true)
                {
                    Log.Write("▷▷▷ ETW 종료 시작");
                    StopETWLog();
                    Log.Write("▷▷▷ ETW 종료 완료");
                    isWindowsETWLoggingFinished = false;
                }
            }

            if ((loggingSetting & LoggingSetting.Log_Network) == LoggingSetting.Log_Network && (isWindowsNetTraceLoggingFinished == false))
            {
                Log.Write("▷▷▷ Network 종료 시작");

                windowsNetTraceLogger.Stop(true);

                Log.Write("▷▷▷ Network 종료 완료");
            }
            // Cleared whether or not a stop ran, so the next collection does not take the network
            // part as done.
            isWindowsNetTraceLoggingFinished = false;

            if ((loggingSetting & LoggingSetting.Log_BT) == LoggingSetting.Log_BT && (isWindowsBluetoothLoggingFinished == false))
            {
                Log.Write("▷▷▷ BT 종료 시작");

                windowsBluetoothLogger?.ForceStop();

                Log.Write("▷▷▷ BT 종료 완료");
            }
            isWindowsBluetoothLoggingFinished = false;
        }

        /// <summary>
        /// Stops ETW, network and Bluetooth in parallel, waits for all of them and then clears
        /// their finish flags for the next run.
        /// </summary>
        private async Task RunStopLoggingAsync(bool stopETW)
        {
            AddStopETWLoggingTask(stopETW);
            AddStopNetworkLoggingTask();
            AddStopBluetoothLoggingTask();

            // With no tasks queued, for example when only ETW is selected and stopETW is false,
            // this completes at once.
            await Task.WhenAll(stopTasks);

            if (stopTasks.Count > 0)
            {
                stopTasks.Clear();
            }

            isWindowsETWLoggingFinished = false;
            isWindowsNetTraceLoggingFinished = false;
            isWindowsBluetoothLoggingFinished = false;
        }

        /// <summary>
        /// Queues the end of the ETW session only if ETW is selected and the caller asked for it.
        /// </summary>
        private void AddStopETWLoggingTask(bool stopETW)
        {
            if ((loggingSetting & LoggingSetting.Log_ETW) == LoggingSetting.Log_ETW)
            {
                if (stopETW == true)
                {
                    Log.Write("▷▷▷ ETW 종료 시작");

                    stopTasks.Add(
                        Task.Run(() =>
                        {
                            StopETWLog();

                            Log.Write("▷▷▷ ETW 종료 완료");
                        })
                    );
                }
            }

        }

        /// <summary>
        /// The flag test skips a network logger that has already finished; the true argument is
        /// passed to Stop.
        /// </summary>
        private void AddStopNetworkLoggingTask()
        {
            if ((loggingSetting & LoggingSetting.Log_Network) == LoggingSetting.Log_Network && (isWindowsNetTraceLoggingFinished == false))
            {
                Log.Write("▷▷▷ Network 종료 시작");

                stopTasks.Add(
                    Task.Run(() =>
                    {
                        windowsNetTraceLogger?.Stop(true);

                        Log.Write("▷▷▷ Network 종료 완료");
                    })
                );
            }
        }

        /// <summary>
        /// Same test for Bluetooth, which is ended with ForceStop.
        /// </summary>
        private void AddStopBluetoothLoggingTask()
        {
            if ((loggingSetting & LoggingSetting.Log_BT) == LoggingSetting.Log_BT && (isWindowsBluetoothLoggingFinished == false))
            {
                Log.Write("▷▷▷ BT 종료 시작");

                stopTasks.Add(
                    Task.Run(() =>
                    {
                        windowsBluetoothLogger?.ForceStop();

                        Log.Write("▷▷▷ BT 종료 완료");
                    })
                );
            }
        }

        /// <summary>
        /// Ends whichever session kind the last start chose.
        /// </summary>
        private void StopETWLog()
        {
            TerminateETWSession(useSharedSession);
        }

        /// <summary>
        /// Deletes the working folders, logs the stop time and returns to Idle with the setting
        /// reduced to ETW alone.
        /// </summary>
        private void FinishStopLogging()
        {
            RemoveAllLogCollectionFolder();
            RemoveLoggingToolFolder();

            timer.Stop();
            Log.Write($"◈◈◈ 강제 종료 완료(소요시간 : {timer.Elapsed.TotalMilliseconds:F2} ms) ◈◈◈");
            timer.Reset();

            // The state callback reports Idle here, after the cleanup.
            logState = LogState.LogIdleState;
            loggingSetting = LoggingSetting.Log_ETW;
        }
        #endregion Log Stop

        #region SDK Log
        /// <summary>
        /// Moves the SDK's own diagnostic log to another channel by stopping the old one and
        /// starting the new one, with the fixed tag.
        /// </summary>
        public void SubscribeSDKLog(string channelName)
        {
            Log.Stop();                         // 이전 채널에 대한 SDK Log 중지
            Log.Start(channelName, LoggingSDKTagName); // 새로운 채널에 대한 SDK Log 시작

            Log.Write("Subscribed on " + channelName);
        }

        /// <summary>
        /// The message is written before Stop so that it still reaches the current channel.
        /// </summary>
        public void UnsubscribeSDKLog()
        {
            Log.Write("Unsubscribed");
            Log.Stop();
        }
        #endregion SDK Log

        #region Version
        /// <summary>
        /// Reads the assembly version and formats only Major.Minor.Build; the revision component is
        /// dropped.
        /// </summary>
        public string GetVersion()
        {
            var version = typeof(CoreLogger).Assembly.GetName().Version;
            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }
        #endregion
    }
}
