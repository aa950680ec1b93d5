using System;
using System.Diagnostics.Tracing;

namespace LoggingSDK.Diagnostics
{
    /// <summary>
    /// Writes each SDK log line as an event of an EventSource named after the channel, so the
    /// source's GUID is the channel's GUID in Preset.PredefinedGuids.
    /// </summary>
    internal class EventLogger
    {
        private EventSource eventSource;

        public void Start(String channelName)
        {
            eventSource = new EventSource(channelName);
        }

        public void Write(String log)
        {
            eventSource?.Write("Log", new { Message = log });
        }

        public void Stop()
        {
            eventSource?.Dispose();
            eventSource = null;
        }
    }
}
