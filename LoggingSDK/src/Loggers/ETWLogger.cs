/*
 * Starts an Event Tracing for Windows session that keeps events in memory buffers, enables
 * providers on it by name, and later flushes it, all through native ETW calls from InteropService.
 * WriteRealTimeEventLog runs StartTraceLog on a thread-pool thread. StartTraceLog starts the
 * session, then EnableChannels enables each provider using the GUID that Preset.PredefinedGuids
 * holds for its name. LogStarted is raised afterwards whether or not this worked. GetLog later
 * flushes the session named by SessionName through ControlTrace, passing OutputFilePath as the
 * file name, so the caller must set both public fields before calling it.
 */
using LoggingSDK.Diagnostics;

namespace LoggingSDK.Loggers
{
    using static LoggingSDK.Helpers.InteropService;

    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Runtime.Versioning;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using static System.Runtime.InteropServices.Marshal;

    internal class ETWLogger:IDisposable
    {
        private const string WINDOWS_TRACE_EVENT_CHECKER = "Event";
        private const string WINDOWS_TRACE_EVENT_ATTRIBUTE_PROVIDER_NAME = "ProviderName";

        private const string WINDOWS_TRACE_EVENT_PROVIDER_QUAVILOR_SYSTEM_AGENT_CHANNEL = "QuavilorSystemAgent_Channel";
        private const string WINDOWS_TRACE_EVENT_PROVIDER_QUAVILOR_SYSTEM_SERVICE_CHANNEL = "QuavilorSystemService_Channel";

        private const string WINDOWS_LOG_PREFIX_OTHERS = "Others";

        private const string WINDOWS_LOG_TIMESTAMP_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        private const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
        private const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
        private const uint EVENT_TRACE_BUFFERING_MODE = 0x00000400;
        private const uint EVENT_TRACE_CONTROL_FLUSH = 3;
        /// <summary>
        /// Used together with DEFAULT_CHUNKED_LOG_MB to size each ETW buffer from the requested
        /// circular size in StartTraceLog.
        /// </summary>
        private const double ATTEMPTED_BUFFER_COUNT = 41;
        private const uint DEFAULT_CHUNKED_LOG_MB = 64;
        private const uint DEFAULT_MAXIMUM_BUFFERS = 10;
        private const uint DEFAULT_FLUSH_TIMER = 0;

        private string logPrefix = string.Empty;
        private string logMessage = string.Empty;

        public string ChannelName { get; protected set; } = string.Empty;
        public string OutputFilePath;
        public string SessionName;

        private List<LogChannelItem> channels;
        private List<Guid> channelGuidList = new List<Guid>();

        public event EventHandler<string> LogStarted;

        public string isStartedName = string.Empty;

        ~ETWLogger()
        {
            Log.Write(@"~ETWLogger()");
        }

        public void Dispose()
        {
        }
        public void GetLog()
        {
            CreateLogFile(SessionName, OutputFilePath);
        }

        public async Task WriteRealTimeEventLog(string sessionName, string fileName, List<LogChannelItem> channels, int circularBufferMB)
        {
            try
            {
                Log.Write("(+)");
                // The inner catch lets CallLogStarted run even when StartTraceLog throws.
                // StartTraceLog's bool result is ignored, so LogStarted is raised whether or not
                // the session started.
                await Task.Run(() =>
                {
                    try
                    {
                        StartTraceLog(sessionName, fileName, channels, circularBufferMB);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(@"TraceEventSession() 오류 : " + ex.Message);
                    }

                    CallLogStarted();
                });
            }
            catch (Exception ex)
            {
                Log.Write($"오류 발생 WriteRealTimeEventLog Error : {ex.Message}");
            }
        }

        public void CallLogStarted()
        {
            LogStarted?.Invoke(this, isStartedName);
        }

