/*
 * Updates the frame grabber FPGA image stored in the card's NOR flash, which the card loads on
 * restart. The constructor resolves the bundled image from the manifest section named after this
 * class. It fixes the available version once, from the image header or else from a manifest
 * constant. RefreshState compares that version with the one read from the running FPGA and sets
 * CurrentStatus. PerformUpdate then erases, writes and verifies the flash through UpdateFlash.
 * After a successful write, RefreshState reports the flashed version as installed, because the new
 * image only loads on restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lantedor.Sharp.Firmware.Helpers;
using FpgaBinHeaderWriter;
using FpgaFlashInterface;
using EvoInterfaceControl;

namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Updater for the Frame grabber FPGA.
    /// It will update the memory on the card that will grant a new image on restart
    /// </summary>
    /// <inheritdoc />
    internal class EvoFpgaUpdater : IComponentUpdater
    {
        private const int BufferSize = 32768;
        private readonly BundledFileHelper m_fileHelper;

        private readonly string m_firmwareFileName;

        /// <summary>
        /// Version of the bundled image, fixed at construction; DetermineAvailableVersion returns
        /// it only while the manifest check passes.
        /// </summary>
        private readonly string m_firmwareVersion;

        private readonly string m_logPrefix;

        private ILogStream m_logStream;

        /// <summary>
        /// Set by PerformUpdate and read by RefreshState, so a flashed image not yet loaded is
        /// shown as installed; only success changes m_rebootRequired.
        /// </summary>
        private bool m_updateDone;
        private bool m_rebootRequired;

        /// <inheritdoc />
        public string AvailableVersion { get; private set; }
        /// <inheritdoc />
        public UpdateStatus CurrentStatus { get; private set; }
        /// <inheritdoc />
        public InputParameters InputParameter { get; set; }
        /// <inheritdoc />
        public string InstalledVersion { get; private set; }
        /// <inheritdoc />
        public ILogStream LogStream { get => m_logStream; set { m_logStream = value; m_fileHelper.LogStream = value; } }
        /// <inheritdoc />
        public string Name => "Lantedor SharpV - FPGA";

        public int PercentDone { get; private set; }

        public EvoFpgaUpdater()
        {
            // The class name serves as both the manifest key and the log prefix.
            m_logPrefix = typeof(EvoFpgaUpdater).Name;

            // Load firmware information
            var manifestParser = new ManifestXmlParser();
            var fpgaFiles = manifestParser.LoadFilesFromManifest(m_logPrefix);
            var firmwareInfos = manifestParser.LoadConstantsFromManifest(m_logPrefix);

            m_fileHelper = new BundledFileHelper(fpgaFiles) { LogPrefix = m_logPrefix };
            
            
            // TryGetValue leaves the name null when the manifest lacks this constant.
            firmwareInfos.TryGetValue("FirmwareFileName", out m_firmwareFileName);

            // Get firmware version from binary header
            var path = m_fileHelper.GetFilePath(m_firmwareFileName);
            var fpgaHeaderController = new FpgaHeaderController(path);

            // The header version takes priority, and its dotted form is what
            // DetermineCurrentStatus later parses; the first output value is discarded.
            if (fpgaHeaderController.GetFpgaData(out uint _, out Version fpgaDescriptor))
            {
                m_firmwareVersion = fpgaDescriptor.ToString();
                return;
            }
            
            // Falls back to the manifest constant. These Log calls reach the console, since
            // LogStream can only be set after construction.
            if (firmwareInfos.TryGetValue("FirmwareVersion", out m_firmwareVersion))
            {
                Log("Failed to read header data. Using XML to get FPGA Version");
                return;
            }

            Log("Failed to read FPGA Version from binary Header and XML");
            // With no version at all there is nothing to compare against, so construction fails
            // outright.
            throw new Exception("[EvoFpgaUpdater] Could not read FPGA version");
        }

        /// <inheritdoc />
        public List<NodeVersion> ListAvailableFileVersions()
        {
            var lstVersion = new List<NodeVersion>();
            // Reports the cached version instead of reading the file again, with validity taken
            // from the file helper's check.
            var fileVersion = new NodeVersion()
            {
                ComponentName = Name,
                FileName = m_firmwareFileName,
                FileVersion = m_firmwareVersion,
                Valid = m_fileHelper.CheckFile(m_firmwareFileName)
            };

            lstVersion.Add(fileVersion);
            return lstVersion;
        }

        /// <inheritdoc />
        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            // A flash attempt sets both values from the result of UpdateFlash, and an exception
            // clears both.
            var success = true;
            rebootRequired = true;

            // RefreshState must have run, and the status must be one of the two update-possible
            // states.
            if (InstalledVersion == null || AvailableVersion == null)
            {
                success = false;
            }
            else if (CurrentStatus != UpdateStatus.SafeUpdatePossible && CurrentStatus != UpdateStatus.UnsafeUpdatePossible)
            {
                success = false;
            }
            else
            {
                try
                {
                    var firmwarePath = m_fileHelper.GetFilePath(m_firmwareFileName);
                    success = UpdateFlash(firmwarePath);
                    // A verified write only takes effect on restart, so the reboot flag simply
                    // follows success.
                    rebootRequired = success;
                }
                catch (Exception ex)
                {
                    // An exception from the flash stream or the firmware file is logged by message
                    // only and counted as failure.
                    Log(ex.Message);
                    rebootRequired = false;
                    success = false;
                }
            }

            Log("Update {0}", success ? "successful" : "failed");

            if (success)
            {
                m_rebootRequired = rebootRequired;
            }

            m_updateDone = success;

            return success;
        }

        /// <inheritdoc />
        public void RefreshState(bool forceUpdate)
        {
            // Determine available firmware version
            AvailableVersion = DetermineAvailableVersion();

            // If we just did an update, we assume the next available firmware is was currently loaded.
            // Therefore, for use in the GUI, the installed version is set to be equal to the available version
            if (m_updateDone && m_rebootRequired)
            {
                // The flashed image is shown as installed until the card restarts.
                // DetermineCurrentStatus then returns UpToDate, unless the available version is
                // unknown.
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

        /// <summary>
        /// Flash the current firmware file to the memory NOR
        /// </summary>
        /// <param name="firmwarePath">path to firmware file</param>
        public bool UpdateFlash(string firmwarePath)
        {
            bool result;

            // The whole chip is erased before any byte is written; the copy and the compare below
            // both start at offset 0 of flash and file.
            using (var flashStream = new NorFlashStream())
            {
                Log("Erasing chip");
                flashStream.EraseChip();

                using (var inStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read))
                {
                    var streamHelper = new StreamHelper(m_logStream, m_logPrefix);
                    Log("Writing to flash");
                    inStream.Seek(0, SeekOrigin.Begin);
                    flashStream.Seek(0, SeekOrigin.Begin);
                    // Copies exactly the file length, reporting progress through the stream
                    // helper.
                    streamHelper.CopyStreamsWithStatus(inStream, flashStream, (int)inStream.Length);

                    Log("Verifying data");
                    inStream.Seek(0, SeekOrigin.Begin);
                    flashStream.Seek(0, SeekOrigin.Begin);
                    // Progress is reset between the copy pass and the compare pass.
                    streamHelper.ResetProgress();
                    // Both streams were rewound, so the compare reads back the same byte range
                    // that was written; its result is what PerformUpdate receives.
                    result = streamHelper.CompareStreamsWithStatus(inStream, flashStream, (int)inStream.Length);
                    Log(result ? "Verification succeeded" : "Verification failed");
                }
            }

            return result;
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

        private static string DetermineInstalledVersion()
        {
            try
            {
                // Reads the version from the running FPGA; any exception becomes missing, which
                // DetermineCurrentStatus treats as installable.
                var version = FpgaMonitoring.GetFpgaVersion(false);
                return version.ToString();
            }
            catch
            {
                const string missing = "missing";
                return missing;
            }
        }

        private string DetermineAvailableVersion()
        {
            try
            {
                // If the manifest check throws, unknown is returned and the status becomes
                // RequiresManualUpdate.
                m_fileHelper.CheckManifest();
                return m_firmwareVersion;
            }
            catch
            {
                const string unknown = "unknown";
                return unknown;
            }
        }

        /// <summary>
        /// The prefix is the class name; with no LogStream set, the console is used.
        /// </summary>
        private void Log(string format, params object[] args)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_logPrefix + @": " + string.Format(format, args));
            }
            else
            {
                Console.WriteLine(m_logPrefix + @": " + string.Format(format, args));
            }
        }

        private void Log(string message)
        {
            if (m_logStream != null)
            {
                m_logStream.WriteLine(m_logPrefix + @": " + message);
            }
            else
            {
                Console.WriteLine(m_logPrefix + @": " + message);
            }
        }
    }
}
