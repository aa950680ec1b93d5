using System;

namespace LoggingSDK
{
    /// <summary>
    /// 로그 수집 옵션을 정의
    /// </summary>
    public class LoggerCollectOptions
    {
        /// <summary>
        /// Each call returns a new instance, so a caller can change it without affecting others.
        /// </summary>
        public static LoggerCollectOptions GetDefault()
        {
            return new LoggerCollectOptions();
        }

        /// <summary>
        /// Defaults: no callback, no encryption, pcapng format, no text file, folder opened
        /// afterwards, LogDirectory null.
        /// </summary>
        public LoggerCollectOptions() { }

        /// <summary>
        /// Sets every option, including the callback that receives each collected file path.
        /// </summary>
        public LoggerCollectOptions(EventHandler<string> callback, string addUserFileName, bool isEncryptEnabled, bool isPcapngEnabled, string logDirectory, bool saveTxtFile, bool openLogFolder)
        {
            Callback = callback;
            AddUserFileName = addUserFileName;
            IsEncryptEnabled = isEncryptEnabled;
            IsPcapngEnabled = isPcapngEnabled;
            LogDirectory = logDirectory;
            SaveTxtFile = saveTxtFile;
            OpenLogFolder = openLogFolder;
        }

        /// <summary>
        /// Same as the full constructor except that Callback stays null, so no completion
        /// notification is raised.
        /// </summary>
        public LoggerCollectOptions(string addUserFileName, bool isEncryptEnabled, bool isPcapngEnabled, string logDirectory, bool saveTxtFile, bool openLogFolder)
        {
            AddUserFileName = addUserFileName;
            IsEncryptEnabled = isEncryptEnabled;
            IsPcapngEnabled = isPcapngEnabled;
            LogDirectory = logDirectory;
            SaveTxtFile = saveTxtFile;
            OpenLogFolder = openLogFolder;
        }

        /// <summary>
        /// ETL 혹은 SFEL 파일 로그 수집 후 호출될 사용자 로컬 함수
        /// 하단의 파일명이 전체 포함된 파일 경로를 문자열로 전달
        /// *.ETL, *.SFEL, *.TXT, *.ZIP
        /// </summary>
        public EventHandler<string> Callback { get; set; } = null;

        /// <summary>
        /// 로그로 수집된 파일이 암호화되어 있는지 확인 (기본: false)
        /// true: 로그로 수집된 파일이 암호화된 상태로 보존
        /// false: 로그로 수집된 파일을 암호화 해제된 상태로 보존
        /// </summary>
        public bool IsEncryptEnabled { get; set; } = false;

        /// <summary>
        /// 패킷 캡처를 pcap 파일 포맷으로 할지 pcapng 파일 포맷으로 할지 확인
        /// true:  pcapng 파일 포맷으로 캡처 파일 이름(		.pcapng)으로 수집
        /// false: pcap 파일 포맷으로 캡처 파일 이름(		.pcap)으로 수집
        /// </summary>
        public bool IsPcapngEnabled { get; set; } = true;

        /// <summary>
        /// 사용자 정의 이름 문자열을 로깅 파일 값 포함
        /// </summary>
        public string AddUserFileName { get; set; } = string.Empty;
        /// <summary>
        /// 로그 파일 압축 시 Zip 파일 폴더 경로 포함
        /// </summary>
        public string LogDirectory { get; set; }

        /// <summary>
        /// 로깅 종료 후 로그 파일 들이 모여 있는 로그 파일 폴더(LoggingYYYYMMDD_HHMMSS)를 Windows 실행기를 이용하여 파일 열기 수행
        /// </summary>
        public bool OpenLogFolder { get; set; } = true;

        /// <summary>
        /// *.txt 파일 생성 여부
        /// true: *.txt 파일로 생성함 
        /// false: *.txt 파일 생성하지 않음
        /// </summary>
        public bool SaveTxtFile { get; set; } = false;
    }
}
