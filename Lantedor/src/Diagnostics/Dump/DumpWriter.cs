using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using Lantedor.Interop.PInvoke;
using Microsoft.Win32;

namespace Lantedor.Diagnostics.Dump
{
    #region DumpWriter

    /// <summary>
    /// This will write a mini-dump.
    /// </summary>
    public sealed class DumpWriter
    {
        #region Public Events

        public delegate void LogEventHandler(string message);

        #endregion

        #region Public Properties
        /// <summary>
        /// Dump log handler to trace dump progression out of VS
        /// </summary>
        public static LogEventHandler LogHandler { get; set; }

        /// <summary>
        /// Gets or sets the current process version override to use 
        /// </summary>
        public static Version CurrentProcessVersionOverride { get; set; }

        #endregion

        #region Private Fields

        private const WindowsAPI.MiniDumpType MiniDumpTypeFlags = WindowsAPI.MiniDumpType.MiniDumpWithDataSegs
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithFullMemory
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithHandleData
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithUnloadedModules
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithProcessThreadData
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithFullMemoryInfo
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithThreadInfo
                                                                | WindowsAPI.MiniDumpType.MiniDumpIgnoreInaccessibleMemory
                                                                | WindowsAPI.MiniDumpType.MiniDumpWithTokenInformation;

        /// <summary> 
        /// Characters considered as invalid in Windows file paths, exceptions and
        /// custom names. They must be removed to avoid exceptions.
        /// </summary>
        private static readonly string InvalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());

        #endregion

        #region Public Methods

        /// <summary> 
        /// Creates a dump file for a specific processId
        /// </summary>
        /// <param name="processId">process to dump</param>
        /// <param name="dumpHeap">determine we need heap dump or not</param>
        /// <param name="askUser">Perform a dump question before it actually send the dump.</param>
        /// <param name="dumpPath">Path to store the dump</param>
        /// <param name="dumpReason">Description of the reason of the dump.</param>
        public static void CreateDump(int processId, bool dumpHeap, bool askUser, string dumpPath, string dumpReason)
        {
            IntPtr hProc = GetProcessHandleWithAllAccess(processId);

            if (hProc != IntPtr.Zero)
            {
                try
                {
                    string appname = Process.GetProcessById(processId).ProcessName;
                    CreateDump(hProc, processId, appname, dumpHeap, askUser, dumpPath, dumpReason);
                }
                finally
                {
                    WindowsAPI.CloseHandle(hProc);
                }
            }
        }

        /// <summary>
        /// Creates a dump file for a specific process
        /// </summary>
        /// <param name="process">The process to dump</param>
        /// <param name="path">Path to store the dump</param>
        public static string CreateFullMiniDump(Process process, string path)
        {
            return CreateFullMiniDump(process, string.Empty, path, true, true);
        }

        /// <summary>
        /// Creates a dump without asking.
        /// </summary>
        /// <param name="processId">process to dump</param>
        /// <param name="dumpHeap">determine we need heap dump or not</param>
        /// <param name="askUser">Perform a dump question before it actually send the dump.</param>
        internal static void CreateDump(int processId, bool dumpHeap, bool askUser)
        {
            CreateDump(processId, dumpHeap, askUser, string.Empty);
        }

        /// <summary>
        /// Creates a dump file.
        /// </summary>
        /// <param name="processId">process to dump</param>
        /// <param name="dumpHeap">determine we need heap dump or not</param>
        /// <param name="askUser">Perform a dump question before it actually send the dump.</param>
        /// <param name="path">Path to store the dump</param>
        internal static void CreateDump(int processId, bool dumpHeap, bool askUser, string path)
        {
            IntPtr hProc = GetProcessHandleWithAllAccess(processId);

            if (hProc != IntPtr.Zero)
            {
                try
                {
                    string appname = Process.GetProcessById(processId).ProcessName;
                    CreateDump(hProc, processId, appname, dumpHeap, askUser, path, string.Empty);
                }
                finally
                {
                    WindowsAPI.CloseHandle(hProc);
                }
            }
        }

