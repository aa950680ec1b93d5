/*
 * Opens an Explorer window on a folder with one file selected. It turns both paths into shell item
 * identifiers (PIDLs) with SHParseDisplayName and passes them to SHOpenFolderAndSelectItems. The
 * folder PIDL is required, while a file that cannot be parsed just leaves nothing selected. Both
 * PIDLs are freed after the call, and the outcome is logged and returned as a bool.
 */
using LoggingSDK.Diagnostics;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LoggingSDK.Helpers
{
    internal class ExplorerHelper
    {
        const int ERROR_SUCCESS = 0;

        // P/Invoke: SHOpenFolderAndSelectItems
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern int SHOpenFolderAndSelectItems(nint pidlFolder, uint cidl, [In, MarshalAs(UnmanagedType.LPArray)] nint[] apidl, uint dwFlags);

        // P/Invoke: SHParseDisplayName
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, nint bindingContext, out nint pidl, uint sfgaoIn, out uint psfgaoOut);

        public static bool Show(string filePath)
        {
            // Splits a full path, for example C:\Logs\a.etl into C:\Logs and a.etl.
            return Show(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
        }

        public static bool Show(string folderPath, string file)
        {
            nint pidlFolder = GetPidl(folderPath);
            if (pidlFolder == IntPtr.Zero)
            {
                Log.Write("isSuccess : false, Error - Failed convert folder path: " + Log.MaskUserNameFromPath(folderPath));
                return false;
            }

            bool isSuccess = true;
            nint pidlFile = GetPidl(Path.Combine(folderPath, file));
            // An empty array with a count of zero opens the folder without selecting anything.
            nint[] apidl = pidlFile == IntPtr.Zero ? Array.Empty<nint>() : [pidlFile];

            int hr = SHOpenFolderAndSelectItems(pidlFolder, (uint)apidl.Length, apidl, 0);

            // Any nonzero HRESULT counts as failure, but the PIDLs are still freed below.
            if (hr != ERROR_SUCCESS)
            {
                Log.Write("Error - Failed SHOpenFolderAndSelectItems: " + hr.ToString());
                isSuccess = false;
            }

            // 메모리 해제
            Marshal.FreeCoTaskMem(pidlFolder);
            if (pidlFile != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pidlFile);
            }

            Log.Write($"isSuccess : {isSuccess}");
            return isSuccess;
        }

        private static nint GetPidl(string path)
        {
            try
            {
                // Because this declaration returns void, a failing HRESULT raises no exception;
                // the catch only sees failures of the call itself, such as the DLL or entry point
                // not loading.
                SHParseDisplayName(path, IntPtr.Zero, out nint pidl, 0, out uint attributes);
                return pidl;
            }
            catch (Exception e)
            {
                Log.Write("Error - Failed to convert to PIDL (" + path + "): " + e.Message);
                return IntPtr.Zero;
            }
        }
    }
}
