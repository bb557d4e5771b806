using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using static Lantedor.Updater.Shared.Constants;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging.Serialization;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Lantedor.Updater.Handlers.Deployer
{
    /// <summary>
    /// Monitors the upgrade progress.
    /// </summary>
    public sealed class UpgradeStatusMonitor : IDisposable
    {
        private static readonly TimeSpan ReadInterval = TimeSpan.FromSeconds(5);

        private readonly ICacheLocator m_cacheLocator;
        private readonly object m_watcherSyncRoot = new object();
        private readonly Timer m_statusFileReadTimer;
        private readonly string m_statusPath;
        private bool m_disposed;
        private string m_statusFile;

        /// <summary>
        /// Gets a value indicating whether upgrade is in progress, i.e. the
        /// status file still exists.
        /// </summary>
        /// <value>
        /// <see langword="true" /> if the status file exists; otherwise, <see langword="false" />.
        /// </value>
        public bool IsUpgrading
        {
            get
            {
                var isUpgrading = false;
                lock (m_watcherSyncRoot)
                {
                    isUpgrading = !string.IsNullOrEmpty(m_statusFile);
                }
                return isUpgrading;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeStatusMonitor" /> class.
        /// </summary>
        /// <param name="cacheLocator">A cache locator instance.</param>
        /// <exception cref="System.ArgumentNullException">If provided cache locator is invalid.</exception>
        public UpgradeStatusMonitor(ICacheLocator cacheLocator)
        {
            if (cacheLocator == null)
            {
                throw new ArgumentNullException("cacheLocator");
            }
            m_cacheLocator = cacheLocator;
            m_statusPath = Path.Combine(m_cacheLocator.DataPath, Shared.Constants.UpgradeStatus.StatusFolder);
            if (!Directory.Exists(m_statusPath))
            {
                Directory.CreateDirectory(m_statusPath);
            }

            m_statusFileReadTimer = new Timer(OnTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }


        /// <summary>
        /// Occurs when the status of the upgrade has changed.
        /// </summary>
        public event EventHandler<UpgradeStatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// Checks if provided folder contains an upgrade in progress.
        /// </summary>
        /// <param name="dataPath">Data path.</param>
        /// <param name="checkStatusFileContent">If <c>true</c>, only a status file containing the Busy status
        /// is considered an existing upgrade; otherwise any status file is.</param>
        /// <returns><c>true</c> if an existing upgrade was found, <c>false</c> if there is no existing upgrade
        /// under provided folder.</returns>
        public static bool HasExistingUpgrade(string dataPath, bool checkStatusFileContent)
        {
            var statusFolderPath = Path.Combine(dataPath, Shared.Constants.UpgradeStatus.StatusFolder);
            if (!Directory.Exists(statusFolderPath))
                return false;

            var statusFiles = Directory.GetFiles(statusFolderPath,
                                                 string.Format("*{0}",
                                                               Shared.Constants.UpgradeStatus.StatusExtension));
            if (statusFiles.Length == 0)
                return false;

            if (!checkStatusFileContent)
                return true;

            // The status file should contain the Busy status (thus ignore completed or error)
            foreach (var statusFile in statusFiles)
            {
                var statusValue = ReadStatusUnprotected(statusFile);
                if (statusValue == UpgradeStatus.Busy)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Cancels the ongoing upgrade by removing status and context files.
        /// </summary>
        public void CancelUpgrade(Shared.Communication.DataContracts.Host host)
        {
            DeleteFiles(host);
            ClearMonitoring();
        }

        /// <summary>
        /// Determines whether there is an existing upgrade status file.
        /// </summary>        
        public bool HasExistingUpgradeStatusFile()
        {
            return HasExistingUpgrade(m_cacheLocator.DataPath, checkStatusFileContent: false);

        }

        /// <summary>
        /// Looks if there is an existing upgrade in progress.
        /// </summary>
        /// <returns><c>true</c> if an existing upgrade was found, <c>false</c> if there is no existing upgrade.</returns>
        public bool LookForExistingUpgrade()
        {
            // Check if we already are upgrading
            var statusFiles = Directory.GetFiles(m_statusPath,
                                                 string.Format("*{0}",
                                                               Shared.Constants.UpgradeStatus.StatusExtension));
            foreach (var statusFile in statusFiles)
            {
                if (CheckForUpgradeCompletion(statusFile))
                {
                    InitiateMonitoring(statusFile);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the status.
        /// </summary>
        /// <param name="statusFile">The status file.</param>
        /// <returns>Status found in the file</returns>
        public UpgradeStatus ReadStatus(string statusFile)
        {
            UpgradeStatus status;
            lock (m_watcherSyncRoot)
            {
                status = ReadStatusUnprotected(statusFile);
            }
            return status;
        }

        /// <summary>
        /// Reads the status.
        /// </summary>
        /// <param name="statusFile">The status file.</param>
        /// <returns>Status found in the file</returns>
        public static UpgradeStatus ReadStatusUnprotected(string statusFile)
        {
            if (string.IsNullOrEmpty(statusFile))
            {
                // Might occur due to race conditions, but technically, the file
                // didn't exist, which means it's completed.
                return UpgradeStatus.Completed;
            }

            string fileContent;
            using (var reader = new StreamReader(statusFile))
            {
                fileContent = reader.ReadLine();
            }

            return UpgradeStatusConverter.ToUpgradeStatus(fileContent);
        }

        /// <summary>
        /// Starts the upgrade.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="manifest">The manifest.</param>
        /// <param name="requestId">The request id of the upgrade.</param>
        /// <exception cref="Exception"></exception>
        public string StartUpgrade(Shared.Communication.DataContracts.Host host, Manifest manifest, Guid requestId)
        {
            try
            {
                CreateFiles(host, manifest, requestId);
                var statusFile = BuildStatusFilePath(host);
                InitiateMonitoring(statusFile);
                return statusFile;
            }
            catch
            {
                CancelUpgrade(host);
                throw;
            }
        }

        private static string CleanName(Shared.Communication.DataContracts.Host host)
        {
            var invalids = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
            var cleanName = host.Name;
            foreach (var c in invalids)
            {
                cleanName = cleanName.Replace(c.ToString(), string.Empty).Replace(" ", "_");
            }
            return cleanName;
        }

        private string BuildContextFilePath(Shared.Communication.DataContracts.Host host)
        {
            var contextFileName = string.Format("{0}{1}", CleanName(host),
                                                Shared.Constants.UpgradeStatus.ContextExtension);
            return Path.Combine(m_statusPath, contextFileName);
        }

        private string BuildStatusFilePath(Shared.Communication.DataContracts.Host host)
        {
            var statusFileName = string.Format("{0}{1}", CleanName(host),
                                               Shared.Constants.UpgradeStatus.StatusExtension);
            return Path.Combine(m_statusPath, statusFileName);
        }

        private bool CheckForUpgradeCompletion(string statusFile)
        {
            UpgradeStatus upgradeStatus;
            lock (m_watcherSyncRoot)
            {
                try
                {
                    if (!File.Exists(statusFile))
                    {
                        // This normally shouldn't happen, if it does then there is an error in the logic
                        Logger.Instance.WriteWarning(string.Format("The file '{0}' disappeared. Will stop monitoring it.",
                                                                   statusFile));
                        ClearMonitoring();
                        return false;
                    }

                    upgradeStatus = ReadStatus(statusFile);
                    if (upgradeStatus != UpgradeStatus.Busy)
                    {
                        CompleteUpgrade(statusFile, upgradeStatus);
                        return false;
                    }

                    InitiateMonitoring(statusFile);
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteError(e);
                    InitiateMonitoring(statusFile);
                }
            }
            return true;
        }

        private void ClearMonitoring()
        {
            lock (m_watcherSyncRoot)
            {
                m_statusFile = string.Empty;
            }
        }

        private void CompleteUpgrade(string statusFile, UpgradeStatus upgradeStatus)
        {
            // The status file doesn't have the same name as the context file, so create the proper name
            var statusFileName = Path.GetFileNameWithoutExtension(statusFile);
            var contextFile = Path.Combine(m_statusPath, statusFileName + Shared.Constants.UpgradeStatus.ContextExtension);
            if (!File.Exists(contextFile))
            {
                // The context file disappeared but we completed the upgrade, we can't signal the event
                File.Delete(statusFile);
                ClearMonitoring();
                return;
            }

            // Parse the file to see what we need to signal
            Shared.Communication.DataContracts.Host host;
            Manifest manifest;
            var requestId = Guid.Empty;
            using (var reader = XmlReader.Create(contextFile))
            {
                do
                {
                    // Skip to context element
                } while (reader.LocalName != UpgradeContextFile.ContextElementName && reader.Read());

                // Extract its id
                var requestIdString = reader.GetAttribute(UpgradeContextFile.RequestIdAttributeName);
                if (!string.IsNullOrEmpty(requestIdString))
                {
                    requestId = new Guid(requestIdString);
                }

                // Move back to the element and read the host
                reader.MoveToElement();
                host = XmlMessageSerializers.ReadXmlHost(reader);
                manifest = XmlMessageSerializers.ReadXmlManifest(reader);
            }

            var upgradeStatusChangedEventArgs = new UpgradeStatusChangedEventArgs
            {
                RequestId = requestId,
                Host = host,
                Metadata = manifest.Metadata,
                UpgradeStatus = upgradeStatus,
            };

            // Done! We copy the .version file if the upgrade went well
            if (upgradeStatus == UpgradeStatus.Completed
                && manifest.Metadata.ApplicationType != Shared.Enumerations.ApplicationType.SharpOS)
            {
                CopyApplicationVersion(host, manifest);
            }

            // Send the event
            RaiseStatusChanged(upgradeStatusChangedEventArgs);

            if (upgradeStatusChangedEventArgs.Canceled)
            {
                Logger.Instance.WriteWarning(
                    "Detected error during status changed event.");
            }

            try
            {
                // Cleanup the files
                Logger.Instance.WriteInfo("Removing status and context files.");
                File.Delete(statusFile);
                File.Delete(contextFile);

                // Delete the cached folder of the Sharp OS version
                if (upgradeStatus == UpgradeStatus.Completed
                    && manifest.Metadata.ApplicationType == Shared.Enumerations.ApplicationType.SharpOS)
                {
                    var pathToCachedSharpOS = Path.Combine(m_cacheLocator.SharpOSFolder,
                                                           manifest.Metadata.ApplicationVersion);
                    try
                    {
                        var message = string.Format("Deleting folder '{0}/{1}'...", manifest.Metadata.ApplicationType,
                                                    manifest.Metadata.ApplicationVersion);
                        Logger.Instance.WriteInfo(message);

                        if (!IsInsideFolder(pathToCachedSharpOS, m_cacheLocator.SharpOSFolder))
                        {
                            throw new InvalidOperationException("The folder lies outside the Sharp OS cache folder");
                        }

                        // Delete data in cache so that it doesn't accumulate forever.
                        var directoryInfo = new DirectoryInfo(pathToCachedSharpOS);
                        directoryInfo.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteWarning(string.Format("Unable to delete data in folder '{0}/{1}': {2}.",
                                                                   manifest.Metadata.ApplicationType,
                                                                   manifest.Metadata.ApplicationVersion, ex.Message));
                    }
                }

                // Done to remove monitoring
                ClearMonitoring();
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteError("Could not remove status and context files: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the version file of the upgraded application from the cache to its installation folder.
        /// </summary>        
        /// <param name="host"></param>
        /// <param name="manifest"></param>
        private void CopyApplicationVersion(Shared.Communication.DataContracts.Host host, Manifest manifest)
        {
            var cachedFilePath = m_cacheLocator.GetPath(manifest.Metadata.ApplicationType, manifest.Metadata.ApplicationVersion);
            var application = host.GetApplication(manifest);
            var installationPath = application.InstallationPath;
            if (string.IsNullOrEmpty(installationPath))
            {
                installationPath = m_cacheLocator.DataPath;
            }

            var versionFile = manifest.Files.FirstOrDefault(u => u.IsUpgradeVersionFile);
            if (versionFile == null)
            {
                Logger.Instance.WriteError($"Unable to find *.version file in manifest.");
                return;
            }

            try
            {
                var cachedFile = Path.Combine(cachedFilePath, versionFile.RelativeFilePath);
                var output = Path.Combine(installationPath, versionFile.Name);
                if (!IsInsideFolder(cachedFile, cachedFilePath) || !IsInsideFolder(output, installationPath))
                {
                    Logger.Instance.WriteError(string.Format("Version file '{0}' lies outside its folder.",
                                                             versionFile.RelativeFilePath));
                    return;
                }
                File.Copy(cachedFile, output, true);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(e);
            }
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private void CreateContextFile(Shared.Communication.DataContracts.Host host, Manifest manifest, Guid requestId)
        {
            var contextFile = BuildContextFilePath(host);

            using (var writer = XmlWriter.Create(contextFile))
            {
                writer.WriteStartElement(UpgradeContextFile.ContextElementName);
                writer.WriteAttributeString(UpgradeContextFile.RequestIdAttributeName, requestId.ToString());
                XmlMessageSerializers.WriteXmlHost(writer, host);
                XmlMessageSerializers.WriteXmlManifest(writer, manifest);
                writer.WriteEndElement();
            }
        }

        private void CreateFiles(Shared.Communication.DataContracts.Host host, Manifest manifest, Guid requestId)
        {
            CreateStatusFile(host);
            CreateContextFile(host, manifest, requestId);
        }

        private void CreateStatusFile(Shared.Communication.DataContracts.Host host)
        {
            var statusFile = BuildStatusFilePath(host);

            using (var writer = new StreamWriter(statusFile))
            {
                writer.WriteLine(UpgradeStatusConverter.ToString(UpgradeStatus.Busy));
            }
        }

        private void DeleteContextFile(Shared.Communication.DataContracts.Host host)
        {
            var contextFile = BuildContextFilePath(host);

            if (File.Exists(contextFile))
            {
                File.Delete(contextFile);
            }
        }

        private void DeleteFiles(Shared.Communication.DataContracts.Host host)
        {
            DeleteStatusFile(host);
            DeleteContextFile(host);
        }

        private void DeleteStatusFile(Shared.Communication.DataContracts.Host host)
        {
            var statusFile = BuildStatusFilePath(host);

            if (File.Exists(statusFile))
            {
                File.Delete(statusFile);
            }
        }

        private void InitiateMonitoring(string file)
        {
            lock (m_watcherSyncRoot)
            {
                m_statusFile = file;
                m_statusFileReadTimer.Change(ReadInterval, TimeSpan.FromMilliseconds(-1));
            }
        }

        private void OnTimerElapsed(object state)
        {
            try
            {
                CheckForUpgradeCompletion(m_statusFile);
            }
            catch (ObjectDisposedException) // Thrown when m_statusFileReadTimer is disposed. This occurs because it's used after the lock is released.
            {
                // Nothing to do here...
            }
        }

        private void RaiseStatusChanged(UpgradeStatusChangedEventArgs e)
        {
            var evt = StatusChanged;
            if (evt != null)
            {
                evt(this, e);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources.
        /// </summary>
        /// <exception cref="System.ObjectDisposedException">If event raised for a disposed instance.
        /// </exception>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources;
        /// <c>false</c> to release only unmanaged resources
        /// </param>
        /// <exception cref="System.ObjectDisposedException">If event raised for a disposed instance. Observed when disposing is
        /// <c>false</c>.</exception>
        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            m_disposed = true;
            if (!disposing)
                return;

            ClearMonitoring();
            m_statusFileReadTimer.Dispose();
        }

        #endregion
    }
}
