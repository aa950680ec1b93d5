/*
 * Runs the LoggingCMD.exe that sits beside the test assembly as a child process and checks what it
 * writes to standard output and the exit code it returns, once with a valid argument list and once
 * with the wrong number of arguments.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LoggingSDK.Tests
{
    public class LoggingCMDTests
    {
        private static string RunLoggingCMD(string arguments, int exitCode = 0)
        {
            // The executable is looked up in the folder of the test assembly itself, so it must be
            // copied to the build output next to it.
            var startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(LoggingCMDTests).Assembly.Location), "LoggingCMD.exe"), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };

            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to its end before WaitForExit, so a child that fills the
                // pipe buffer cannot block while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(exitCode, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void RunsTheProgramWithOneArgumentStringAndPrintsItsOutput()
        {
            // Only standard output is redirected, so the text the child sends to standard error
            // with >&2 goes to the test process's stream and must not appear in the captured
            // output.
            string output = RunLoggingCMD("/bin/sh \"-c 'echo from child; echo hidden >&2'\"");

            Assert.Contains("from child", output);
            Assert.DoesNotContain("hidden", output);
        }

        [Fact]
        public void WithAnotherArgumentCountPrintsHowManyItNeedsAndEachArgument()
        {
            // Three arguments instead of the expected count must make the program exit with 1 and
            // print the required count, the current count 3, and each argument by index.
            string output = RunLoggingCMD("one two three", 1);

            Assert.Contains("2개 매개변수 필요.", output);
            Assert.Contains("현재 매개변수 갯수: 3", output);
            Assert.Contains("매개변수[2] : three", output);
            Assert.DoesNotContain("오류 발생", output);
        }
    }
}
