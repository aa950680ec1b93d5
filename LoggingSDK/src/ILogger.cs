/*
 * Contract for a logger that starts with options, collects into a string result, stops, reports
 * its LogState, checks or ends an ETW session, subscribes SDK logging to a channel and reports a
 * version.
 */
namespace LoggingSDK
{
    using System.Threading.Tasks;

    internal interface ILogger
    {
        Task<bool> StartAsync(LoggerStartOptions options);

        Task<string> CollectAsync(LoggerCollectOptions collectOptions, LoggerStartOptions startOptions);

        Task StopAsync(bool stopETW);

        LogState GetState();

        bool IsETWSessionActive(bool useSharedSession);

        bool TerminateETWSession(bool useSharedSession);

        void SubscribeSDKLog(string channelName);

        void UnsubscribeSDKLog();

        string GetVersion();
    }
}
