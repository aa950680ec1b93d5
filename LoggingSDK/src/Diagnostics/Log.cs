/*
 * Static logging helper that prefixes each message with the tag, the caller's file name, method
 * and line, and writes it under one shared lock to an EventLogger and to LogUpdated subscribers.
 * Start records the channel and tag and creates the logger once. Stop clears them and releases the
 * logger. WriteMessage creates the logger on demand while a channel name is set. Exceptions in
 * every entry point except the masking helpers are swallowed.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace LoggingSDK.Diagnostics
{
    internal class Log
    {
        /// <summary>
        /// Replaces the whole user-name segment in MaskUserNameFromPath.
        /// </summary>
        private const String AllMaskingString = "****";

        public static event EventHandler<String> LogUpdated;

        /// <summary>
        /// Main Tag
        /// </summary>
        public static string Tag { get; private set; } = "Local";
        public static string ChannelName { get; private set; }

        /// <summary>
        /// Serializes logger creation and teardown, channel and tag changes, and every write.
        /// </summary>
        private static object logLock = new object();
        private static EventLogger logger = null;

        /// <summary>
        /// Initialize Tag and start the logger
        /// </summary>
        /// <param name="channelName"></param>
        /// <param name="tag"></param>
        public static void Start(String channelName, String tag)
        {
            try
            {
                lock (logLock)
                {
                    ChannelName = channelName;
                    Tag = tag;

                    // A repeated Start only updates ChannelName and Tag; the running logger stays
                    // on its first channel.
                    if (logger == null)
                    {
                        // Create Logger
                        logger = new EventLogger();
                        logger.Start(channelName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static void Stop()
        {
            try
            {
                lock (logLock)
                {
                    if (logger != null)
                    {
                        // With ChannelName empty, WriteMessage will not recreate a logger after
                        // Stop.
                        ChannelName = String.Empty;
                        Tag = String.Empty;

                        logger.Stop();
                        logger = null;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Write Log
        /// </summary>
        /// <param name="log">Log</param>
        public static void Write(String log,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                String fileName = Path.GetFileNameWithoutExtension(filePath);
                log = String.Format("[{0}] [{1}] [{2}] ({3}) ", Tag, fileName, methodName, line) + log;

                WriteMessage(log);
            }
            catch (Exception)
            {
            }
        }

        public static void WriteBytes(byte[] bytes, int startIndex, int length,
            [CallerMemberName] string methodName = "",
            [CallerFilePath] string filePath = "",
            [CallerLineNumber] int line = 0)
        {
            try
            {
                String log = String.Empty;

                // Clamps length to the bytes left. Example: 10 bytes, startIndex 8, length 5 gives
                // length 2, so only indexes 8 and 9 are written.
                int remaining = bytes.Length - startIndex;

                if (remaining < length)
                {
                    length = remaining;
                }

                for (int i = startIndex; i < startIndex + length; i++)
                {
                    // Each byte becomes two uppercase hex digits and a space. Example: {0x0A,
                    // 0xFF} gives "0A FF ".
                    log = log + bytes[i].ToString("X2") + " ";
                }

                // Forwards the caller details so the prefix names the caller of WriteBytes rather
                // than WriteBytes itself.
                Write(log, methodName, filePath, line);
            }
            catch (Exception)
            {
            }
        }

        private static void WriteMessage(string log)
        {
            lock (logLock)
            {
                try
                {
                    // Creates the logger on demand when a channel is known but no logger exists.
                    if (logger == null && !String.IsNullOrEmpty(ChannelName))
                    {
                        // Create Logger
                        logger = new EventLogger();
                        logger.Start(ChannelName);
                    }

                    if (logger != null)
                    {
                        logger.Write(log);
                    }

                    // Raised with a null sender whether or not a logger exists.
                    LogUpdated?.Invoke(null, log);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Mask the first two of every four letters of the string as '*'
        /// To prevent user name in the string from appearing in the error log
        /// </summary>
        /// <param name="log">string to mask</param>
        public static string MaskString(string log)
        {
            StringBuilder sb = new StringBuilder(log);

            // Stopping at Length - 1 keeps i + 1 in range. Example: "abcdefg" becomes "**cd**g",
            // and a single character is left unchanged.
            for (int i = 0; i < sb.Length - 1; i = i + 4)
            {
                sb[i] = '*';
                sb[i + 1] = '*';
            }

            return sb.ToString();
        }

        /// <summary>
        /// Mask user name in the path, which appears in the error log
        /// </summary>
        /// <param name="filePath">path which most contain user name</param>
        /// <returns>masked path</returns>
        public static string MaskUserNameFromPath(string filePath)
        {
            // Case-insensitive match on drive letter, "\Users\", a name segment with no whitespace
            // or path-illegal characters, then a backslash and the rest. Example:
            // "C:\Users\name\Docs" becomes "C:\Users\****\Docs".
            string pattern = @"(?i)^([A-Za-z]:\\Users\\)([^\s\\/:*?""<>|]+)(\\.*)";

            // Paths that do not match, such as one ending at the name with no trailing backslash,
            // are returned unchanged.
            return Regex.Replace(filePath, pattern, match =>
            {
                // Group 3 equals '\*', if {path + \*} is when only path is accessed 
                if (match.Groups[3].Length <= 0)
                {
                    return filePath;
                }
                else
                {
                    return match.Groups[1].Value + AllMaskingString + match.Groups[3].Value;
                }
            });
        }
    }
}
