/*
 * Installs, refreshes and checks a Windows device driver named by an .inf base name, a device path
 * name and a hardware ID given at construction. The installed version comes from a WMI driver
 * query keyed on the device ID. An install goes either through devcon.exe, run as a hidden child
 * process, or through DiInstallDriver from newdev.dll. WaitDriverToStart triggers a devcon rescan
 * and then polls until the device path can be opened. The open handle lives in a shared field that
 * OpenDevice sets and CloseDevice resets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lantedor.Sharp.Firmware.Helpers
{
    public class DriverHelper
    {
        #region Constants

        internal const string LoggerSource = "Sharp HAL";
        internal const string LoggerVerboseSource = "Sharp HAL (Verbose)";

        #endregion

        #region Variables

        /// <summary>
        /// Starts as IntPtr.Zero and is set back to -1 after a close; CloseDevice treats both
        /// values as "no handle open".
        /// </summary>
        private IntPtr m_deviceHandle;
        /// <summary>
        /// Used twice: as the base name of the .inf file ("&lt;name&gt;.inf") and as the device
        /// path opened through "\\.\&lt;name&gt;".
        /// </summary>
        private readonly string m_deviceName;
        /// <summary>
        /// May contain '*' characters, which become '%' for the WMI query and are removed for
        /// devcon.
        /// </summary>
        private readonly string m_deviceId;
        /// <summary>
        /// Joined to the .inf name with no separator, so it must end with a backslash. For example,
        /// "C:\drv\" plus "foo" gives "C:\drv\foo.inf".
        /// </summary>
        private readonly string m_driverSourceDir;

        #endregion

        #region Structs

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the values and checks none of them; a null deviceId throws later, when a
        /// method calls Replace on it.
        /// </summary>
        public DriverHelper(string driverSourceDir, string driverName, string deviceId)
        {
            this.m_deviceName = driverName;
            this.m_deviceId = deviceId;
            this.m_driverSourceDir = driverSourceDir;
        }

        #endregion

        #region Events



        #endregion

        #region  Methods

        #region Public API

        public Version GetDriverVersion(out bool valid)
        {
            // Returned unchanged, with valid set to false, whenever the query result is not 1 or
            // the first driver record has no version.
            Version version = Version.Parse("0.0.0.0");

            // Backslashes are doubled, as WQL string literals require. '*' becomes '%', the WQL
            // LIKE wildcard. Only the first returned record is used.
            var wmiJson = Lantedor.Sharp.Hal.WmiClient.WmiQueryDrivers("DeviceID", m_deviceId.Replace(@"\", @"\\").Replace(@"*", @"%"), out var wmiAnswer);
            if (wmiJson == 1)
            {
                var wmiParsedAnswer = wmiAnswer.FirstOrDefault();
                if (wmiParsedAnswer?.Ver != null)
                {
                    version = wmiParsedAnswer.Ver;
                    valid = true;
                }
                else
                {
                    valid = false;
                }
            }
            else
            {
                valid = false;
            }           

            return version;
        }

        /// <summary>
        /// Communicate with driver
        /// </summary>
        public int UpdateDriverWithDevcon()
        {
            int returnVal;


            // Devcon takes the hardware ID with the asterisks removed. For example, "ACPI\*ABC"
            // becomes "ACPI\ABC". The ID is then quoted in the command line.
            string deviceId = m_deviceId.Replace(@"*", @"");

            // Throws FileNotFoundException if devcon.exe cannot be located; otherwise returns
            // devcon's exit code.
            returnVal = RunDevCon("update " + m_driverSourceDir + m_deviceName + ".inf \"" + deviceId + "\"");

            return returnVal;
        }

        /// <summary>
        /// Communicate with driver
        /// </summary>
        public int RescanWithDevcon()
        {
            int returnVal = RunDevCon("rescan");

            return returnVal;
        }

        /// <summary>
        /// Communicate with driver
        /// </summary>
        public int UpdateDriverWithDiInstallDriver(bool force)
        {
            // Returns 0 on success and -1 on failure; force adds the force-INF flag to the
            // install.
            int returnVal = this.RunDiInstallDriver(m_driverSourceDir + m_deviceName + ".inf", force);

            return returnVal;
        }


        /// <summary>
        /// Returns false only after the full wait. That wait is 3 s plus 100 tries of 100 ms each,
        /// about 13 s in all, plus the time of the rescan and of each open attempt. The rescan's
        /// exit code is ignored.
        /// </summary>
        public bool WaitDriverToStart()
        {
            bool driverStarted = false;


            //
            // Start the driver
            //
            this.RescanWithDevcon();

            //
            // Give some time to the driver to load.
            //
            Thread.Sleep(3000);

            //
            // Wait for the driver to be usable.
            // Even with the extra delay, we must check every 100ms until either
            // 10s or the driver is running fine.
            //
            for (int cnt = 0; cnt < 100; cnt++)
            {
                Thread.Sleep(100);
                if (TestDriver())
                {
                    driverStarted = true;
                    break;
                }
            }

            return driverStarted;
        }
        #endregion

        #region Private

        /// <summary>
        /// An open followed at once by a close counts as "usable". Any exception thrown while
        /// opening or closing counts as not usable.
        /// </summary>
        private bool TestDriver()
        {
            bool result;

            try
            {
                result = OpenDevice();
                if (result)
                {
                    CloseDevice();
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        private bool OpenDevice()
        {
            // The literal arguments match the constants below. Share mode 3 is FileShareRead |
            // FileShareWrite, disposition 3 is OpenExisting and 128 is FileAttributeNormal. The
            // device must already exist for the open to succeed.
            m_deviceHandle = NativeMethods.CreateFile(@"\\.\" + m_deviceName,
                NativeMethods.GenericRead | NativeMethods.GenericWrite,
                3, 0, 3, 128, 0);

            // CreateFile signals failure with INVALID_HANDLE_VALUE (-1), not with zero.
            return (m_deviceHandle != ((IntPtr)(-1)));
        }

        private void CloseDevice()
        {
            if (m_deviceHandle == IntPtr.Zero || m_deviceHandle == ((IntPtr)(-1)))
            {
                return;
            }

            NativeMethods.CloseHandle(m_deviceHandle);
            // Setting the handle back to -1 makes a second CloseDevice call return early instead
            // of closing the handle twice.
            m_deviceHandle = ((IntPtr)(-1));
        }

        private int RunDevCon(string arguments)
        {
            int retVal = -1;
            string devconDir = FindDevConDir();

            if (devconDir == null)
            {
                throw new FileNotFoundException("Cannot find devcon.exe");
            }

            string args = arguments;

            using (Process processPayload = new Process
            {
                StartInfo =
                {
                    Arguments = args,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,

                    FileName = devconDir + @"\devcon.exe",
                    WorkingDirectory = devconDir
                }
            })
            {
                processPayload.Start();
                // The output is read to the end before WaitForExit. If devcon filled the
                // redirected pipe, it would block and the wait would never end.
                processPayload.StandardOutput.ReadToEnd();
                processPayload.WaitForExit();
                retVal = processPayload.ExitCode;
            }

            return retVal;
        }

        /// <summary>
        /// Searched in order, after the executing assembly's own folder. The relative entries are
        /// resolved against the process's current working directory.
        /// </summary>
        private static readonly string[] s_DevConDirs = new string[]
        {
            ".",
            @".\Files",
            @"C:\Windows\System32",
            @"D:\QualaZo\PlateReader",
            @"D:\QualaZo"
        };

        private int RunDiInstallDriver(string arguments, bool force)
        {
            // The .inf path is passed as the full path. When force is set, DiIrFlagForceInf is
            // sent; otherwise the flags are 0.
            bool succeeded = NativeMethods.DiInstallDriver(IntPtr.Zero, arguments, force ? NativeMethods.DiIrFlagForceInf : 0, false);
            if (!succeeded)
            {
                return -1;
            }

            return NativeMethods.ErrorSuccess;
        }

        // Finds the folder in s_DevConDirs that contains devcon.exe
        private string FindDevConDir()
        {
            string devconDir = null;

            // The assembly's folder is checked first, so a devcon.exe shipped next to the program
            // wins over any copy in the directory list. The method returns null when no candidate
            // holds devcon.exe.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(path + @"\devcon.exe"))
            {
                return path;
            }

            foreach (string dir in s_DevConDirs)
            {
                if (File.Exists(dir + @"\devcon.exe"))
                {
                    devconDir = dir;
                    break;
                }
            }

            return devconDir;
        }

        #endregion

        #endregion

        /// <summary>
        /// Win32 declarations used by the helper; CreateFile takes plain uint/int values where
        /// Win32 expects pointers or handles.
        /// </summary>
        private static class NativeMethods
        {
            #region Constants

            public const uint GenericRead = 0x80000000;
            public const uint GenericWrite = 0x40000000;
            public const uint FileShareRead = 1;
            public const uint FileShareWrite = 2;
            public const uint OpenExisting = 3;
            public const uint FileAttributeNormal = 0x00000080;
            public const int InvalidHandleValue = -1;

            public const uint FileFlagOverlapped = 0x40000000;
            public const int ErrorSuccess = 0;

            public const uint DiIrFlagForceInf = 0x00000002;

            #endregion

            #region P/Invoke

            #region kernel32.dll
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr CreateFile(
                                                string fileName,
                                                uint desiredAccess,
                                                uint shareMode,
                                                uint securityAttributes,
                                                uint creationDisposition,
                                                uint flagsAndAttributes,
                                                int hTemplateFile);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr hObject);

            [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
            public static extern bool DeviceIoControl(IntPtr hDevice,
                                                uint dwIoControlCode,
                                                IntPtr lpInBuffer,
                                                uint nInBufferSize,
                                                IntPtr lpOutBuffer,
                                                uint nOutBufferSize,
                                                out uint lpBytesReturned,
                                                uint lpOverlapped);
            #endregion

            #region newdev.dll
            /// <summary>
            /// Declared without SetLastError, so Marshal.GetLastWin32Error does not reliably report
            /// why a false result occurred.
            /// </summary>
            [DllImport("newdev.dll")]
            public static extern bool DiInstallDriver(
                [In] IntPtr hwndParent,
                [In] string FullInfPath,
                [In] uint Flags,
                [Out] bool NeedReboot);
            #endregion
            #endregion
        }
    }
}
