using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace LoggingCMD
{
    public class LoggingCMD
    {
        static void Main(string[] args)
        {
            string strFileName = String.Empty;
            string strArguments = String.Empty;
            bool bUseShellExec = false;
            int iargCount = 2; //몇개 파라미터가 필요한가? 
            int iExitCode = 1; // the child's exit code once it has run, else 1

            try
            {
                // Exactly two arguments: the program to run and one argument string passed to it
                // unchanged.
                if (args.Length == iargCount)
                {
                    strFileName = args[0];
                    strArguments = args[1];
                    bUseShellExec = false;                    
                }
                else
                {
                    Console.WriteLine($"{iargCount}개 매개변수 필요." +
                        $"\n" +
                        $"현재 매개변수 갯수: {args.Length}");
                    for (int Idx = 0; Idx < args.Length; Idx++)
                    {
                        Console.WriteLine($"매개변수[{Idx}] : {args[Idx]}");
                    }
                    // Exits with code 1 on a wrong argument count, so callers can tell usage
                    // errors from success by exit code.
                    Environment.Exit(iExitCode);
                    return;
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = strFileName;
                processStartInfo.Arguments = strArguments;
                processStartInfo.UseShellExecute = bUseShellExec;
                processStartInfo.CreateNoWindow = true;

                // Redirection and StandardOutputEncoding need UseShellExecute false; with shell
                // execute, setting them makes Process.Start throw.
                if (processStartInfo.UseShellExecute == false)
                {
                    processStartInfo.RedirectStandardOutput = true;
                    processStartInfo.RedirectStandardError = true;

                    //pktmon의 경우 CP949에서 65001 인코딩으로 출력물 출력
                    //한글을 표시하기 위함.. 
                    if (strFileName.Contains("pktmon"))
                    {
                        // Code page 65001 is UTF-8; only file names containing "pktmon" get it,
                        // all others use the default output encoding.
                        processStartInfo.StandardOutputEncoding = System.Text.Encoding.GetEncoding(65001); //UTF-8 
                    }
                }

                using (Process process = Process.Start(processStartInfo))
                {
                    string processOutput = string.Empty; //표준 출력 
                    string processError = string.Empty; //에러 출력

                    if (!processStartInfo.UseShellExecute)
                    {
                        // Stderr is drained asynchronously while stdout is read synchronously;
                        // reading both streams one after the other could deadlock once the unread
                        // pipe's buffer fills and the child blocks writing.
                        Task<string> errorTask = process.StandardError.ReadToEndAsync();
                        processOutput = process.StandardOutput.ReadToEnd();
                        Console.WriteLine(processOutput);
                        // The error text goes to this program's standard error, so standard
                        // output still carries only the child's standard output.
                        processError = errorTask.Result;
                        Console.Error.Write(processError);
                    }
                     
                    process.WaitForExit(); // 프로세스가 종료될 때까지 대기
                    iExitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("오류 발생: " + ex.Message);
            }

            Environment.Exit(iExitCode);
        }
    }
}
