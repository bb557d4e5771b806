/*
 * Runs provider file downloads asynchronously and maps each application type and version to a
 * folder path for cached files. BeginDownload builds a ProviderFilesDownloader bound to a new
 * AsyncResult, queues it on the thread pool and returns that AsyncResult to the caller. When the
 * downloader raises Completed, the callback stores its result in a shared dictionary keyed by that
 * AsyncResult and completes it. EndDownload waits on the handle, then takes the stored result out
 * of the dictionary. The constructor creates the cache folders up front, so downloads and path
 * lookups can rely on them existing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class ProviderDownloadManager : CacheLocator
    {
        #region Fields
        private readonly ProviderProxy m_providerProxy;
        /// <summary>
        /// Pending results keyed by the AsyncResult handed out by BeginDownload; written on
        /// completion and removed by EndDownload.
        /// </summary>
        private readonly Dictionary<IAsyncResult, DownloadResult> m_downloadResults = new Dictionary<IAsyncResult, DownloadResult>();
        #endregion

        #region Constructor

        public ProviderDownloadManager(ProviderProxy providerProxy)
            : base(UpdaterServiceConfiguration.DataPath)
        {
            // Runs after the base constructor has set DataPath, which the folder paths are built
            // from.
            InitializeCacheFolder();
            m_providerProxy = providerProxy;
        }
        #endregion

        #region Callbacks

        private void OnProviderFilesDownloaderCompleted(object sender, EventArgs e)
        {
            var downloader = sender as ProviderFilesDownloader;
            if (downloader == null)
            {
                return;
            }

            try
            {
                lock (m_downloadResults)
                {
                    // The lock is needed because this callback and EndDownload can run on
                    // different threads.
                    m_downloadResults[downloader.AsyncResult] = downloader.Result;
                }
                // The result is stored before Complete is called, so a caller woken by the handle
                // finds it in the dictionary.
                downloader.AsyncResult.Complete();
            }
            finally
            {
                // Unsubscribing and disposing sit in finally so that they still run if Complete
                // throws.
                downloader.Completed -= OnProviderFilesDownloaderCompleted;
                downloader.Dispose();
            }
        }
        #endregion

        #region Public Methods
        public IAsyncResult BeginDownload(InventoryResults inventoryResults, AsyncCallback callback, object state)
        {
            if (Disposed)
            {
                // Once disposed, no download starts, and callers get null instead of a handle.
                return null;
            }

            AsyncResult asyncResult = new AsyncResult(callback,state);

            var providerFilesDownloader = new ProviderFilesDownloader(m_providerProxy,inventoryResults)
            {
                CacheFolder = Path.Combine(DataPath,"Cache"),
                AsyncResult = asyncResult, 
            };
            providerFilesDownloader.Completed += OnProviderFilesDownloaderCompleted;

            // InitiateDownload runs on a pool thread, so the handle is returned before the
            // download begins.
            ThreadPool.QueueUserWorkItem(_ => providerFilesDownloader.InitiateDownload());
            return asyncResult;
        }

        public DownloadResult EndDownload(IAsyncResult asyncResult)
        {
            // Blocks until the handle is signaled, so only finished downloads are read.
            asyncResult.AsyncWaitHandle.WaitOne();

            DownloadResult result;
            lock (m_downloadResults)
            {
                // If no entry exists, TryGetValue leaves result null. Removing the entry keeps the
                // dictionary from growing with each finished download.
                m_downloadResults.TryGetValue(asyncResult, out result);
                m_downloadResults.Remove(asyncResult);
            }
            return result;
        }

        #endregion

        #region Private Methods

        public override string GetPath(Application application)
        {
            return GetPath(application.Type,application.Version);
        }

        /// <summary>
        /// Appends the version as a subfolder of the type's folder; for example, Patroller with
        /// "2.1" gives PatrollerFolder combined with "2.1". Types with no folder throw
        /// NotImplementedException.
        /// </summary>
        public override string GetPath(ApplicationType applicationType,string version)
        {
            switch (applicationType)
            {
                case ApplicationType.Patroller:
                    return Path.Combine(PatrollerFolder, version);
                case ApplicationType.PlateReaderServer:
                    return Path.Combine(SharpFolder, version);
                case ApplicationType.UpdaterService:
                    return Path.Combine(UpdaterServiceFolder, version);
                case ApplicationType.SharpFirmware:
                    return Path.Combine(SharpFirmwareFolder,version);
                case ApplicationType.SharpOS:
                    return Path.Combine(SharpOSFolder,version);
                default:
                    throw new NotImplementedException(String.Format("Cache folder for {0} is not available.", applicationType));
            }
        }

        /// <summary>
        /// Each folder is created only when it is missing, so folders from earlier runs are left as
        /// they are.
        /// </summary>
        private void InitializeCacheFolder()
        {
            //create the downloaded assemblies path:
            var cacheFolder = Path.Combine(DataPath, "Cache");

            if (!Directory.Exists(cacheFolder))
            {
                Directory.CreateDirectory(cacheFolder);
            }

            if (!Directory.Exists(PatrollerFolder))
            {
                Directory.CreateDirectory(PatrollerFolder);
            }

            if (!Directory.Exists(SharpFolder))
            {
                Directory.CreateDirectory(SharpFolder);
            }

            if (!Directory.Exists(UpdaterServiceFolder))
            {
                Directory.CreateDirectory(UpdaterServiceFolder);
            }

            if (!Directory.Exists(SharpFirmwareFolder))
            {
                Directory.CreateDirectory(SharpFirmwareFolder);
            }

            if (!Directory.Exists(SharpOSFolder))
            {
                Directory.CreateDirectory(SharpOSFolder);
            }
        }
        #endregion
    }
}
