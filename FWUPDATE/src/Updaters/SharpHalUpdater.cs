/*
 * Installs the bundled HAL server files over the installed copy. The constructor loads this
 * class's manifest section for the file list and the name of the main assembly. RefreshState reads
 * the installed version and folder through SharpHalHelper and the available version from the
 * bundle, then sets CurrentStatus. PerformUpdate stops the service, replaces the files in that
 * folder and starts the service again. On success it also calls DeleteDeprecatedFiles for the
 * settings file. No record of past updates is kept, so each refresh reflects only what is
 * installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lantedor.Sharp.Firmware.Helpers;

namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Updater for the Lantedor Sharp driver
    /// </summary>
    internal class SharpHalUpdater : IComponentUpdater
    {
        /// <summary>
        /// File list from the manifest, also handed to the file helper.
        /// </summary>
        private readonly Dictionary<string, string> m_manifest;

        /// <summary>
        /// Name of the main assembly that gives the available version; it stays null if the
        /// manifest lacks the MainAssy constant.
        /// </summary>
        private readonly string m_mainAssy;
        private const string SettingsFileName = "Sharp.Hal.Server.exe.config";

        private readonly BundledFileHelper m_fileHelper;

        private readonly string m_logPrefix;

        private ILogStream m_logStream;

        /// <summary>
        /// Folder of the installed server, captured by RefreshState and used as the copy target; it
        /// is not updated when the installed version cannot be read.
        /// </summary>
        private string m_installedLocation;
        
        #region LOG

        // Temporary logging functions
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

        #endregion

        public SharpHalUpdater()
        {
            m_logPrefix = typeof(SharpHalUpdater).Name;
            var manifestParser = new ManifestXmlParser();
            m_manifest = manifestParser.LoadFilesFromManifest(m_logPrefix);
            var constants = manifestParser.LoadConstantsFromManifest(m_logPrefix);
            constants.TryGetValue("MainAssy", out m_mainAssy);
            m_fileHelper = new BundledFileHelper(m_manifest) { LogPrefix = m_logPrefix };
        }

        public string Name => "Lantedor Sharp - HAL";

        public ILogStream LogStream { get => m_logStream; set { m_logStream = value; m_fileHelper.LogStream = value; } }

        public string InstalledVersion { get; private set; }

        public string AvailableVersion { get; private set; }

        public UpdateStatus CurrentStatus { get; private set; }
        
        public InputParameters InputParameter { get; set; }

        public List<NodeVersion> ListAvailableFileVersions()
        {
            var lstVersion = new List<NodeVersion>();
            // Only the server executable is listed; GetNodeVersion has no catch, so a failure
            // reading its version reaches the caller.
            var fileVersion = GetNodeVersion("Sharp.Hal.Server.exe");

            lstVersion.Add(fileVersion);
            return lstVersion;
        }

        private NodeVersion GetNodeVersion(string fileName)
        {
            var nodeVersion = new NodeVersion();

            nodeVersion.ComponentName = Name;
            nodeVersion.FileName = fileName;
            nodeVersion.FileVersion = m_fileHelper.GetAssemblyVersion(m_fileHelper.GetFilePath(fileName));
            nodeVersion.Valid = m_fileHelper.CheckFile(fileName);

            return nodeVersion;
        }

        public void RefreshState(bool forceUpdate)
        {
            // Refresh installed version
            try
            {
                InstalledVersion = SharpHalHelper.Version;
                // The ?? keeps the folder non-null when GetDirectoryName returns null, as it does
                // for a root path.
                m_installedLocation = Path.GetDirectoryName(SharpHalHelper.Location) ?? "";
            }
            catch
            {
                // Here missing does not allow an update: DetermineCurrentStatus below turns it
                // into RequiresManualUpdate.
                InstalledVersion = "missing";
            }

            // Determine available version
            try
            {
                m_fileHelper.CheckManifest();
                AvailableVersion = m_fileHelper.GetAssemblyVersion(m_mainAssy);
            }
            catch
            {
                AvailableVersion = "unknown";
            }

            // Determine current status
            CurrentStatus = DetermineCurrentStatus(InstalledVersion, AvailableVersion, forceUpdate);

            // Printout refreshed info
            Log($"AvailableVersion = {AvailableVersion}");
            Log($"InstalledVersion = {InstalledVersion}");
            Log($"CurrentStatus = {CurrentStatus}");
        }

        /// <summary>
        /// Perform the update of the Lantedor Sharp Hal if required
        /// </summary>
        /// <param name="interactiveMode">Set to true if this update was from a human interaction</param>
        /// <param name="rebootRequired">Set to true if the OS need to be rebooted</param>
        /// <returns>True if the Sharp Hal could be updated</returns>
        public bool PerformUpdate(bool interactiveMode, out bool rebootRequired)
        {
            // No reboot is ever requested for the HAL.
            rebootRequired = false;

            // RefreshState must have run, and the status must allow an update.
            if (InstalledVersion == null || AvailableVersion == null)
            {
                return false;
            }

            if (CurrentStatus != UpdateStatus.SafeUpdatePossible && CurrentStatus != UpdateStatus.UnsafeUpdatePossible)
            {
                return false;
            }

            Log("Starting {0} update", "SharpHal");

            bool success;
            try
            {
                // Close Sharp Hal service if required
                SharpHalHelper.EnsureServiceStopped(m_logStream);

                // Copy Sharp Hal bin to sharp folder
                success = m_fileHelper.ReplaceAllFiles(m_installedLocation);

                // Open Sharp Hal service
                SharpHalHelper.EnsureServiceStarted(m_logStream);

                // The service is started again whether or not the copy succeeded; only the
                // settings file step depends on it.
                if (success)
                {
                    m_fileHelper.DeleteDeprecatedFiles(new List<string> { SettingsFileName }, m_installedLocation);
                }
            }
            catch (Exception ex)
            {
                // An exception from stopping, copying, starting or deleting is logged and reported
                // as failure; one thrown before EnsureServiceStarted skips the restart.
                Log("Can't control {0} ({1})", "SharpHal", ex.Message);
                success = false;
            }

            Log("Update {0}", success ? "successful" : "failed");

            return success;
        }

        private static UpdateStatus DetermineCurrentStatus(string installedVersion, string availableVersion, bool forceUpdate)
        {
            try
            {
                var insVersion = new Version(installedVersion);
                var avVersion = new Version(availableVersion);

                return (insVersion < avVersion) || forceUpdate ? UpdateStatus.SafeUpdatePossible : UpdateStatus.UpToDate;
            }
            catch
            {
                return UpdateStatus.RequiresManualUpdate;
            }
        }
    }
}
