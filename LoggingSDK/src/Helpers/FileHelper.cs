/*
 * Wraps the file, folder, identity and process calls the SDK needs so that each failure is caught,
 * logged through Log.Write with the profile name masked by Log.MaskUserNameFromPath, and turned
 * into false or a silent return. Callers learn of a failure only from a false result, and the void
 * methods give no sign at all. CopyFolder and CopyTopFolderFilesOnly share CopyTopFiles, which
 * lets exceptions through, so each caller's own catch decides how much of the copy is abandoned.
 */
using LoggingSDK.Diagnostics;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace LoggingSDK.Helpers
{
    /// <summary>
    /// File and folder operations of the SDK. Errors are logged, never thrown, as in CmdHelper.
    /// </summary>
    internal class FileHelper
    {
        /// <summary>
        /// True when the process runs as an administrator; false makes the tools start elevated.
        /// </summary>
        public static bool IsAdmin
        {
            get
            {
                // WindowsIdentity throws PlatformNotSupportedException off Windows, which lands in
                // the catch and reads as not an administrator.
                try
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                    }
                }
                catch (Exception e)
                {
                    Log.Write("관리자 권한 확인 오류 : " + e.Message);
                    return false;
                }
            }
        }

        public static void SaveFile(string filePath, byte[] binary)
        {
            try
            {
                // Creates or overwrites the file; a null array or a missing folder throws, and
                // that is only logged.
                File.WriteAllBytes(filePath, binary);
            }
            catch (Exception e)
            {
                Log.Write("파일 저장 오류(" + Log.MaskUserNameFromPath(filePath) + ") : " + e.Message);
            }
        }

        public static bool IsFolderExists(string folderPath)
        {
            // Never throws: null, an invalid path or a path that names a file all give false.
            return Directory.Exists(folderPath);
        }

        public static bool CreateFolder(string folderPath)
        {
            try
            {
                // Creates any missing parents too; an existing folder counts as success, while an
                // existing file at the path gives false.
                Directory.CreateDirectory(folderPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("폴더 생성 오류(" + Log.MaskUserNameFromPath(folderPath) + ") : " + e.Message);
                return false;
            }
        }

        public static bool MoveFile(string sourceFilePath, string destinationFilePath)
        {
            try
            {
                // Gives false when the destination already exists; the log names the destination,
                // not the source.
                File.Move(sourceFilePath, destinationFilePath);
                return true;
            }
            catch (Exception e)
            {
                Log.Write("파일 이동 오류(" + Log.MaskUserNameFromPath(destinationFilePath) + ") : " + e.Message);
                return false;
            }
        }

        public static void RemoveFolder(string folderPath)
        {
            try
            {
                if (Directory.Exists(folderPath))
                {
                    // Recursive; a read-only or open file stops the delete part way, and whatever
                    // was already removed stays removed.
                    Directory.Delete(folderPath, true);
                }
            }
            catch (Exception e)
            {
                Log.Write("폴더 삭제 오류(" + Log.MaskUserNameFromPath(folderPath) + ") : " + e.Message);
            }
        }

        public static void RemoveFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Log.Write("파일 삭제 오류(" + Log.MaskUserNameFromPath(filePath) + ") : " + e.Message);
            }
        }

        /// <summary>
        /// True when another process holds the file open; a missing file is not locked.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            try
            {
                // FileShare.None fails on any open handle, including one in this process, and the
                // probe itself holds the file exclusively until it is disposed. Any IOException
                // counts as locked.
                using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (Exception e)
            {
                Log.Write("파일 잠금 확인 오류(" + Log.MaskUserNameFromPath(filePath) + ") : " + e.Message);
                // Other errors, such as UnauthorizedAccessException on a read-only file, report
                // the file as not locked.
                return false;
            }
        }

        public static bool IsValidPath(string path)
        {
            try
            {
                // Relative paths pass, because GetFullPath resolves them against the current
                // directory; whether the path exists is not checked.
                return !string.IsNullOrWhiteSpace(path)
                    && path.IndexOfAny(Path.GetInvalidPathChars()) == -1
                    && !string.IsNullOrEmpty(Path.GetFullPath(path));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the folder's whole tree into the destination, as CmdHelper.XcopyFolder does.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destinationFolder)
        {
            try
            {
                // Files are copied first, then each subfolder recursively under its own name. Each
                // level has its own catch, so a failing subfolder is logged while its siblings are
                // still copied.
                CopyTopFiles(sourceFolder, destinationFolder);
                foreach (string folderPath in Directory.GetDirectories(sourceFolder))
                {
                    CopyFolder(folderPath, Path.Combine(destinationFolder, Path.GetFileName(folderPath)));
                }
            }
            catch (Exception e)
            {
                Log.Write("폴더 복사 오류(" + Log.MaskUserNameFromPath(sourceFolder) + ") : " + e.Message);
            }
        }

        /// <summary>
        /// Copies only the files directly in the folder, as CmdHelper.XcopyFiles does.
        /// </summary>
        public static void CopyTopFolderFilesOnly(string sourceFolder, string destinationFolder)
        {
            try
            {
                // The first file that fails to copy stops the rest of the folder.
                CopyTopFiles(sourceFolder, destinationFolder);
            }
            catch (Exception e)
            {
                Log.Write("파일 복사 오류(" + Log.MaskUserNameFromPath(sourceFolder) + ") : " + e.Message);
            }
        }

        private static void CopyTopFiles(string sourceFolder, string destinationFolder)
        {
            // Created first so File.Copy has a target; existing files are overwritten.
            Directory.CreateDirectory(destinationFolder);
            foreach (string filePath in Directory.GetFiles(sourceFolder))
            {
                File.Copy(filePath, Path.Combine(destinationFolder, Path.GetFileName(filePath)), true);
            }
        }

        /// <summary>
        /// Runs on a timer thread, where a throw would end the process, so errors are only logged.
        /// </summary>
        public static void OpenExplorer(string folderPath)
        {
            try
            {
                // Quoting keeps a path with spaces together as one argument; Dispose releases only
                // the process handle.
                Process.Start("explorer.exe", CmdHelper.QuoteArgument(folderPath))?.Dispose();
            }
            catch (Exception e)
            {
                Log.Write("탐색기 실행 오류(" + Log.MaskUserNameFromPath(folderPath) + ") : " + e.Message);
            }
        }
    }
}
