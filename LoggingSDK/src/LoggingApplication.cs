/*
 * Applications that logging can target, each a distinct power-of-two value.
 */
namespace LoggingSDK
{
    public enum LoggingApplication
    {
        Log_QuavilorFlow = 1,
        Log_SecondScreen = 2,
        Log_MultiContrtol = 4,
        Log_SecondScreen_MultiControl = 8,
        Log_All_App = 16
    }
}
