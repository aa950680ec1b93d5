/*
 * Log categories as single-bit flags; Log_All, 255, combines all eight bits.
 */
namespace LoggingSDK
{
    public enum LoggingSetting
    {
        Log_ETW = 1,
        Log_Window = 2,
        Log_BT = 4,
        Log_Network = 8,
        Log_MCF = 16,
        Log_Account = 32,
        Log_Setting = 64,
        Log_Android = 128,
        Log_All = 255
    }
}
