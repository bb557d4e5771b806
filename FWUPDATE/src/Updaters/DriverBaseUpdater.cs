/*
 * Keeps a bundled Windows kernel driver in step with the copy installed on the machine. The
 * constructor reads the manifest section named after the concrete subclass. It then sets up a file
 * helper and a driver helper bound to the bundled driver folder and a device id. RefreshState must
 * run first: it fills AvailableVersion from the bundled .sys file, InstalledVersion from the
 * driver helper, and CurrentStatus from both. PerformUpdate acts only on that status, and the two
 * private flags it sets feed into the next RefreshState so that an install still waiting for a
 * reboot reads as current.
 */
using System;
using System.Collections.Generic;
using Lantedor.Sharp.Firmware.Helpers;

namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <inheritdoc />
    internal abstract class DriverBaseUpdater : IComponentUpdater
    {
        /// <summary>
        /// Holds the outcome of the last PerformUpdate that passed its guards; a failed attempt
        /// clears it, so RefreshState stops treating the driver as freshly installed.
        /// </summary>
        private bool m_updateDone;
        /// <summary>
        /// Changed only by a successful PerformUpdate, so a failed attempt leaves the earlier value
        /// in place; RefreshState reads it together with m_updateDone.
        /// </summary>
        private bool m_rebootRequired;

        /// <summary>
        /// Base name shared by the bundled folder, the .sys file inside it and every log line; for
        /// example, FpgaFlash gives the folder FpgaFlash\ and the file FpgaFlash.sys.
        /// </summary>
        private readonly string m_fileName;
        private readonly BundledFileHelper m_fileHelper;
        /// <summary>
        /// Resolved bundled folder path ending in a backslash, so the driver file name can be
        /// appended directly.
        /// </summary>
        private readonly string m_driverDir;
        private readonly Helpers.DriverHelper m_driverHelper;

        /// <summary>
        /// Kept in step with the file helper's stream by the LogStream setter; while it is null,
        /// Log writes to the console.
        /// </summary>
        private ILogStream m_logStream;

        /// <inheritdoc />
        public string Name { get; protected set; }
        /// <inheritdoc />
        public ILogStream LogStream { get => m_logStream; set { m_logStream = value; m_fileHelper.LogStream = value; } }
        /// <inheritdoc />
        public string InstalledVersion { get; private set; }
        /// <inheritdoc />
        public string AvailableVersion { get; private set; }
        /// <inheritdoc />
        public UpdateStatus CurrentStatus { get; private set; }
        /// <inheritdoc />
        public InputParameters InputParameter { get; set; }

        /// Constructor
        protected DriverBaseUpdater(string fileName, string deviceId)
        {
            // The runtime type name, not the base class name, is the manifest key, so each
            // subclass loads its own file list and constants.
            var xmlParserName = GetType().Name;

            m_fileName = fileName;

            // Load driver information
            var manifestParser = new ManifestXmlParser();
            var driverFiles = manifestParser.LoadFilesFromManifest(xmlParserName);
            var driverInfos = manifestParser.LoadConstantsFromManifest(xmlParserName);
            m_fileHelper = new BundledFileHelper(driverFiles) { LogPrefix = fileName 
            };

            // The trailing backslash makes m_driverDir a folder prefix; DetermineAvailableVersion
            // appends the .sys name to it directly.
            m_driverDir = m_fileHelper.GetFilePath($@"{fileName}\");
            m_driverHelper = new Helpers.DriverHelper(m_driverDir, fileName, deviceId);
        }

        /// <inheritdoc />
        public List<NodeVersion> ListAvailableFileVersions()
        {
            var lstVersion = new List<NodeVersion>();
            // Only the single .sys file is reported, addressed inside the bundle as the folder
            // name followed by the file name; its version becomes unknown if it cannot be read.
            var fileVersion = GetNodeVersion($@"{m_fileName}\{m_fileName}.sys");

            lstVersion.Add(fileVersion);
            return lstVersion;
        }

        /// <inheritdoc />
        public void RefreshState(bool forceUpdate)
        {
            // Determine available driver version
            AvailableVersion = DetermineAvailableVersion();

            // If we just did an update, we assume the driver is installed as requested.
            // Therefore, for use in the GUI, the installed version is set to be equal to the available version
            if (m_updateDone && m_rebootRequired)
            {
                // Right after an install that still awaits a reboot, the installed version is
                // reported as the available one. DetermineCurrentStatus then yields UpToDate,
                // because the versions match or updateDone is set, unless the available version
                // cannot be parsed.
                InstalledVersion = AvailableVersion;
            }
            else
            {
                 InstalledVersion = DetermineInstalledVersion();
            }

            // Determine current status
            CurrentStatus = DetermineCurrentStatus(InstalledVersion, AvailableVersion, forceUpdate, m_updateDone);

            // Printout refreshed info
            Log($"AvailableVersion = {AvailableVersion}");
            Log($"InstalledVersion = {InstalledVersion}");
            Log($"CurrentStatus = {CurrentStatus}");
        }

        /// <inheritdoc />
        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            var success = false;
            rebootRequired = false;

            // Both versions stay null until RefreshState has run, so calling PerformUpdate first
            // returns false and leaves both flags untouched.
            if (InstalledVersion == null || AvailableVersion == null)
            {
                return false;
            }

            // Only the two update-possible states go on; UpToDate and RequiresManualUpdate return
            // false without touching the driver.
            if (CurrentStatus != UpdateStatus.SafeUpdatePossible && CurrentStatus != UpdateStatus.UnsafeUpdatePossible)
            {
                return false;
            }

            Log("Starting {0} update", Name);
            Log("Using driver files at {0}", m_driverDir);

            try
            {
                // Codes 0 and 1 count as success, and 1 always requests a reboot. Code 2 is
                // retried through DiInstallDriver only when InstalledVersion is missing; otherwise
                // success keeps its initial false. Any other code fails the update.
                var returnCode = m_driverHelper.UpdateDriverWithDevcon();
                Log("UpdateDriverWithDevcon {0} returned: {1}", m_fileName, returnCode);
                // log returned codes

                if (returnCode == 0)
                {
                    // nothing to do
                    success = true;

                    // The above update may set reboot required state by returning ERROR_SUCCESS_REBOOT_REQUIRED.
                    // However, we only get that status if the service was disabled and can't start.
                    // Therefore, we need to poll the driver status to know for sure if we need a reboot.
                    if (!m_driverHelper.WaitDriverToStart())
                    {
                        // The driver did not come up within the helper's wait, so the new binary
                        // is treated as needing a reboot to load.
                        rebootRequired = true;
                    }
                    else
                    {
                        Log("UpdateDriverWithDevcon {0} succeed. Driver running.", m_fileName);
                    }

                }
                else if (returnCode == 1)
                {
                    // Soft update possible
                    success = true;
                    rebootRequired = true;
                }
                else if (returnCode == 2)
                {
                    // installed driver is too old
                    if (InstalledVersion.Equals("missing"))
                    {
                        // can't use devcon to update, try with DiInstallDriver instead
                        int returnCode2 = m_driverHelper.UpdateDriverWithDiInstallDriver(true);
                        // A zero result from the fallback counts as success and always requests a
                        // reboot; any other value fails the update.
                        Log("DiInstallDriver {0} returned: {1}", m_fileName, returnCode2);

                        if (returnCode2 == 0)
                        {
                            success = true;
                            rebootRequired = true;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                }
                else
                {
                    // unexpected return code
                    success = false;
                }
            }
            catch (Exception ex)
            {
                // An exception from any helper call is logged by message and turned into a failed
                // result instead of being propagated.
                Log("Can't update driver {0}: {1}", m_fileName, ex.Message);
                success = false;
            }

            if (rebootRequired)
            {
                Log("Driver {0} will need to reboot to complete the installation", m_fileName);
            }

            if (success)
            {
                // Only success updates the stored reboot flag, so a failed retry does not cancel a
                // reboot still owed by an earlier success.
                m_rebootRequired = rebootRequired;
            }

            // Written on every attempt that passes the guards; the early returns above leave both
            // flags as they were.
            m_updateDone = success;

            return success;
        }

        private NodeVersion GetNodeVersion(string fileName)
        {
            // Valid comes from the file helper's check on its own, separate from whether a version
            // could be read.
            var nodeVersion = new NodeVersion()
            {
                ComponentName = Name,
                FileName = fileName,
                FileVersion = GetVersionFromFile(fileName),
                Valid = m_fileHelper.CheckFile(fileName),
            };

            return nodeVersion;
        }

        private string DetermineAvailableVersion()
        {
            try
            {
                // If CheckManifest throws, the version becomes unknown, which
                // DetermineCurrentStatus maps to RequiresManualUpdate.
                m_fileHelper.CheckManifest();
                // Assigns the property directly as well; RefreshState then assigns the same
                // returned value again.
                AvailableVersion = GetVersionFromFile($@"{m_driverDir}{m_fileName}.sys");
            }
            catch
            {
                AvailableVersion = "unknown";
            }
            return AvailableVersion;
        }

        private string DetermineInstalledVersion()
        {
            string version;
            var loaded = false;
            try
            {
                // GetDriverVersion reports through loaded whether the driver is present; a version
                // read while loaded is false is discarded below.
                version = m_driverHelper.GetDriverVersion(out loaded).ToString();
            }
            catch
            {
                version = "missing";
            }

            // missing is the one unparsable value that DetermineCurrentStatus treats as
            // installable, so both an exception and an unloaded driver map to it.
            if (!loaded)
            {
                version = "missing";
            }

            return version;
        }

        private static UpdateStatus DetermineCurrentStatus(string installedVersion, string availableVersion, bool forceUpdate, bool updateDone)
        {
            Version avVersion;
            try
            {
                avVersion = new Version(availableVersion);
            }
            catch
            {
                return UpdateStatus.RequiresManualUpdate;
            }

            Version insVersion;
            try
            {
                insVersion = new Version(installedVersion);
            }
            catch
            {
                // Leap of faith, if we updated then we are done
                if (updateDone)
                {
                    return UpdateStatus.UpToDate;
                }

                // Any other unparsable installed text, such as unknown, is left for manual action.
                return installedVersion == "missing" ? UpdateStatus.SafeUpdatePossible : UpdateStatus.RequiresManualUpdate;
            }

            if ((insVersion >= avVersion) && !forceUpdate)
            {
                return UpdateStatus.UpToDate;
            }

            // if we already did update, then we are done
            if (updateDone)
            {
                return UpdateStatus.UpToDate;
            }

            return UpdateStatus.SafeUpdatePossible;
        }

        /// <summary>
        /// Return parsed C# assembly version from file properties
        /// </summary>
        /// <param name="fileName">File name for the driver file where we want to get the version</param>
        /// <returns>File version properties of the driver file</returns>
        protected string GetVersionFromFile(string fileName)
        {
            try
            {
                // The name is resolved through the bundle helper before reading, and a failure in
                // either step yields unknown.
                var filePath = m_fileHelper.GetFilePath(fileName);
                return m_fileHelper.GetAssemblyVersion(filePath);
            }
            catch
            {
                const string unknown = "unknown";
                return unknown;
            }
        }

        /// <summary>
        /// Every line is prefixed with the driver base name; with no LogStream set, output goes to
        /// the console.
        /// </summary>
        protected void Log(string format, params object[] args)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_fileName + @": " + string.Format(format, args));
            }
            else
            {
                Console.WriteLine(m_fileName + @": " + string.Format(format, args));
            }
        }

        /// <summary>
        /// Takes the message as it is, so braces in it are not read as format placeholders.
        /// </summary>
        protected void Log(string message)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_fileName + @": " + message);
            }
            else
            {
                Console.WriteLine(m_fileName + @": " + message);
            }
        }
    }
}
