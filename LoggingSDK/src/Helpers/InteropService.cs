/*
 * Declares the Windows structures and native functions the SDK calls for ETW sessions, error
 * codes, WOW64 file redirection, the console session's user, known folders and event log export.
 * Only signatures are here. Callers own the unmanaged buffers and must free what the APIs
 * allocate.
 */
using System;
using System.Runtime.InteropServices;

namespace LoggingSDK.Helpers
{
    /// <summary>
    /// Windows API declarations used by the SDK. EntryPoint names the exported function with its
    /// A/W suffix, so no runtime has to add it.
    /// </summary>
    internal static class InteropService
    {
        internal const int MAX_PATH = 260;

        internal enum ERROR_CODE : uint
        {
            NONE = 0,
            ACCESS_DENIED = 5,
            MORE_DATA = 234,
            ALREADY_EXISTS = 183,
        }

        internal enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct WNODE_HEADER
        {
            /// <summary>
            /// Sequential layout matches the native WNODE_HEADER: 4+4+8+8+16+4+4 = 48 bytes, with
            /// no padding because each field already sits on its alignment.
            /// </summary>
            public uint BufferSize;
            public uint ProviderId;
            public ulong HistoricalContext;
            public long TimeStamp;
            public Guid Guid;
            public uint ClientContext;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct EVENT_TRACE_PROPERTIES
        {
            public WNODE_HEADER Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            /// <summary>
            /// Pointer-sized, so the struct is 48 + 14×4 + 8 + 8 = 120 bytes in a 64-bit process
            /// and 48 + 56 + 4 + 8 = 116 in a 32-bit one.
            /// </summary>
            public IntPtr LoggerThreadId;
            /// <summary>
            /// StartTrace expects the session and log file names after this struct in one buffer,
            /// at these offsets, with Wnode.BufferSize covering the whole buffer.
            /// </summary>
            public uint LogFileNameOffset;
            public uint LoggerNameOffset;
        }

        #region advapi32
        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode)]
        internal static extern int StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        internal static extern int ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll", EntryPoint = "EnableTrace")]
        internal static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, ref Guid controlGuid, ulong sessionHandle);
        #endregion

        #region kernel32
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        internal static extern uint GetLastError();

        [DllImport("kernel32.dll", EntryPoint = "Wow64DisableWow64FsRedirection")]
        internal static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", EntryPoint = "Wow64RevertWow64FsRedirection")]
        internal static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        internal static extern uint WTSGetActiveConsoleSessionId();
        #endregion

        #region wtsapi32
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationA", CharSet = CharSet.Ansi)]
        internal static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
        internal static extern void WTSFreeMemory(IntPtr memory);
        #endregion

        #region shell32
        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        internal static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);
        #endregion

        #region wevtapi
        [DllImport("wevtapi.dll", EntryPoint = "EvtExportLog", CharSet = CharSet.Unicode)]
        internal static extern bool EvtExportLog(IntPtr session, string path, string query, string targetFilePath, int flags);
        #endregion
    }
}
