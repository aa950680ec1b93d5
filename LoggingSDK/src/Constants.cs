/*
 * Gathers the fixed names, sizes, paths, commands and RSA public key the SDK reads. All are
 * compile-time constants except two values computed when the type is first used. LoggerPath reads
 * the folder-segment and app-name entries to build per-user paths, and the nested KnownFolderId
 * supplies the folder passed to SHGetKnownFolderPath.
 */
using LoggingSDK.Helpers;
using System;
using System.IO;
using static LoggingSDK.Helpers.InteropService;

namespace LoggingSDK
{
    internal class Constants
    {
        /// <summary>
        /// Computed once, when the class is first used, from the host's friendly name without its
        /// extension; e.g. App.exe gives App. It is readonly rather than const because the value
        /// exists only at run time.
        /// </summary>
        internal static readonly string AppDomainSessionName = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) ?? "";

        /// <summary>
        /// Digits only: four-digit year, month and day, an underscore, then 24-hour hour, minute
        /// and second, 15 characters in all.
        /// </summary>
        internal const string DateTimeStringFormat = "yyyyMMdd_HHmmss";

        internal const string SfelLogExtension = ".sfel";
        internal const string EtlLogExtension = ".etl";

        internal const string SharedSessionName = "QuavilorMobileLoggingSession";

        /// 프로세스별 ETW 세션의 버퍼 크기
        internal const int CircularBufferMB = 10;

        /// 공유 ETW 세션의 버퍼 크기
        internal const int SharedCircularBufferMB = 50;

        internal const int TimeDelay = 2000;
        internal const int MaxRetries = 3;

        // 공개 키 (XML 형식)
        internal const string PublicKeyXml =
            "<RSAKeyValue>" +
            "<Modulus>" +
            "xxNTIeEJ2g5uJmOfMNi8pkMfGC+mxZsF8Ypa6Wgeq6hhq6oCxl9b6JpiNT8g6CXYTyL5RuDBaE3XJ64n9lFdmHmPYtIahv7nxMQJ5iLfwNznWalI+uOm8cU194sNip0f+aEzp6Hn8+ubsl1c8oUPvv+wOxzSFvEY" +
            "69D/+g9zVR0=" +
            "</Modulus>" +
            "<Exponent>" +
            "AQAB" +
            "</Exponent>" +
            "</RSAKeyValue>";

        #region Path & Log Extension

            /// <summary>
            /// LoggerPath.GetCombinedRelativePath compares a SpecialFolder string to this value. On
            /// a match it builds the path under the console user's AppData\Local instead of parsing
            /// the string as an Environment.SpecialFolder name.
            /// </summary>
            internal const string LocalAppData = "LocalApplicationData";
            internal const string AppData = "AppData";
            internal const string Local = "Local";
            internal const string Documents = "Documents";
            /// <summary>
            /// LoggerPath.Initialize appends an underscore and this value to the process name under
            /// Documents; e.g. process App gives Documents\App_LoggingTool.
            /// </summary>
            internal const string LoggingTool = "LoggingTool";
            internal const string WindowsEventFolderName = "WindowsEvent";
            /// <summary>
            /// Starts with a backslash, so as the second argument to Path.Combine it counts as
            /// rooted and the first part is dropped; it has to be joined by concatenation.
            /// </summary>
            internal const string WindowsEventLogsFolderPath = "\\winevt\\Logs";
            internal const string ZipExtension = ".zip";

        #endregion [Path & Log Extension]

        #region Windows Event Log Query

            internal const string SystemEventLogChannelPath = "System";
            internal const string ApplicationEventLogChannelPath = "Application";
            internal const string WLANAutoConfigEventLogChannelPath = "Microsoft-Windows-WLAN-AutoConfig/Operational";

            internal const string SystemEventLogTargetFileName = "System.evtx";
            internal const string ApplicationEventLogTargetFileName = "Application.evtx";
            internal const string WLANAutoConfigEventLogTargetFileName = "WLAN_AutoConfig.evtx";

            internal const string AllQuery = "*";

            internal const int EvtExportLogFlags_ChannelPath = 0x1;

        #endregion [Windows Event Log Query]

        #region Sample App Name
            /// <summary>
            /// LoggerPath matches the first three as substrings of the process name, and
            /// SampleAppName only as the whole name.
            /// </summary>
            internal const string QuavilorFlow = "QuavilorFlow";
            internal const string SecondScreen = "SecondScreen";
            internal const string MultiControl = "MultiControl";
            internal const string SampleAppName = "LoggingWinUI3App";
        #endregion
        #region PacketMonitor
        internal const string Cmd = "cmd.exe";
        internal const string RunAsAdministratorVerb = "runas";
        internal const string PacketMonitor = "pktmon";
        #endregion
        #region TraceEvent
        internal const string GUID = "GUID";
        #endregion
        #region LogAdmin

        internal const string LogManFileName = "logman";
        internal const string LogManQueryAllArgument = "query -ets";

        #endregion
        internal static class KnownFolderId
        {
            internal static readonly Guid UserProfiles = new Guid("0762D272-C50A-4BB0-A382-697DCD729B80");
        }
    }
}
