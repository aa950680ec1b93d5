using LoggingSDK.Helpers;
using System;
using System.Runtime.InteropServices;
using static LoggingSDK.Helpers.InteropService;
using LoggingSDK.Diagnostics;
using System.IO;

namespace LoggingSDK
{
    /// <summary>
    /// Process-wide path table. Every field is an empty string until Initialize runs, so anything
    /// read earlier gets empty paths.
    /// </summary>
    internal class LoggerPath
    {
        internal static string LocalApplicationDataPath = string.Empty;
        internal static string LocalDocumentDataPath = string.Empty;
        internal static string LoggingToolLibraryPath = string.Empty;

        #region Path
        /// <summary>
        /// Either the app's package LocalState folder or, if that folder is missing, the running
        /// account's Documents folder.
        /// </summary>
        internal static string LogCollectionRootFolder = string.Empty;
        /// <summary>
        /// ETL 파일과 SFEL 파일을 압축하기 전, ETL파일/SFEL파일을 저장하는 폴더 임시 폴더
        /// Logger 폴더
        /// </summary>
        internal static string LogCollectionFolder = string.Empty;
        /// <summary>
        /// 로그 수집 루트 폴더 안에 생성하는 NetTrace 폴더
        /// </summary>
        internal static string LogNetTraceFolder = string.Empty;
        #endregion

        #region Public Path & Folder & Json
        /// <summary>
        /// These are relative to LocalApplicationDataPath and must match the installed package
        /// folder names exactly. On any mismatch the existence check fails and the collection root
        /// falls back to Documents.
        /// </summary>
        internal const string QuavilorFlowLocalStateFolder = @"Packages\SAMSUNGELECTRONICSCoLtd.QuavilorFlux_wyx1vj98g3asy\LocalState";
        internal const string SecondScreenLocalStateFolder = @"Packages\SAMSUNGELECTRONICSCoLtd.SecondScreen_wyx1vj98g3asy\LocalState";
        internal const string MultiControlLocalStateFolder = @"Packages\SAMSUNGELECTRONICSCoLtd.MultiControl_wyx1vj98g3asy\LocalState";
        internal const string LoggingWinUI3LocalStateFolder = @"Packages\SAMSUNGELECTRONICSCoLtd.LoggingWinUI3App_kx2jcmte4s6ag\LocalState";

        /// <summary>
        /// Each of these is the matching LocalState constant plus \Logs. Keep each pair in step
        /// when a package folder name changes.
        /// </summary>
        internal const string QuavilorFlowLogResultPath = @"Packages\SAMSUNGELECTRONICSCoLtd.QuavilorFlux_wyx1vj98g3asy\LocalState\Logs";
        internal const string SecondScreenLogResultPath = @"Packages\SAMSUNGELECTRONICSCoLtd.SecondScreen_wyx1vj98g3asy\LocalState\Logs";
        internal const string MultiControlLogResultPath = @"Packages\SAMSUNGELECTRONICSCoLtd.MultiControl_wyx1vj98g3asy\LocalState\Logs";
        internal const string LoggingWinUI3LogResultPath = @"Packages\SAMSUNGELECTRONICSCoLtd.LoggingWinUI3App_kx2jcmte4s6ag\LocalState\Logs";

        internal const string LoggerFolderName = "Logger";
        internal const string NetTraceLogFolderName = "NetTrace";
        /// <summary>
        /// The leading backslash is for concatenation. Path.Combine would treat this as rooted and
        /// discard the base path.
        /// </summary>
        internal const string LogResultFolderName = "\\Logs";
        #endregion

        /// <summary>
        /// LocalApplicationDataPath, LocalDocumentDataPath, LoggingToolPath의 문자열로 초기화 
        /// </summary>
        public static void Initialize()
        {
            // Built from the user signed in at the console, not from the account running this
            // process. A process running under another account still targets the console user's
            // folders, and its own when no one is signed in at the console.
            LocalApplicationDataPath = Path.Combine(GetUserProfilePath(), Constants.AppData, Constants.Local);
            LocalDocumentDataPath = Path.Combine(GetUserProfilePath(), Constants.Documents);
            // Joined by concatenation. For example, MultiControl.exe gives
            // <profile>\Documents\MultiControl_LoggingTool.
            LoggingToolLibraryPath = LocalDocumentDataPath + "\\" + Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + "_" + Constants.LoggingTool;
            // Must run after the two paths above, because the root folder candidate is derived
            // from them.
            SetLogCollectionFolder();
        }

