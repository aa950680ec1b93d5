/*
 * Logger lifecycle states, from idle to stopping, each a distinct bit.
 */
namespace LoggingSDK
{
    public enum LogState
    {
        LogIdleState = 1,
        LogLoggingPreparationState = 2,
        LogLoggingState = 4,
        LogCollectingState = 8,
        LogStoppingState = 16,
    }
}
