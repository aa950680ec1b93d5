using System;

namespace LoggingSDK
{
    /// <summary>
    /// 로그 시작 옵션을 정의
    /// </summary>
    public class LoggerStartOptions
    {
        /// <summary>
        /// Each call returns a new instance, so a caller can change it without affecting others.
        /// </summary>
        public static LoggerStartOptions GetDefault()
        {
            return new LoggerStartOptions();
        }

        /// <summary>
        /// Defaults: Log_ETW, all apps, shared session, no callback, 10 MB maximum file size.
        /// </summary>
        public LoggerStartOptions() { }

        /// <summary>
        /// Values are stored exactly as given.
        /// </summary>
        public LoggerStartOptions(EventHandler<LogState> callback, int maxFileSizeMB, LoggingSetting setting, LoggingApplication application, bool useSharedSession)
        {
            Callback = callback;
            MaxFileSizeMB = maxFileSizeMB;
            Setting = setting;
            Application = application;
            UseSharedSession = useSharedSession;
        }

        /// <summary>
        /// 로그 시작 옵션을 설정하기 위해서는 값에 따라 하단에 Enum 값 별로 상세 설명
        /// Log_ETW = 하단 지정 *.ETL 파일 로그 캡처 시작
        /// Log_QuavilorFlow_NetworkTrace = 하단을 지정 *.SFEL 파일 로그 캡처 시작
        /// Log_All = *.ETL, *.SFEL 파일 로그 캡처 시작
        /// </summary>
        public LoggingSetting Setting { get; set; } = LoggingSetting.Log_ETW;

        /// <summary>
        /// 로그를 캡처할 앱을 설정하고 해당 앱의 ETW 채널을 지정함
        /// </summary>
        public LoggingApplication Application { get; set; } = LoggingApplication.Log_All_App;

        /// <summary>
        /// 프로세스별 EventTraceSession 할지, 공유된 세션 QuavilorMobileLoggingSession 할지 선택
        /// </summary>
        public bool UseSharedSession { get; set; } = true;

        public EventHandler<LogState> Callback { get; set; } = null;
        public int MaxFileSizeMB { get; set; } = 10;

    }
}
