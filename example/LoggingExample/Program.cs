/*
 * Starts logging with the flags named on the command line, collects the logs into the folder given
 * first, prints the archive path and stops logging, returning 1 when arguments are missing or no
 * archive path comes back.
 */
using LoggingSDK;
using System;
using System.Threading.Tasks;

namespace LoggingExample
{
    /// <summary>
    /// An app's part: starts logging with the LoggingSetting names given, collects into the given
    /// folder, prints the archive's path and stops.
    /// </summary>
    internal class Program
    {
        static async Task<int> Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: LoggingExample.exe <log folder> [Log_ETW|Log_Window|Log_BT|Log_Network|Log_MCF|Log_Account|Log_Setting|Log_Android ...]");
                return 1;
            }

            // Log_ETW is always on; each later argument is OR'd in, so "out Log_BT Log_MCF" gives
            // Log_ETW|Log_BT|Log_MCF, and an unknown name makes Enum.Parse throw.
            LoggingSetting setting = LoggingSetting.Log_ETW;
            for (int i = 1; i < args.Length; i++)
            {
                setting |= (LoggingSetting)Enum.Parse(typeof(LoggingSetting), args[i]);
            }

            var startOptions = new LoggerStartOptions { Setting = setting };
            await Logger.StartAsync(startOptions);

            // The same start options go to collection as were used to start.
            string archivePath = await Logger.CollectAsync(new LoggerCollectOptions { LogDirectory = args[0], OpenLogFolder = false }, startOptions);
            Console.WriteLine(archivePath);

            await Logger.StopAsync();
            return archivePath == null ? 1 : 0;
        }
    }
}