        private bool CreateLogFile(string sessionName, string filePath)
        {
            bool flag = false;
            var pProperties = IntPtr.Zero;

            try
            {
                var temp = new char[MAX_PATH];
                // The unmanaged block holds the properties struct first, then strSize bytes for
                // the session name at two bytes per UTF-16 char, then MAX_PATH chars for the file
                // name. For the session "Abc", strSize is 6 and the file name starts at structSize
                // + 6.
                var strSize = 2 * sessionName.Length;
                var fileNameSize = 2 * temp.Length;

                var structSize = SizeOf(typeof(EVENT_TRACE_PROPERTIES));
                var sz = strSize + fileNameSize + structSize;
                var properties = new EVENT_TRACE_PROPERTIES();
                properties.Wnode.BufferSize = (uint)sz;
                properties.Wnode.Flags = WNODE_FLAG_TRACED_GUID;
                properties.LogFileMode = EVENT_TRACE_REAL_TIME_MODE;
                properties.LoggerNameOffset = (uint)structSize;
                properties.LogFileNameOffset = (uint)(structSize + strSize);

                pProperties = AllocHGlobal(sz);
                StructureToPtr(properties, pProperties, true);
                
                // temp is zero-filled, so a shorter path stays null-terminated. A path longer than
                // MAX_PATH makes CopyTo throw, and the catch logs it and returns false.
                filePath.CopyTo(0, temp, 0, filePath.Length);
                
                // Marshal.Copy writes two bytes per char, so it fills the whole 2 * MAX_PATH byte
                // file-name area.
                Copy(temp, 0, IntPtr.Add(pProperties, (int)properties.LogFileNameOffset), temp.Length);
                
                // A session handle of 0 makes ControlTrace find the session by name. The flush
                // code writes out the session's buffers.
                var result = ControlTrace(0, sessionName, pProperties, EVENT_TRACE_CONTROL_FLUSH);
                LogTraceResult((uint)result);
                
                // MORE_DATA also counts as success, in line with the message LogTraceResult logs
                // for it.
                if (IsLogFileCreated(result))
                {
                    flag = true;
                }
            }
            catch (Exception e)
            {
                Log.Write(e.Message);
                Log.Write(e.StackTrace);
            }
            finally
            {
                if (pProperties != IntPtr.Zero)
                {
                    // Also freed when an exception is thrown after allocation.
                    FreeHGlobal(pProperties);
                }
            }

            return flag;
        }

        /// <summary>
        /// 에러코드 확인 후 로그파일 제어
        /// </summary>
        /// <param name="result">result값 = ControlTrace에서 반환된 값</param>
        private static bool IsLogFileCreated(int result)
        {
            return result == (int)ERROR_CODE.NONE || result == (int)ERROR_CODE.MORE_DATA;
        }