        /// <summary>
        /// 로그 수집 폴더의 루트 폴더 설정 및 로그 수집 폴더 경로 설정
        /// </summary>
        private static void SetLogCollectionFolder()
        {
            string rootFolderCandidate = FindLogCollectionRootFolderCandidate();

            // The package folder may be absent, for example when the app is not installed for the
            // console user. In that case the running account's MyDocuments is used.
            if (FileHelper.IsFolderExists(rootFolderCandidate))
            {
                LogCollectionRootFolder = rootFolderCandidate;
            }
            else
            {
                LogCollectionRootFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            // Logger 폴더 초기화
            LogCollectionFolder = Path.Combine(LogCollectionRootFolder, LoggerFolderName);

            // NetTrace 폴더 초기화
            LogNetTraceFolder = Path.Combine(LogCollectionRootFolder, NetTraceLogFolderName);
            // The user name is masked out of the path before it is written to the log.
            Log.Write("LogCollectionFolder : " + Log.MaskUserNameFromPath(LogCollectionFolder));
        }

        /// <summary>
        /// 현재 실행 중인 프로세스의 이름을 기준으로 로그 수집 폴더의 루트 폴더 후보를 찾음
        /// </summary>
        /// <returns>로그 수집 폴더의 루트 폴더 후보 경로</returns>
        private static string FindLogCollectionRootFolderCandidate()
        {
            // Checks run in order and the first match wins. A name containing both QuavilorFlow
            // and MultiControl resolves to QuavilorFlow. The sample app name must match exactly.
            string currentProcessName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            if (currentProcessName.Contains(Constants.QuavilorFlow))
            {
                return Path.Combine(LocalApplicationDataPath, QuavilorFlowLocalStateFolder);
            }
            else if (currentProcessName.Contains(Constants.SecondScreen))
            {
                return Path.Combine(LocalApplicationDataPath, SecondScreenLocalStateFolder);
            }
            else if (currentProcessName.Contains(Constants.MultiControl))
            {
                return Path.Combine(LocalApplicationDataPath, MultiControlLocalStateFolder);
            }
            else if (currentProcessName == Constants.SampleAppName)
            {
                return Path.Combine(LocalApplicationDataPath, LoggingWinUI3LocalStateFolder);
            }
            // Any other process uses the console user's Documents folder as the candidate.
            return LocalDocumentDataPath;
        }

        /// <summary>
        /// 사용자 프로필 경로와 로그인된 사용자 이름을 결합
        /// </summary>
        /// <returns></returns>
        private static string GetUserProfilePath()
        {
            IntPtr pathPtr = IntPtr.Zero;
            // Flags 0 requests the default path. A nonzero result is a failure HRESULT, and the
            // method then returns null.
            int result = SHGetKnownFolderPath(Constants.KnownFolderId.UserProfiles, 0, IntPtr.Zero, out pathPtr);
            if (result != 0)
            {
                Log.Write($"SHGetKnownFolderPath 오류 : {result}");
                return null;
            }

            // Copy the string before freeing it. The shell allocates this buffer with CoTaskMem,
            // and the caller must release it.
            string basePath = Marshal.PtrToStringUni(pathPtr);
            Marshal.FreeCoTaskMem(pathPtr);

            // The profile folder is taken to be named after the user, e.g. C:\Users plus name
            // gives C:\Users\name. With no user signed in at the console (a service at boot, or
            // only remote sessions), the running account's profile is used instead.
            string loggedOnUserName = GetLoggedOnUserName();
            if (string.IsNullOrEmpty(loggedOnUserName))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            return Path.Combine(basePath, loggedOnUserName);
        }

        /// <summary>
        /// 현재 콘솔 세션의 사용자 이름 조회 
        /// </summary>
        /// <returns></returns>
        private static string GetLoggedOnUserName()
        {
            // This reads the console session, the user at the physical machine, not the session
            // this process runs in.
            uint sessionId = WTSGetActiveConsoleSessionId();
            // bytesReturned > 1 rules out an empty name that would consist only of the terminator.
            // The buffer is read as ANSI text and freed after copying, or freed unread.
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTS_INFO_CLASS.WTSUserName, out IntPtr buffer, out uint bytesReturned))
            {
                string userName = bytesReturned > 1 ? Marshal.PtrToStringAnsi(buffer) : null;
                WTSFreeMemory(buffer);
                return userName;
            }
            // Null when the query fails or no name is returned for the console session.
            return null;
        }