        /// <summary>
        /// Dumps only if the registry tells us to do so.
        /// </summary>
        /// <param name="processId">process to dump</param>
        /// <param name="applicationName">The name of the application to create dump for.</param>
        /// <param name="registryPath">key that stores the value that tells us if we need to dump or not</param>
        /// <param name="askUser">Perform a dump question before it actually send the dump.</param>
        /// <param name="dumpReason">Description of the reason of the dump.</param>
        internal static void CreateDump(int processId, string applicationName, string registryPath, bool askUser, string dumpReason)
        {
            var hProc = GetProcessHandleWithAllAccess(processId);

            if (hProc != IntPtr.Zero)
            {
                try
                {
                    var shouldDump = Convert.ToBoolean(Registry.LocalMachine.GetValue(registryPath));
                    CreateDump(hProc, processId, applicationName, shouldDump, askUser, Path.GetTempPath(), dumpReason);
                }
                finally
                {
                    WindowsAPI.CloseHandle(hProc);
                }
            }
        }

        /// <summary>
        /// Dumps the specified application name.
        /// </summary>
        /// <param name="processName">Name of the application.</param>
        /// <param name="dumpHeap">The dump heap.</param>
        /// <param name="askUser">The ask user.</param>
        /// <param name="dumpReason">Description of the reason of the dump.</param>
        internal static void CreateDump(string processName, bool dumpHeap, bool askUser, string dumpReason)
        {
            var processList = Process.GetProcessesByName(processName);
            if (processList != null)
            {
                foreach (var process in processList)
                {
                    var hProc = GetProcessHandleWithAllAccess(process.Id);
                    if (hProc != IntPtr.Zero)
                    {
                        try
                        {
                            CreateDump(hProc, process.Id, process.ProcessName, dumpHeap, askUser, Path.GetTempPath(), dumpReason);
                        }
                        finally
                        {
                            WindowsAPI.CloseHandle(hProc);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dumps the current process.
        /// </summary>
        /// <param name="process">The process to dump.</param>
        internal static string CreateFullMiniDump(Process process)
        {
            var dmpFile = String.Empty;

            dmpFile = CreateFullMiniDump(process, null);

            return dmpFile;
        }

        /// <summary>
        /// Creates a full minidump
        /// </summary>
        /// <param name="process">The process to create the minidump for</param>
        /// <param name="dumpReason">The reason of the dump creation</param>
        /// <param name="path">The location where to create it</param>
        /// <param name="compressDump">True if you want the dump to be in a zip folder </param>
        /// <param name="copyFrameworkDlls">Indicates if inner dlls used include to get the stack trace have to be used</param>
        /// <returns>dump file location</returns>
        internal static string CreateFullMiniDump(Process process, string dumpReason, string path, bool compressDump = true, bool copyFrameworkDlls = true)
        {
            Guard.ArgumentNotNull(process, "process");
			
            string applicationName = process.MainModule.ModuleName;

            var currentProcessVersion = process.MainModule.FileVersionInfo.FileVersion.Replace(',', '_');
            var processId = process.Id;

            string bitInformation = IntPtr.Size == 4 ? "32" : "64";
            var dumpFile = String.Format("{0}_{1}.{2}-{3}_{4}_bit_{5}", applicationName, process.Id, DateTime.Now.ToString("yyyyMMdd-HHmmss"), currentProcessVersion, bitInformation, dumpReason);

            dumpFile = RemoveInvalidChars(dumpFile);


            string folder = dumpFile;
            if (!string.IsNullOrEmpty(path))
                folder = Path.Combine(path, folder);

            string dumpFileWithPath = Path.Combine(folder, dumpFile + ".dmp");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            // create dump file
            using (FileStream fileStream = File.Create(dumpFileWithPath))
            {
                // Write the dump
                if (!WindowsAPI.MiniDumpWriteDump(process.Handle, processId
                                                , fileStream.SafeFileHandle.DangerousGetHandle()
                                                , MiniDumpTypeFlags, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                {
                    // Throw an exception
                    int hr = WindowsAPI.GetLastError();

                    throw new InvalidOperationException("Error MiniDumpWriteDump returned hResult: " + hr.ToString("X"));
                }

                Log(string.Format("Dump file created for application: {0} process id: {1} at {2}", applicationName, processId, dumpFileWithPath));
            }

            // Copy proper files needed for framework trace
            if (copyFrameworkDlls)
                CopyFrameworkDlls(process, folder);

            if (compressDump)
            {
                // Zip it
                folder = ZipDumpFolder(folder);
            }

            return folder;
        }
        private static void CopyFrameworkDlls(Process process, string dumpFolder)
        {
            try
            {
                var clrModule = GetClrModule(process);
                var frameworkDirectory = Path.GetDirectoryName(clrModule.FileName);

                File.Copy(Path.Combine(frameworkDirectory, "mscordacwks.dll"), Path.Combine(dumpFolder, GetRenamedMscordacwksDll(clrModule)));
                File.Copy(clrModule.FileName, Path.Combine(dumpFolder, "clr.dll"));
                File.Copy(Path.Combine(frameworkDirectory, "sos.dll"), Path.Combine(dumpFolder, "sos.dll"));
                File.Copy(Path.Combine(frameworkDirectory, "mscordbi.dll"), Path.Combine(dumpFolder, "mscordbi.dll"));
            }
            catch (Exception ex)
            {
                Log("Can't copy framework dlls\n" + ex.ToString());
            }
        }


        #endregion

        #region Private Methods


        private static void CreateDump(IntPtr hProc, int processId, string applicationName, bool dumpHeap, bool askUser, string dumpPath, string dumpReason)
        {
            var process = Process.GetProcessById(processId);
            Version currentProcessVersion;

            if (askUser)
            {
                var messageBoxText = string.Format("{0} has encountered a problem and needs to close.\n\nWould you like to save a diagnostic file?", process.MainModule.ModuleName);

                //Display message box
                if (MessageBox.Show(messageBoxText, process.MainModule.ModuleName, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                {
                    return;
                }
            }

            if (CurrentProcessVersionOverride != null && processId == Process.GetCurrentProcess().Id)
            {
                currentProcessVersion = CurrentProcessVersionOverride;
            }
            else
            {
                currentProcessVersion = new Version(process.MainModule.FileVersionInfo.FileMajorPart,
                                                    process.MainModule.FileVersionInfo.FileMinorPart,
                                                    process.MainModule.FileVersionInfo.FileBuildPart,
                                                    process.MainModule.FileVersionInfo.FilePrivatePart);
            }

            var dumpFile = string.Format("{0}_{1}_{14:0000}_{2}_{3}_{4}_{5}_{6:0000}-{7:00}-{8:00}_{9:00}h{10:00}m{11:00}s{12:000}ms{13}.dmp", applicationName, Environment.MachineName, currentProcessVersion.Major, currentProcessVersion.Minor, currentProcessVersion.Build, currentProcessVersion.Revision, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond, !String.IsNullOrEmpty(dumpReason) ? "_" + dumpReason : "", processId);
            var dumpFileWithPath = Path.Combine(dumpPath, dumpFile);

            IntPtr hFile = WindowsAPI.CreateFile(dumpFileWithPath, FileAccess.Write, FileShare.Write, 0, FileMode.CreateNew, 0, IntPtr.Zero);

            try
            {
                if (!WindowsAPI.MiniDumpWriteDump(hProc, processId, hFile, MiniDumpTypeFlags, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new InvalidOperationException("Error MiniDumpWriteDump returned hResult: " + WindowsAPI.GetLastError().ToString("X"));
                }

                if (askUser)
                {
                    var messageBoxText = string.Format("Dump file {0} created successfully.", dumpFileWithPath);
                    MessageBox.Show(messageBoxText, process.MainModule.ModuleName, MessageBoxButtons.OK);
                }
            }
            catch (Exception ex)
            {
                if (askUser)
                {
                    var messageBoxText = string.Format("Error while creating dump file.\n\nDetails:{0}", ex.Message);
                    MessageBox.Show(messageBoxText, process.MainModule.ModuleName, MessageBoxButtons.OK);
                }
            }

            finally
            {
                WindowsAPI.CloseHandle(hFile);
                hFile = IntPtr.Zero;
            }
        }

        private static ProcessModule GetClrModule(Process process)
        {
            return process.Modules.OfType<ProcessModule>().First(module => module.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase));
        }

        private static IntPtr GetProcessHandleWithAllAccess(int dwPID)
        {
            var hProc = WindowsAPI.OpenProcess((uint)WindowsAPI.ProcessAccess.AllAccess, false, (uint)dwPID);

            if (hProc != IntPtr.Zero)
                return hProc;

            // enable SeDebugPrivilege
            IntPtr hToken = IntPtr.Zero;
            if (WindowsAPI.OpenProcessToken(WindowsAPI.GetCurrentProcess(), WindowsAPI.TOKEN_ADJUST_PRIVILEGES, ref hToken))
            {
                var tkp = new TOKEN_PRIVILEGES();
                tkp.Count = 1;

                long luid = 0;
                if (WindowsAPI.LookupPrivilegeValue(null, WindowsAPI.SE_DEBUG_NAME, ref luid))
                {
                    tkp.Luid = luid;
                    tkp.Attr = WindowsAPI.SE_PRIVILEGE_ENABLED;

                    // set privilege
                    var tkpDefault = new TOKEN_PRIVILEGES {Count = 0};
                    var ptkpDefault = Marshal.AllocCoTaskMem(Marshal.SizeOf(tkpDefault));
                    Marshal.StructureToPtr(tkpDefault, ptkpDefault, false);

                    if (WindowsAPI.AdjustTokenPrivileges(hToken, false, ref tkp, Marshal.SizeOf(tkp), ptkpDefault, IntPtr.Zero))
                    {
                        hProc = WindowsAPI.OpenProcess((uint)WindowsAPI.ProcessAccess.AllAccess, false, (uint)dwPID);
                    }

                    Marshal.FreeCoTaskMem(ptkpDefault);
                }
            }

            if (hToken != IntPtr.Zero)
                WindowsAPI.CloseHandle(hToken);

            return hProc;
        }

        private static string GetRenamedMscordacwksDll(ProcessModule clrModule)
        {
            var archTest = IntPtr.Size == 4 ? "x86" : "AMD64";
            return String.Format("mscordacwks_{0}_{0}_{1}.dll", archTest, clrModule.FileVersionInfo.ProductVersion);
        }

        /// <summary>
        /// Logs a message.
        /// </summary>
        /// <param name="message">The message.</param>
        private static void Log(string message)
        {
            if (LogHandler == null)  // if event is still null, there is no setup done from external code...
                EventLogService.WriteErrorEntry(message);
            else
                LogHandler(message);
        }

        /// <summary>
        /// Remove invalid chars from file name
        /// </summary>
        /// <param name="dumpFile">Path + filename</param>
        /// <returns>The path without invalid chars in the filename value</returns>
        private static string RemoveInvalidChars(string dumpFile)
        {
            string invalidChars = InvalidChars;

            // Check characters
            for (int i = 0; i < invalidChars.Length; i++)
            {
                char ca = invalidChars[i];

                // Replace invalid characters by _
                dumpFile = dumpFile.Replace(ca.ToString(), "_");
            }

            return dumpFile;
        }

        /// <summary>
        /// Compresses the dump folder
        /// </summary>
        /// <param name="dumpFolderName">The dump folder name</param>
        /// <returns>The compressed dump folder</returns> 
        private static string ZipDumpFolder(string dumpFolderName)
        {
            var dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            DispatcherProcessingDisabled disWindows = new DispatcherProcessingDisabled();

            if (dispatcher != null)
            {
                disWindows = dispatcher.DisableProcessing();
            }

            try
            {
                var ionicZipAssembly = Assembly.Load("Ionic.Zip");

                if (ionicZipAssembly == null)
                {
                    return dumpFolderName;
                }

                Type zipFileType = ionicZipAssembly.GetType("Ionic.Zip.ZipFile", true);

                var zipfileName = dumpFolderName + ".zip";

                using (var zipFile = (IDisposable)Activator.CreateInstance(zipFileType))
                {
                    zipFileType.GetProperty("ParallelDeflateThreshold").SetValue(zipFile, -1, null);
                    zipFileType.GetMethod("AddDirectory", new[] { typeof(string) }).Invoke(zipFile, new object[] { dumpFolderName });
                    zipFileType.GetMethod("Save", new[] { typeof(string) }).Invoke(zipFile, new object[] { zipfileName });
                }

                Directory.Delete(dumpFolderName, true);

                return zipfileName;
            }
            catch (Exception ex)
            {
                Log("Can't compress dump folder\n" + ex.ToString());
                return dumpFolderName;
            }
            finally
            {
                if (dispatcher != null)
                {
                   disWindows.Dispose();
                }
            }
        }

        #endregion
    }

    #endregion
}
