/*
 * Runs file-system commands and other executables as child processes and logs what they print. The
 * file and folder methods build a command line with QuoteArgument and pass it to Execute. Execute
 * and ExecuteAndGetOutput both go through ExecuteProcess, which gets start info from
 * GetProcessStartInfo and starts the process. It then reads stdout and stderr either in one
 * blocking pass or line by line through event handlers, waits for exit and returns a
 * ProcessResult. Exceptions are caught and logged, so callers learn of failure only from the
 * returned flag or output.
 */
using LoggingSDK.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LoggingSDK.Helpers
{
    internal class CmdHelper
    {
        public static void MakeDir(string folderPath)
        {
            // Runs through Constants.Cmd with /C, so the shell executes this one command and
            // exits; quoting keeps paths with spaces intact.
            Execute(Constants.Cmd, "/C mkdir " + QuoteArgument(folderPath));
        }

        public static void XcopyFolder(string sourceFolder, string destinationFolder)
        {
            // /E copies every subfolder including empty ones, /I treats a destination that does
            // not exist as a folder, and /Y overwrites without prompting.
            Execute(Constants.Cmd, $"/C xcopy {QuoteArgument(sourceFolder)} {QuoteArgument(destinationFolder)} /E /I /Y");
        }

        public static void XcopyFiles(string sourceFolder, string destinationFolder)
        {
            // Appending \*.* and leaving out /E copies only the files directly inside the source:
            // C:\a\*.* copies C:\a\x.txt but not C:\a\sub\y.txt.
            Execute(Constants.Cmd, $"/C xcopy {QuoteArgument(sourceFolder + "\\*.*")} {QuoteArgument(destinationFolder)} /Y");
        }
        public static void CopyFile(string sourceFolder, string destinationFolder)
        {
            Execute(Constants.Cmd, $"/C copy {QuoteArgument(sourceFolder)} {QuoteArgument(destinationFolder)} /Y");
        }

        public static void DeleteFolder(string folderPath)
        {
            // /s removes the folder with all its contents and /q skips the confirmation prompt.
            Execute(Constants.Cmd, "/C rd /s /q " + QuoteArgument(folderPath));
        }

        public static void DeleteFile(string filePath)
        {
            // /f also deletes read-only files and /q skips the confirmation prompt.
            Execute(Constants.Cmd, "/C del /f /q " + QuoteArgument(filePath));
        }

        public static void SaveFile(string destinationPath, byte[] binary)
        {
            // Writes the bytes to a fresh temporary file, has the shell copy it over the
            // destination, then deletes the temporary file; errors are only logged, so the caller
            // cannot tell whether the destination was written.
            try
            {
                // GetTempFileName creates an empty, uniquely named file; if it fails, the generic
                // catch below logs the error.
                string tempFilePath = Path.GetTempFileName();

                FileHelper.SaveFile(tempFilePath, binary);

                // /B copies the file as raw binary, so the bytes arrive unchanged; /Y overwrites
                // an existing destination.
                Execute(Constants.Cmd, "/C copy /B " + QuoteArgument(tempFilePath) + " " + QuoteArgument(destinationPath) + " /Y");

                if (File.Exists(tempFilePath))
                {
                    CmdHelper.DeleteFile(tempFilePath);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Write("파일 시스템 접근 권한이 거부되었습니다.");
            }
            catch (Exception e)
            {
                Log.Write("Byte 파일 복사 오류 : " + e.Message);
            }
        }

        /// <summary>
        /// Returns true once the process has started and exited; its exit code is not consulted, so
        /// a command that reports an error still yields true.
        /// </summary>
        public static bool Execute(string filePath, string arguments, bool useShellExecute = false)
        {
            var result = ExecuteProcess(filePath, arguments, useShellExecute);
            return result.IsSuccess;
        }

        public static string ExecuteAndGetOutput(string filePath, string arguments, bool outputAsync = false)
        {
            // Passing writeOutputDataLog false turns off per-line logging in async mode;
            // synchronous mode still logs the whole output block through
            // LogStandardOutputAndError.
            var result = ExecuteProcess(filePath, arguments, useShellExecute: false, outputAsync: outputAsync, writeOutputDataLog: false);

            return result.Output;
        }

        private static ProcessResult ExecuteProcess(string filePath, string arguments, bool useShellExecute, bool outputAsync = false, bool writeOutputDataLog = true)
        {
            var result = new ProcessResult();
            // cmdName labels every log line: C:\Tools\etl2pcapng.exe gives etl2pcapng and netsh
            // gives netsh.
            var cmdName = Path.GetFileNameWithoutExtension(filePath);
            Log.Write("filePath : " + Log.MaskUserNameFromPath(filePath) + ", Arguments : " + arguments);

            // The outer try covers building the start info, and the inner one covers starting,
            // reading and waiting; a failure in either leaves IsSuccess false.
            try
            {
                var startInfo = GetProcessStartInfo(filePath, arguments, useShellExecute);

                try
                {
                    using var process = Process.Start(startInfo);

                    // With shell execute the streams are not redirected, so nothing is read and
                    // Output is left unset.
                    if (startInfo.UseShellExecute == false)
                    {
                        // These handlers only fire once BeginOutputReadLine and BeginErrorReadLine
                        // are called, which happens only in async mode, where each line is added to
                        // Output; the end of the stream (null data) adds nothing.
                        process.OutputDataReceived += (sender, args) =>
                        {
                            if (args.Data != null)
                            {
                                // Each line is appended after a newline and the whole text is
                                // trimmed, so the first line has no leading break: lines a then b
                                // give a, then a, newline, b.
                                result.Output = (result.Output + Environment.NewLine + OnOutputDataReceived(cmdName, args, writeOutputDataLog)).Trim();
                            }
                        };
                        process.ErrorDataReceived += (sender, args) => OnErrorDataReceived(cmdName, args);

                        if (outputAsync == false)
                        {
                            // Synchronous mode reads stderr in the background while it reads
                            // stdout, so a process that fills the stderr pipe first does not stall.
                            result.Output = LogStandardOutputAndError(process, cmdName, arguments);
                        }
                        else
                        {
                            LogStandardOutputAndErrorAsync(process, cmdName, arguments);
                        }
                    }

                    // In async mode this parameterless wait also waits for the redirected streams
                    // to reach their end, so Output is complete when it is returned.
                    process.WaitForExit();
                    result.IsSuccess = true;
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Write($"{cmdName} 오류 - 파일 시스템 접근 권한 거부: {ex.Message}");
                }
                catch (Exception ex)
                {
                    Log.Write($"{cmdName} 오류 발생: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Log.Write($"{cmdName} GetProcessStartInfo 오류 발생: {ex.Message}");
            }

            return result;
        }

        /// <summary>
        /// Elevation through a verb needs shell execute, and stream redirection needs it off, so
        /// the two branches exclude each other.
        /// </summary>
        private static ProcessStartInfo GetProcessStartInfo(string filePath, string arguments, bool useShellExecute)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = filePath,
                Arguments = arguments,
                UseShellExecute = useShellExecute,
                CreateNoWindow = true
            };

            if (startInfo.UseShellExecute)
            {
                startInfo.Verb = Constants.RunAsAdministratorVerb;
                return startInfo;
            }

            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            // Executables whose path contains Constants.PacketMonitor have stdout decoded as
            // UTF-8; all others use the default encoding.
            if (filePath.Contains(Constants.PacketMonitor))
            {
                startInfo.StandardOutputEncoding = Encoding.UTF8;
            }

            return startInfo;
        }

        private static string OnOutputDataReceived(string cmdName, DataReceivedEventArgs args, bool writeLog = true)
        {
            // The caller filters out the end-of-stream null before this runs, so the returned text
            // feeds straight into Output.
            string? output = args.Data?.Trim();

            if (writeLog)
            {
                Log.Write($"{cmdName} 출력 : {output}");
            }

            return output;
        }

        private static void OnErrorDataReceived(string cmdName, DataReceivedEventArgs args)
        {
            string? output = args.Data?.Trim();
            // The end-of-stream event carries null data, which is logged with the empty
            // placeholder, so every async run logs at least one error line.
            Log.Write($"{cmdName} 오류 출력 : {(string.IsNullOrEmpty(output) ? "없음" : output)}");
        }

        private static string LogStandardOutputAndError(Process process, string cmdName, string arguments)
        {
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd().Trim();

            Log.Write(cmdName + " 명령 : " + arguments);
            Log.Write("===========================================================================");
            Log.Write(string.IsNullOrEmpty(output) ? "없음" : output);
            Log.Write("===========================================================================");
            // Result blocks until stderr has ended; the stderr text is only logged, never
            // returned.
            var errorOutput = errorTask.Result.Trim();
            Log.Write($"{cmdName} 오류 출력 : {(string.IsNullOrEmpty(errorOutput) ? "없음" : errorOutput)}");
            return output;
        }

        private static void LogStandardOutputAndErrorAsync(Process process, string cmdName, string arguments)
        {
            Log.Write($"{cmdName} 명령 : {arguments}");
            // The handlers are attached in ExecuteProcess before this call, so no early lines are
            // missed; output then arrives on background threads while the caller waits in
            // WaitForExit.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Removes every double quote and wraps the value in quotes, so it cannot end the quoting
        /// early: a"b c becomes "ab c", and null becomes "".
        /// </summary>
        internal static string QuoteArgument(string? value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
    }
}
