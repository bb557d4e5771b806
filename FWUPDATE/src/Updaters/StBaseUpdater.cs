/*
 * Flashes firmware into a CMU or PMU STM32 microcontroller through its serial bootloader. A
 * subclass constructor picks the target in m_mcuTarget and supplies m_firmwareIdSignature, the
 * regex that finds the version text inside the bundled binary. Before that, the base constructor
 * has loaded the manifest section named after the subclass. RefreshState compares the embedded
 * version with the one the running firmware reports. PerformUpdate enters boot mode, then erases,
 * writes and verifies flash. No state is kept between calls, so the next refresh reads the new
 * version from the device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CmuInterfaceControl;
using Lantedor.Sharp.Firmware.Helpers;
using StBoot;

namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Baseline updater class for both STM microcontrollers.
    /// </summary>
    /// <inheritdoc />
    internal abstract class StBaseUpdater : IComponentUpdater
    {
        private readonly BundledFileHelper m_fileHelper;

        private readonly string m_firmwareFileName;

        private readonly string m_logPrefix;

        private ILogStream m_logStream;

        /// <summary>
        /// Picks the boot mode target, the flash start address and the erase method in
        /// PerformUpdate; assigned by the subclass constructor.
        /// </summary>
        protected McuTarget m_mcuTarget;

        /// <summary>
        /// Should be of format: Group(1) = Raw version number, Group(2) = Build number, Group(3) = optional unstable marker
        /// </summary>
        protected string m_firmwareIdSignature;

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
        public string Name { get; protected set; }

        protected StBaseUpdater()
        {
            // The subclass type name, such as PmuUpdater, is both the manifest key and the log
            // prefix.
            m_logPrefix = GetType().Name;

            // Load firmware information
            var manifestParser = new ManifestXmlParser();
            var firmwareFiles = manifestParser.LoadFilesFromManifest(m_logPrefix);
            var firmwareInfos = manifestParser.LoadConstantsFromManifest(m_logPrefix);

            // TryGetValue leaves the name null when the manifest lacks this constant.
            firmwareInfos.TryGetValue("FirmwareFileName", out m_firmwareFileName);

            m_fileHelper = new BundledFileHelper(firmwareFiles) { LogPrefix = m_logPrefix };
        }

        /// <inheritdoc />
        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            // success stays true only if verification passes; this method never sets
            // rebootRequired to true.
            var success = true;
            rebootRequired = false;

            if (InstalledVersion == null || AvailableVersion == null)
            {
                return false;
            }

            if (CurrentStatus != UpdateStatus.SafeUpdatePossible && CurrentStatus != UpdateStatus.UnsafeUpdatePossible)
            {
                return false;
            }

            Log("Starting {0} update", Name);

            // Get firmware path
            var firmwarePath = m_fileHelper.GetFilePath(m_firmwareFileName);

            Log("Using firmware file at {0}", firmwarePath);
            Log("Entering boot mode");

            var firmwareController = new FirmwareController();

            // Enter boot mode
            var bootMode = firmwareController.EnterBootMode(m_mcuTarget);

            // If boot mode cannot be entered, the else branch still calls ExitBootMode before
            // failing.
            if (bootMode)
            {
                // The bootloader talks over the serial port stream that the controller provides.
                var bootloader = new StBootloader(firmwareController.GetBootloaderSerialPortStream(), true);

                try
                {
                    // Open firmware
                    using (var firmwareStream = new FileStream(firmwarePath, FileMode.Open, FileAccess.Read))
                    {
                        // CMU and PMU applications start at different flash addresses, and the
                        // flash stream is bound to the chosen one.
                        var appStartAddress = m_mcuTarget == McuTarget.Cmu ? StBootloader.Stm32CmuAppStartAddress : StBootloader.Stm32PmuAppStartAddress;
                        using (var flashStream = new StFlashStream(bootloader, appStartAddress))
                        {
                            flashStream.Open();

                            // Erase flash
                            Log("Erasing flash");
                            // For the CMU, only the range of the firmware length is erased from
                            // the start address; the PMU gets a global erase.
                            if (m_mcuTarget == McuTarget.Cmu)
                            {
                                flashStream.Seek(0, SeekOrigin.Begin);
                                flashStream.Erase((int)firmwareStream.Length);
                            }
                            else
                            {
                                bootloader.EraseGlobal();
                            }

                            var streamHelper = new StreamHelper(m_logStream, m_logPrefix);

                            
                            // Write flash
                            Log("Writing flash");
                            
                            firmwareStream.Seek(0, SeekOrigin.Begin);
                            flashStream.Seek(0, SeekOrigin.Begin);
                            // Copies exactly the file length, which is cast to int.
                            streamHelper.CopyStreamsWithStatus(firmwareStream, flashStream, (int)firmwareStream.Length);

                            // Verify data
                            Log("Verifying flash");

                            firmwareStream.Seek(0, SeekOrigin.Begin);
                            flashStream.Seek(0, SeekOrigin.Begin);
                            // The flash stream length is set to the file length before the compare
                            // pass, which also reads exactly that many bytes.
                            flashStream.SetLength(firmwareStream.Length);
                            streamHelper.ResetProgress();
                            // A mismatch leaves success false but does not throw, so the PMU jump
                            // and the boot mode exit below still run.
                            success = streamHelper.CompareStreamsWithStatus(firmwareStream, flashStream, (int)firmwareStream.Length);

                            Log(success ? "Verification succeeded" : "Verification failed");
                        }
                    }

                    // Give jump instruction to PMU
                    if (m_mcuTarget == McuTarget.Pmu)
                    {
                        // Only the PMU is told to jump to its application start; the CMU is left
                        // to ExitBootMode.
                        bootloader.Go(StBootloader.Stm32PmuAppStartAddress);
                    }
                }
                catch (Exception ex)
                {
                    Log("Can't flash firmware: {0}", ex.Message);
                    success = false;
                }
                finally
                {
                    // Exit boot mode
                    Log("Disabling hardware boot mode");
                    // Runs after success, failed verification and exceptions alike, before the
                    // bootloader is cleaned up.
                    firmwareController.ExitBootMode(m_mcuTarget);

                    // Close serial port after jumping back to normal mode
                    bootloader.Cleanup();
                }
            }
            else
            {
                Log("Failed to enter boot mode");
                firmwareController.ExitBootMode(m_mcuTarget);
                success = false;
            }

            return success;
        }

        /// <inheritdoc />
        public void RefreshState(bool forceUpdate)
        {
            // Determine available firmware version
            AvailableVersion = DetermineAvailableVersion();

            // Determine installed firmware version
            InstalledVersion = DetermineInstalledVersion();

            // Determine current status
            CurrentStatus = DetermineCurrentStatus(InstalledVersion, AvailableVersion, forceUpdate);

            // Printout refreshed info
            Log($"AvailableVersion = {AvailableVersion}");
            Log($"InstalledVersion = {InstalledVersion}");
            Log($"CurrentStatus = {CurrentStatus}");
        }

        /// <inheritdoc />
        public List<NodeVersion> ListAvailableFileVersions()
        {
            List<NodeVersion> lstVersion = new List<NodeVersion>();
            // Reports the bundled firmware with the version parsed from its embedded signature, or
            // unknown.
            NodeVersion version = GetNodeVersion(m_firmwareFileName);

            lstVersion.Add(version);
            return lstVersion;
        }
        
        /// <summary>
        /// Return firmware version parsed from the version signature embedded in the file
        /// </summary>
        /// <param name="filePath">File to scan for version information</param>
        /// <returns>Firmware version found in the file</returns>
        protected string GetVersionFromFile(string filePath)
        {
            try
            {
                // The whole binary is decoded as text with the default encoding, so the regex can
                // find the readable version signature among the raw bytes.
                var firmwareFileSequence = File.ReadAllBytes(filePath);
                var firmwareFileId = Encoding.Default.GetString(firmwareFileSequence);
                return GetVersionFromId(firmwareFileId);
            }
            catch
            {
                // A read or match failure, including a missing signature, becomes unknown and
                // leads to RequiresManualUpdate.
                const string unknown = "unknown";
                return unknown;
            }
        }

        /// <summary>
        /// The prefix is the subclass name; with no LogStream set, the console is used.
        /// </summary>
        protected void Log(string format, params object[] args)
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

        protected void Log(string message)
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

        /// <summary>
        /// There is no updateDone input here. A missing install gives SafeUpdatePossible, as does
        /// an older one, and an unknown bundle gives RequiresManualUpdate. Equal or newer gives
        /// UpToDate unless forced.
        /// </summary>
        private static UpdateStatus DetermineCurrentStatus(string installedVersion, string availableVersion, bool forceUpdate)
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
                return installedVersion == "missing" ? UpdateStatus.SafeUpdatePossible : UpdateStatus.RequiresManualUpdate;
            }

            return (!(insVersion < avVersion) && !forceUpdate) ? UpdateStatus.UpToDate : UpdateStatus.SafeUpdatePossible;
        }

        private string GetVersionFromId(string id)
        {
            // The pattern comes from the subclass; its first three groups must be the version, the
            // build number and the optional unstable marker.
            var matchStr = m_firmwareIdSignature;
            var r = new Regex(matchStr);
            var m = r.Match(id);
            if (!m.Success)
            {
                // A missing signature throws, and GetVersionFromFile catches it.
                throw new Exception("Version signature not found");
            }

            // The build number should be 0 for stable versions and 1 for unstable versions, regardless of the string
            var modifiedBuildNum = m.Groups[3].Value == "UNSTABLE " ? "1" : "0";
            return m.Groups[1].Value + "." + m.Groups[2].Value + "." + modifiedBuildNum;
        }

        private string DetermineAvailableVersion()
        {
            try
            {
                m_fileHelper.CheckManifest();
                // Assigns the property directly as well; RefreshState assigns the returned value
                // again.
                AvailableVersion = GetVersionFromFile(m_fileHelper.GetFilePath(m_firmwareFileName));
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
            try
            {
                var firmwareController = new FirmwareController();

                // Asks the running firmware for its version; any exception becomes missing, which
                // DetermineCurrentStatus treats as installable.
                version = firmwareController.GetVersion(m_mcuTarget).ToString();
            }
            catch
            {
                version = "missing";
            }

            return version;
        }

        private NodeVersion GetNodeVersion(string fileName)
        {
            var nodeVersion = new NodeVersion()
            {
                ComponentName = Name,
                FileName = fileName,
                FileVersion = GetVersionFromFile(m_fileHelper.GetFilePath(fileName)),
                Valid = m_fileHelper.CheckFile(fileName),
            };

            return nodeVersion;
        }
    }
}
