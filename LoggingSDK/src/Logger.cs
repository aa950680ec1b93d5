using LoggingSDK.Diagnostics;
using LoggingSDK.Helpers;
using System;
using System.Threading.Tasks;

namespace LoggingSDK
{
    /// <summary>
    /// Static entry point. Every public call forwards to one shared ILogger, so start, collect,
    /// stop and state queries from anywhere in the process act on the same logging state.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Backing field for the shared ILogger. It stays null until CoreLogger is first read, so
        /// nothing is built before a public method is called.
        /// </summary>
        private static ILogger coreLogger;
        private static readonly object coreLoggerLock = new object();
        /// <summary>
        /// All public methods reach the implementation through this property, never through the
        /// field, so the instance is always created before use.
        /// </summary>
        internal static ILogger CoreLogger
        {
            get
            {
                // The first read creates the CoreLogger, under a lock so that two first reads at
                // once still build one. Later reads return that same instance, so a session started
                // by StartAsync is the one that CollectAsync and StopAsync later see.
                lock (coreLoggerLock)
                {
                    if (coreLogger == null)
                    {
                        coreLogger = new CoreLogger();
                    }
                    return coreLogger;
                }
            }
        }

        /// <summary>
        /// Starts logging with the specified options.
        /// </summary>
        /// <param name="options">The options for starting the logger.</param>
        /// <returns>True if logging starts successfully, otherwise false.</returns>
        public static async Task<bool> StartAsync(LoggerStartOptions options = null) => await CoreLogger.StartAsync(options);

        /// <summary>
        /// Collects logs with the default options.
        /// </summary>
        public static async Task<string> CollectAsync() => await CoreLogger.CollectAsync(null, null);

        /// <summary>
        /// Collects logs with the specified collect options.
        /// </summary>
        /// <param name="collectOptions">The options for collecting logs.</param>
        /// <returns>Returns the path of the log file.</returns>
        public static async Task<string> CollectAsync(LoggerCollectOptions collectOptions) => await CoreLogger.CollectAsync(collectOptions, null);

        /// <summary>
        /// Collects logs with the specified start options.
        /// </summary>
        /// <param name="startOptions">The options for starting the logger.</param>
        /// <returns>Returns the path of the log file.</returns>
        public static async Task<string> CollectAsync(LoggerStartOptions startOptions) => await CoreLogger.CollectAsync(null, startOptions);

        /// <summary>
        /// Collects logs with the specified collect and start options.
        /// </summary>
        /// <param name="collectOptions">The options for collecting logs.</param>
        /// <param name="startOptions">The options for starting the logger.</param>
        public static async Task<string> CollectAsync(LoggerCollectOptions collectOptions, LoggerStartOptions startOptions) => await CoreLogger.CollectAsync(collectOptions, startOptions);
        
        /// <summary>
        /// 로깅을 중단
        /// Stops logging.
        /// </summary>
        public static async Task StopAsync(bool stopETW = false) => await CoreLogger.StopAsync(stopETW);

        /// <summary>
        /// 로그 상태 정보(LogState 상태와 bool 값) 조회
        /// Retrieves the log state information (LogState state and bool value) 
        /// </summary>
        public static LogState GetState() => CoreLogger.GetState();


        /// <summary>
        ///  ETW 세션 실행 여부를 확인하는 함수
        /// </summary>
        /// <param name="useSharedSession">
        /// 공유 세션 이름(QuavilorMobileLoggingSession)에 실행 중인 ETW 세션인지 확인
        /// 유/무
        /// </param>
        /// <returns>
        /// true: ETW 세션 실행 중
        /// false: ETW 세션 실행중지 상태
        /// </returns>
        public static bool IsETWSessionActive(bool useSharedSession) => CoreLogger.IsETWSessionActive(useSharedSession);

        /// <summary>
        ///  ETW 세션 실행 중지를 시도하는 함수
        /// </summary>
        /// <param name="useSharedSession">
        /// 공유 세션 이름(QuavilorMobileLoggingSession)에 실행 중인 세션을 실행 중지
        /// 유/무
        /// </param>
        /// <returns>
        /// true:  ETW세션 실행 중지 성공
        /// false: ETW세션 실행 여부 미확인 또는 오류 발생
        /// </returns>
        public static bool TerminateETWSession(bool useSharedSession) => CoreLogger.TerminateETWSession(useSharedSession);

        /// <summary>
        /// 로깅 수집중 SDK 내부 로그를 수집하기 위한 채널을 구독
        /// </summary>
        /// <param name="channelName">Ex) LoggingSDKCore_Channel</param>
        public static void SubscribeSDKLog(string channelName) => CoreLogger.SubscribeSDKLog(channelName);

        /// <summary>
        /// 로깅 수집중 SDK 내부 로그를 수집하기 위하여 구독했던 채널을 구독 해제
        /// </summary>
        public static void UnsubscribeSDKLog() => CoreLogger.UnsubscribeSDKLog();

        /// <summary>
        /// SDK 버전을 포함한 어셈블리 버전을 반환
        /// </summary>
        public static string GetVersion() => CoreLogger.GetVersion();
    }
}
