namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Configuration;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Entities;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Handlers.Helpers;
    using Lantedor.Updater.Handlers.Services;
    using Lantedor.Updater.Shared.Threading;

    /// <summary>
    /// Performs local inventory of the host cache.
    /// </summary>
    internal sealed class LocalInventory : IDisposable
    {
        #region Private fields
        private readonly ICacheLocator m_cacheLocator;
        private readonly Host m_host;
        #endregion

        #region ctor
        public LocalInventory(Host host, ICacheLocator cacheLocator)
        {
            m_host = host;
            m_cacheLocator = cacheLocator;
        }
        #endregion

        #region IDisposable members
        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
        }

        private bool m_disposed;
        #endregion

        #region Public methods
        /// <summary>
        /// Perform the inventory the update files for the specified manifest
        /// </summary>
        /// <param name="manifest">Manifest to use as base for the inventory</param>
        /// <param name="asyncCallback">Completion routine</param>
        /// <param name="state">State</param>
        /// <returns>The async result</returns>
        public IAsyncResult BeginInventory(Manifest manifest, AsyncCallback asyncCallback, object state)
        {
            m_results = new InventoryResults();
            var inventoryAsyncResult = new AsyncResult(asyncCallback, state);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // notice capture of manifest and inventoryAsyncResult here
                DoInventory(manifest, inventoryAsyncResult);
            });

            return inventoryAsyncResult;
        }

        public InventoryResults DoInventory(Manifest manifest)
        {
            IAsyncResult asyncResult = BeginInventory(manifest, null, null);
            return EndInventory(asyncResult);
        }

        /// <summary>
        /// Wait until inventory completion and return the results.
        /// </summary>
        /// <param name="asyncResult">The async result of the earlier call to <see cref="BeginInventory"/></param>
        /// <returns>The result of the inventory as a <see cref="InventoryResults"/> object</returns>
        public InventoryResults EndInventory(IAsyncResult asyncResult)
        {
            // Wait until we are finish analysing the update files
            asyncResult.AsyncWaitHandle.WaitOne();
            return m_results;
        }
        #endregion

        #region Method
        private static IEnumerable<UpdateFile> FindDeployerOwnFilesOnly(Manifest manifest)
        {
            return manifest.Files.Where(f => f.IsPartOfUpgradeInfrastructure &&
                                             manifest.Metadata.UpdateType == UpdateType.Release).ToList();
        }

        private static IEnumerable<UpdateFile> FindUpdateFilesOnly(Manifest manifest)
        {
            return manifest.Files.Where(f => manifest.Metadata.UpdateType == UpdateType.Hotfix ||
                                             (f.IsPartOfUpgradeInfrastructure == false &&
                                             manifest.Metadata.UpdateType == UpdateType.Release)).ToList();
        }

        private static bool IsFileInCache(string filePathInCache, UpdateFile latestFile)
        {
            // Check if the version is latest in the cache
            return latestFile.IsFileValid(new FileInfo(filePathInCache));
        }

        private static string CombineWithinBase(string basePath, string relativePath)
        {
            string combinedPath = Path.Combine(basePath, relativePath);
            string fullBasePath = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (fullBasePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) == false)
            {
                fullBasePath += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(combinedPath);
            if (fullPath.StartsWith(fullBasePath, StringComparison.OrdinalIgnoreCase) == false)
            {
                throw new UnauthorizedAccessException($"Update file path '{relativePath}' is outside of its target folder.");
            }

            return combinedPath;
        }
        private void CopyUpToDateFilesForDeployer(Manifest manifest, OutdatedFiles outdatedFiles)
        {
            Application application = m_host.GetApplication(manifest);
            string cachePath = m_cacheLocator.GetPath(application);
            foreach (UpdateFile relativePath in outdatedFiles)
            {
                if (string.IsNullOrEmpty(application.InstallationPath) == false &&
                    outdatedFiles[relativePath] == OutdatedFiles.DownloadState.AlreadyUpToDate)
                {
                    var destinationFilePath = CombineWithinBase(cachePath, relativePath.RelativeFilePath);
                    var sourceFilePath = CombineWithinBase(application.InstallationPath, relativePath.RelativeFilePath);

                    string destinationDirectory = Path.GetDirectoryName(destinationFilePath);

                    if (string.IsNullOrEmpty(destinationDirectory) == false &&
                        Directory.Exists(destinationDirectory) == false)
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }


                    File.Copy(sourceFilePath, destinationFilePath, true);
                }
            }
        }
        // Do the actual inventory work, fills m_results with the proper result
        private void DoInventory(Manifest manifest, AsyncResult asyncResult)
        {
            var result = new InventoryResult(m_host) { Manifest = manifest };

            IEnumerable<UpdateFile> deployerOwnFilesToDownload = FindDeployerOwnFilesOnly(manifest);
            List<UpdateFile> filesToAnalyze = FindUpdateFilesOnly(manifest).ToList();

            // Inventory all the files
            var outdatedFiles = new OutdatedFiles(filesToAnalyze);

            try
            {
                ProcessUpdateFiles(manifest, outdatedFiles, filesToAnalyze);
                if (manifest.Metadata.UpdateType == UpdateType.Release)
                {
                    CopyUpToDateFilesForDeployer(manifest, outdatedFiles);
                    outdatedFiles.AddNotDownloadedFiles(deployerOwnFilesToDownload);
                }
                if (outdatedFiles.OutdatedCount == 0)
                {
                    Logger.Instance.WriteInfo($"No outdated files found.");
                }
                else
                {
                    Logger.Instance.WriteInfo(
                        $"{outdatedFiles.OutdatedCount} outdated files found: {outdatedFiles.NotDownloadedCount} of them need to be downloaded.");
                }
            }
            catch (IOException e)
            {
                Logger.Instance.WriteError(e);
                result.Succeeded = false;
                result.Failure = Shared.Enumerations.Failure.IOError;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(e);
                result.Succeeded = false;
                result.Failure = Shared.Enumerations.Failure.Unknown;
            }

            result.Files.Merge(outdatedFiles);

            m_results.AddResults(result);
            asyncResult.Complete();
        }

        private void ProcessUpdateFiles(Manifest manifest, OutdatedFiles outdatedFiles, IEnumerable<UpdateFile> updateFiles)
        {
            Application application = m_host.GetApplication(manifest);

            // Get the path specific to this host and application
            string cachePath = m_cacheLocator.GetPath(application);

            foreach (UpdateFile updateFile in updateFiles)
            {
                string filePathInCache = CombineWithinBase(cachePath, updateFile.RelativeFilePath);

                // Check if the version is latest in the cache
                bool isFileInCache = IsFileInCache(filePathInCache, updateFile);

                // Needed to manage two step upgrades
                if (manifest.Metadata.HasApplicationInstallationPath)
                {
                    var related = new FileInfo(CombineWithinBase(application.InstallationPath,
                                                                 updateFile.RelativeFilePath));

                    // Check if the version is already installed (the application can be installed in an alternate location)
                    if (updateFile.IsFileValid(related))
                    {
                        outdatedFiles.MarkAsUpToDate(updateFile);
                        continue;
                    }
                }

                if (isFileInCache)
                {
                    outdatedFiles.MarkAsDownloaded(updateFile);
                }
            }
        }
        #endregion

        #region
        private InventoryResults m_results;
        #endregion // fields
    }
}