        private bool StartTraceLog(string sessionName, string filePath, List<LogChannelItem> channels,int circularBufferMB)
        {
            char[] temp = new char[MAX_PATH];
            // Same layout as in CreateLogFile: the struct, then the session name, then room for
            // MAX_PATH file-name chars.
            int loggerNameSize = 2 * sessionName.Length;
            int filenameSize = 2 * temp.Length;

            int structSize = SizeOf(typeof(EVENT_TRACE_PROPERTIES));
            int sz = loggerNameSize + filenameSize + structSize;

            EVENT_TRACE_PROPERTIES properties = new EVENT_TRACE_PROPERTIES();
            properties.Wnode = new WNODE_HEADER();
            properties.Wnode.BufferSize = (uint)sz;
            properties.Wnode.Flags = WNODE_FLAG_TRACED_GUID;
            properties.Wnode.Guid = Guid.Empty;
            properties.Wnode.ClientContext = 1; // QPC clock resolution
            // For circularBufferMB = 100: 1024 * 100 / 41 / 64 is about 39.02, which rounds up to
            // 40, so BufferSize = 64 * 40 = 2560 KB. Rounding up keeps 41 * BufferSize at or above
            // the requested size, here 104960 KB against 102400 KB.
            uint bufferSize = (uint)Math.Ceiling(1024.0 * circularBufferMB / ATTEMPTED_BUFFER_COUNT / DEFAULT_CHUNKED_LOG_MB);
            properties.BufferSize = DEFAULT_CHUNKED_LOG_MB * bufferSize;
            properties.MinimumBuffers = 2;
            properties.MaximumBuffers = DEFAULT_MAXIMUM_BUFFERS;
            // MaximumFileSize is in megabytes and is set to the full circular size.
            properties.MaximumFileSize = (uint)circularBufferMB;
            // Buffering mode keeps events in memory buffers without writing a log file while the
            // session runs.
            properties.LogFileMode = EVENT_TRACE_BUFFERING_MODE;
            properties.FlushTimer = DEFAULT_FLUSH_TIMER;
            properties.EnableFlags = 0;
            // StartTrace copies the session name right after the struct, into the buffer of sz
            // bytes that BufferSize claims.
            properties.LoggerNameOffset = (uint)structSize;
            this.channels = channels;
            IntPtr pProperties = AllocHGlobal(sz);
            StructureToPtr(properties, pProperties, false);
            // EnableChannels uses sessionHandle afterwards. The unmanaged properties block is
            // freed as soon as StartTrace returns.
            uint result = (uint)StartTrace(out var sessionHandle, sessionName, pProperties);
            FreeHGlobal(pProperties);

            LogTraceResult(result);
            // Any code other than success, including ALREADY_EXISTS from a same-named session that
            // is still running, returns false before any provider is enabled.
            if (result != (uint)ERROR_CODE.NONE)
            {
                return false;
            }
            Log.Write("Trace session started successfully.");

            return EnableChannels(channels, sessionHandle);
        }

        private void LogTraceResult(uint result)
        {
            // Success logs nothing. Known error codes get a named message, and any other code is
            // logged as its number.
            if (result == (uint)ERROR_CODE.NONE)
            {
            }
            else if (result == (uint)ERROR_CODE.ACCESS_DENIED)
            {
                Log.Write($"Trace Error : ACCESS DENIED");
            }
            else if (result == (uint)ERROR_CODE.ALREADY_EXISTS)
            {
                Log.Write($"Trace Error : Same session already exists");
            }
            else if (result == (uint)ERROR_CODE.MORE_DATA)
            {
                Log.Write($"Trace Error : MORE DATA(but if called ControlTrace, collecting logs will be succeed.");
            }
            else
            {
                string errorMessage = $"Trace result : {result}";
                Log.Write(errorMessage);
            }
        }

        private bool EnableChannels(List<LogChannelItem> channels, ulong sessionHandle)
        {
            this.channels = channels;
            foreach (LogChannelItem channel in channels)
            {
                const uint TRACE_LEVEL_VERBOSE = 5;
                // A name missing from Preset.PredefinedGuids gives Guid.Empty, which is still
                // passed to EnableTrace.
                Guid providerGuid = GetEventSourceGuid(channel.Name);

                const uint EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
                // The GUID is recorded before the enable call, so the list also holds a provider
                // whose enabling failed.
                channelGuidList.Add(providerGuid);
                
                var status = EnableTrace(EVENT_CONTROL_CODE_ENABLE_PROVIDER, 0, 
                                  TRACE_LEVEL_VERBOSE, ref providerGuid, sessionHandle);
                
                // Stops at the first failure. Providers enabled before it stay enabled on the
                // session, and later ones are never tried.
                if (status != (uint)ERROR_CODE.NONE)
                {
                    Log.Write($@"Failed to enable provider. Status: {status}");
                    return false;
                }
            }
            return true;
        }

        private Guid GetEventSourceGuid(string name)
        {
            // Names are looked up exactly as stored in PredefinedGuids. There is no fallback apart
            // from Guid.Empty.
            if (Preset.PredefinedGuids.TryGetValue(name, out var guid))
            {
                return guid;
            }

            return Guid.Empty;
        }
    }
}
