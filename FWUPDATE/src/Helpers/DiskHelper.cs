/*
 * Prepares the unit's C: flash disk for updates by turning off the drive's write cache and NTFS
 * last-access timestamps, then rebooting. CheckAndUpdateDiskParameters reads the cache state with
 * DeviceIoControl on the raw volume and the timestamp setting from the registry. Only if either
 * still needs changing does it ask the console user to confirm. It then applies the changes,
 * releases the IP configuration and schedules a reboot. Reboot(logStream) restarts at once, and
 * external tools run through ExecuteProcess, which streams their output into the log.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.Threading;

namespace Lantedor.Sharp.Firmware.Helpers
{
    public class DiskHelper
    {
        /// <summary>
        /// Raw volume path for C:, opened directly so that the disk cache IOCTLs can be sent to it.
        /// </summary>
        private const string DrivePath = @"\\.\C:";
        private const string NtfsSubkey = @"SYSTEM\CurrentControlSet\Control\FileSystem";
        /// <summary>
        /// A value of 1 under this key stops NTFS from updating last-access times.
        /// </summary>
        private const string NtfsRegKey = "NtfsDisableLastAccessUpdate";

        private readonly ILogStream m_logStream;

        /// <summary>
        /// Passed to DeviceIoControl by pointer, so the field order and sizes here define the
        /// buffer the IOCTLs read and write. Marshal.SizeOf supplies the buffer length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_CACHE_INFORMATION
        {
            public byte ParametersSavable;
            public byte ReadCacheEnabled;
            public byte WriteCacheEnabled;
            public int ReadRetentionPriority;
            public int WriteRetentionPriority;
            public ushort DisablePrefetchTransferLength;
            public ushort PrefetchScalar;
            public ushort PrefetchMinimum;
            public ushort PrefetchMaximum;
            public ushort PrefetchMaximumBlocks;
        }

        #region Write cache API

        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_SHARE_READ = 1;
        private const uint FILE_SHARE_WRITE = 2;
        private const uint FILE_ATTRIBUTE_NORMAL = 128;
        private const uint IOCTL_DISK_GET_CACHE_INFORMATION = 0x740D4;
        private const uint IOCTL_DISK_SET_CACHE_INFORMATION = 0x7C0D8;

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            uint lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            uint hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        unsafe private static extern bool DeviceIoControl(
            IntPtr hDevice,
            uint dwIoControlCode,
            void* lpInBuffer,
            uint nInBufferSize,
            void* lpOutBuffer,
            uint nOutBufferSize,
            uint* lpBytesReturned,
            uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion

        /// <summary>
        /// Read by the background temp-file loop in StartIOInterop, which keeps running until this
        /// becomes false.
        /// </summary>
        private bool m_doIO = true;

        public DiskHelper(ILogStream logStream)
        {
            m_logStream = logStream;
        }
        
        #region Private methods

        #region Log Helpers

        private void Log(string format, params object[] args)
        {
            // Unlike the other helpers' Log methods, this prints nothing when no stream is set.
            if (m_logStream != null)
                m_logStream.WriteLine(string.Format(format ?? string.Empty, args));
        }

        #endregion

        private void OnConsoleWriteLine(object sender, DataReceivedEventArgs e)
        {
            // Called once per line of child output. A null Data marks the end of a stream and is
            // logged as an empty line.
            Log("  {0}", e.Data ?? string.Empty);
        }

        public int ExecuteProcess(string program, string args, string workingFolder)
        {
            Log("Launching {0} {1}.", program, args ?? "<NONE>");

            // Shell execution is turned off because output redirection requires it.
            var info = new ProcessStartInfo(program, args) 
            { 
                UseShellExecute = false, 
                RedirectStandardOutput = true, 
                RedirectStandardError = true, 
            };

            // With a null folder the child starts in this process's working directory.
            if (workingFolder != null)
            {
                info.WorkingDirectory = workingFolder;
            }

            using (Process process = new Process() 
            { 
                StartInfo = info, 
            })
            {
                process.OutputDataReceived += OnConsoleWriteLine;
                process.ErrorDataReceived += OnConsoleWriteLine;
                process.Start();
                // Both streams are read asynchronously, so a child that fills one pipe cannot
                // stall while the other is read.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The no-timeout wait also waits for the asynchronous readers to reach end of
                // stream. All output is therefore logged before the handlers are removed.
                process.WaitForExit();
                process.OutputDataReceived -= OnConsoleWriteLine;
                process.ErrorDataReceived -= OnConsoleWriteLine;

                return process.ExitCode;
            }
        }

        private void ReleaseIPConnection()
        {
            // The exit code of the release is ignored, so a failed release does not stop the
            // reboot that follows.
            Log("Releasing IP settings.");

            // Run this after flushing the disk cache to be sure *all* traffic has 
            // stopped (ipconfig /release destroys the IP stack by design so we 
            // won't be able to finish the process otherwise).
            ExecuteProcess("ipconfig.exe", "/release", null);
        }

        private void Reboot()
        {
            Log("Rebooting in 5 seconds...");

            // /r restarts, /t 5 sets a five-second delay and /f closes running applications
            // without prompting. A nonzero exit code from shutdown.exe is raised as an exception.
            int result = ExecuteProcess(
                "shutdown.exe",
                "/r /t 5 /f",
                null);

            if (result != 0)
            {
                throw new Exception("Could not reboot the unit. Please, reboot it manually.");
            }

            // Sleep for at least 10 seconds so we won't continue if the user
            // says 'yes' but the reboot fails for whatever reason.
            Thread.Sleep(15000);
        }

        private void RebootNow()
        {
            Log("Rebooting...");

            // Same as Reboot but with no delay, and a ten-second wait afterwards.
            int result = ExecuteProcess(
                "shutdown.exe",
                "/r /t 0 /f",
                null);

            if (result != 0)
            {
                throw new Exception("Could not reboot the unit. Please, reboot it manually.");
            }

            // Sleep for 10 seconds so we won't continue if the user
            // says 'yes' but the reboot fails for whatever reason.
            Thread.Sleep(10000);
        }

        private void EnableEnhancedWriteFilter(bool enabled)
        {
            int result;
            // Disabling commits the overlay to disk first. While ewfmgr runs, StartIOInterop keeps
            // a trickle of temp-file I/O going.
            if (enabled)
            {
                Log("Enabling Enhanced Write Filter.");
                result = ExecuteProcess("ewfmgr.exe", "c: -enable", null);
            }
            else
            {
                Log("Disabling Enhanced Write Filter.");
                Log("This may take a while. Please wait.");
                StartIOInterop();
                result = ExecuteProcess("ewfmgr.exe", "c: -commitanddisable -live", null);
            }

            // Cleared before the exit-code check, so the background loop stops even when the EWF
            // operation fails.
            m_doIO = false;
            if (result != 0)
            {
                throw new Exception(string.Format("EWF operation failed with exit code {0}", result));
            }
        }

        private void StartIOInterop()
        {
            // Each pass creates an empty temp file, waits 100 ms, deletes it and then waits
            // another second. Any failure simply moves on to the next pass.
            ThreadStart ts = new ThreadStart(
                delegate()
                {
                    while (m_doIO)
                    {
                        string tmp;
                        try
                        {
                            tmp = Path.GetTempFileName();
                        }
                        catch
                        {
                            continue;
                        }
                        finally
                        {
                            // Also runs when GetTempFileName throws and the catch continues, so a
                            // failing call still waits 100 ms instead of spinning.
                            Thread.Sleep(100);
                        }

                        try
                        {
                            File.Delete(tmp);
                        }
                        catch
                        {
                            continue;
                        }

                        // Create/delete new and old temp files sporadically per
                        // second so we don't get through the temp-file cache 
                        // during EWF disable and waterlog the operation.
                        // 1 second should be enough.
                        Thread.Sleep(1000);
                    }
                });

            Thread t = new Thread(ts);
            // Marked as a background thread, so it cannot keep the process alive after the main
            // thread ends.
            t.IsBackground = true;
            t.Start();
            return;
        }

        private void CheckForUptime()
        {
            // TickCount counts milliseconds since boot; for example, 90000 ms is logged as 1.5000
            // minutes.
            Log(string.Format("System uptime: {0:F4} minutes",
                (double)Environment.TickCount / 60000));

            // If OS has been running for over 20 minutes, ask
            // for a manual reboot before going any further.
            if (Environment.TickCount >= 1200000)
            {
                // The threshold of 1200000 ms is 20 minutes. Past it, the process exits with code
                // 1 once the user presses ENTER.
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine(
                    "This unit has been running for more than 20 minutes.");
                Console.WriteLine(
                    "Please perform a manual reboot before running this tool.");
                Console.WriteLine();
                Console.Write("Press ENTER to exit. . . ");
                Console.ReadLine();
                Environment.Exit(1);
            }
        }

        private void AskForConfirmation()
        {
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("This unit now needs to reboot to apply changes.");
            Console.WriteLine("After reboot, please re-run this tool to finish installing updates.");
            Console.WriteLine();
            Console.WriteLine("WARNING: You will soon lose your connection to the Sharp.");
            Console.WriteLine("=======  Make sure you have a stable power source before you continue.");
            Console.WriteLine();
            Console.WriteLine("It is *critical* that you let this process complete without interruption!");
            Console.WriteLine();

            Console.WriteLine();
            Console.Write("Do you wish to proceed? [y/N] ");

            string response = Console.ReadLine();
            Console.WriteLine();
            // A null response (end of input) ends the process with exit code 1. So does any answer
            // that does not start with y after trimming and lower-casing. "  Yes" proceeds, while
            // an empty line aborts.
            if (response == null || !response.Trim().ToLowerInvariant().StartsWith("y"))
            {
                Log("Aborting update");
                Environment.Exit(1);
            }
        }

        private void DisplaySuccessMessage()
        {
            Log("Successfully applied changes, restarting Sharp.");
        }

        private static unsafe DISK_CACHE_INFORMATION GetDiskCacheInformation(out IntPtr hDevice)
        {
            // Opened for read and write with both sharing modes, so the open works while the
            // volume is in use. The caller owns the returned handle and must close it.
            hDevice = CreateFile(
                DrivePath,
                GENERIC_READ | GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                0,
                OPEN_EXISTING,
                FILE_ATTRIBUTE_NORMAL,
                0);

            // Treats both a zero handle and the invalid-handle value of -1 as failure.
            if ((int)hDevice <= 0)
            {
                throw new Exception("Create File: " + Marshal.GetLastWin32Error());
            }
            DISK_CACHE_INFORMATION diskCacheInformation = new DISK_CACHE_INFORMATION();
            uint diskCacheInformationSize = (uint)Marshal.SizeOf(diskCacheInformation);
            uint bytesReturned;
            // No input buffer is passed; the driver fills diskCacheInformation directly.
            bool status = DeviceIoControl(
                hDevice,
                IOCTL_DISK_GET_CACHE_INFORMATION,
                null,
                0,
                &diskCacheInformation,
                diskCacheInformationSize,
                &bytesReturned,
                0);

            if (!status)
            {
                var err = Marshal.GetLastWin32Error();
                // Closed on this failure path and hDevice is zeroed, so a caller closing it again
                // passes a zero handle rather than a stale one.
                CloseHandle(hDevice);
                hDevice = IntPtr.Zero;
                // The stub reports the cache as off, so IsWriteCacheEnabled returns false.
                // DisableWriteCache is then never reached through
                // InternalCheckAndUpdateDiskParameters, and the zeroed handle is never used for
                // the set call.
                if (err == 50)
                {
                    // IOCTL_DISK_GET_CACHE_INFORMATION may return Win32 error 50:
                    // This is an invalid function for this model of disk.
                    // so stub the disk information.
                    return new DISK_CACHE_INFORMATION
                    {
                        WriteCacheEnabled = 0,
                    };
                }
                throw new Exception("Get Cache Info: " + err);
            }

            return diskCacheInformation;
        }

        private bool IsWriteCacheEnabled()
        {
            IntPtr hDevice;

            DISK_CACHE_INFORMATION diskCacheInformation = GetDiskCacheInformation(out hDevice);
            // Only the reported state is needed, so the handle is closed straight away.
            CloseHandle(hDevice);
            
            if (diskCacheInformation.WriteCacheEnabled == 0)
            {
                Log("Write cache already disabled.");
                return false;
            }

            return true;
        }

        unsafe private void DisableWriteCache()
        {
            IntPtr hDevice;
            DISK_CACHE_INFORMATION diskCacheInformation = GetDiskCacheInformation(out hDevice);

            uint diskCacheInformationSize = (uint)Marshal.SizeOf(diskCacheInformation);
            uint bytesReturned;

            // Every other field read from the drive is sent back unchanged; only the write-cache
            // flag is cleared.
            diskCacheInformation.WriteCacheEnabled = 0;

            Log("Disabling write cache on flash disk.");
            bool status = DeviceIoControl(
                hDevice,
                IOCTL_DISK_SET_CACHE_INFORMATION,
                &diskCacheInformation,
                diskCacheInformationSize,
                null,
                0,
                &bytesReturned,
                0);

            if (!status)
            {
                var err = Marshal.GetLastWin32Error();
                CloseHandle(hDevice);
                throw new Exception("Set Cache Info: " + err);
            }

            // Closed on success as well, so the volume handle is released on both exit paths.
            CloseHandle(hDevice);
        }

        private bool IsNtfsAccessTimestampsEnabled()
        {
            try
            {
                // Opened writable even though this method only reads.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NtfsSubkey, true))
                {
                    if (key == null)
                    {
                        throw new Exception("Can't access FileSystem registry key");
                    }

                    // A missing value reads as 0 and counts as enabled. A stored value that is not
                    // a 32-bit integer fails the cast and surfaces as a "Registry key:" exception.
                    if ((int)key.GetValue(NtfsRegKey, 0) == 1)
                    {
                        Log("File Access Timestamps already disabled.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-key case above, is rethrown with a
                // "Registry key:" prefix.
                throw new Exception("Registry key: " + ex.Message);
            }
        }

        private void DisableNtfsAccessTimestamps()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NtfsSubkey, true))
                {
                    if (key == null)
                    {
                        throw new Exception("Can't access FileSystem registry key");
                    }

                    Log("Disabling NTFS File Access Timestamps.");
                    key.SetValue(NtfsRegKey, 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Registry key: " + ex.Message);
            }
        }

        private void InternalCheckAndUpdateDiskParameters()
        {
            try
            {
                // Both settings are checked before prompting. The user is asked at most once, and
                // not at all when nothing needs changing.
                bool writeCache = IsWriteCacheEnabled();
                bool ntfsTimestamp = IsNtfsAccessTimestampsEnabled();

                if (writeCache || ntfsTimestamp)
                {
                    AskForConfirmation();

                    if (writeCache)
                    {
                        DisableWriteCache();
                    }

                    if (ntfsTimestamp)
                    {
                        DisableNtfsAccessTimestamps();
                    }

                    DisplaySuccessMessage();

                    // Runs after all disk changes and just before the reboot, for the reason given
                    // in ReleaseIPConnection.
                    ReleaseIPConnection();
                    this.Reboot();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed reboot command, is only logged. The caller then
                // carries on as if the disk check had finished.
                Log("ERROR: " + ex);
                Log("Aborting DiskHelper.");
            }
        }

        #endregion // Private methods

        #region Public methods

        public static void CheckAndUpdateDiskParameters(ILogStream logStream)
        {
            // Each call uses a fresh instance, so no state carries over between calls.
            new DiskHelper(logStream).InternalCheckAndUpdateDiskParameters();
        }

        public static void Reboot(ILogStream logStream)
        {
            new DiskHelper(logStream).RebootNow();
        }

        #endregion // Public methods
    }
}