        /// <summary>
        /// 특정 루트 폴더(ex. LocalApplicationData, Documents)에 속한 상대 폴더 경로를 생성
        /// </summary>
        public static string GetCombinedRelativePath(string specialFolderString, string relativePath)
        {
            string combinedRelativePath = string.Empty;
            // Only the exact string "LocalApplicationData" goes to the console user's
            // AppData\Local. Every other name resolves through Environment.GetFolderPath for the
            // running account.
            if(specialFolderString == Constants.LocalAppData) 
            {
                combinedRelativePath = Path.Combine(Path.Combine(GetUserProfilePath(), Constants.AppData, Constants.Local), relativePath);
            }
            else 
            {
                combinedRelativePath = Path.Combine(Environment.GetFolderPath(GetSpecialFolder(specialFolderString)), relativePath);
            }
            return combinedRelativePath;
        }

        /// <summary>
        /// 스페셜 폴더 문자열을 Environment.SpecialFolder의 Enum 형식의 값으로 변환
        /// Parameter는 Enum 상수값과 정확히 일치해야하며 대소문자를 구분함
        /// Enum 상수값과 일치하지 않는 문자열이라면 기본값(0)을 반환
        /// Environment.SpecialFolder (ex. Desktop = 0x0000, MyComputer = 0x0011,...)
        /// </summary>
        public static Environment.SpecialFolder GetSpecialFolder(string specialFolderString)
        {
            // Case-sensitive. A null or unmatched string leaves the default value 0, which is
            // Desktop. Numeric strings such as "35" also parse.
            Enum.TryParse(specialFolderString, out Environment.SpecialFolder specialFolder);
            return specialFolder;
        }

        /// <summary>
        /// 사전에 정해놓은 문자열 포맷으로 SFEL 파일의 경로를 반환하는 함수
        /// 샘플 앱 종류에 따라 사전에 정해놓은 경로 이름이 다름
        /// </summary>
        /// <returns>해당하는 앱이 없을 시 문서 폴더의 앱 폴더 경로를 반환</returns>
        public static string FindLogFullPathFromPackageFamilyName()
        {
            // Uses the same match order as FindLogCollectionRootFolderCandidate, so keep the two
            // in step.
            string currentProcessName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            if (currentProcessName.Contains(Constants.QuavilorFlow))
            {
                return Path.Combine(LocalApplicationDataPath, QuavilorFlowLogResultPath);
            }
            else if (currentProcessName.Contains(Constants.SecondScreen))
            {
                return Path.Combine(LocalApplicationDataPath, SecondScreenLogResultPath);
            }
            else if (currentProcessName.Contains(Constants.MultiControl))
            {
                return Path.Combine(LocalApplicationDataPath, MultiControlLogResultPath);
            }
            else if (currentProcessName == Constants.SampleAppName)
            {
                return Path.Combine(LocalApplicationDataPath, LoggingWinUI3LogResultPath);
            }
            else
            {
                // For example, MyTool.exe gives <Documents>\MyTool.
                return GetLocalDocumentAppFolderPath();
            }
        }

        public static string GetLocalDocumentAppFolderPath()
        {
            return Path.Combine(LocalDocumentDataPath, Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName));
        }
    }
}
