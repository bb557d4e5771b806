using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Diagnostics
{
    /// <summary>
    /// Writes a full memory dump of a process (dbghelp MiniDumpWriteDump, Windows only).
    /// </summary>
    public static class DumpWriter
    {
        private const int MiniDumpWithFullMemory = 0x2;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, Microsoft.Win32.SafeHandles.SafeFileHandle hFile, int dumpType,
            IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        /// <summary>
        /// Writes the dump into the folder and gives its file name.
        /// </summary>
        public static string CreateFullMiniDump(Process process, string dumpFolder)
        {
            Directory.CreateDirectory(dumpFolder);
            string fileName = Path.Combine(dumpFolder, $"{process.ProcessName}_{DateTime.Now:yyyyMMdd_HHmmss}.dmp");
            using (var file = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                if (!MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle, MiniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            return fileName;
        }
    }
}
