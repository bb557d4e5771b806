/*
 * Downloads requested files one at a time into a "Cache" folder under the service data path, using
 * a dedicated background thread. QueueFileRequest wraps each FileRequest in an
 * UpdaterServiceFileDownloader and queues it. The worker waits until an item is pending and
 * downloading is enabled, then starts the item and blocks until its Completed event. It then
 * raises this class's Completed on a pool thread. Dispose disposes the queued downloaders, sets
 * and closes every signal so the worker wakes and stops, and joins the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Environment;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class UpdaterServiceDownloadManager : CacheLocator
    {
        #region Event Handlers
        public event EventHandler<DownloadCompletedEventArgs> Completed;
        #endregion Event Handlers

        #region Private Fields
        private readonly PairingProxy                       m_pairingProxy;
        private readonly Queue<UpdaterServiceFileDownloader> m_pendingItems;
        private readonly Thread                             m_processingThread;

        /// <summary>
        /// Starts set, so downloading is enabled; DisableDownloadManager resets it.
        /// </summary>
        private readonly ManualResetEvent                    m_downloadActivatedSignal = new ManualResetEvent(true);
        /// <summary>
        /// Set while the queue may hold items. It is set on enqueue and reset under the queue lock
        /// when the worker finds the queue empty.
        /// </summary>
        private readonly ManualResetEvent                    m_itemPendingSignal       = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset; released by the per-download completion handler so the worker can move on.
        /// </summary>
        private readonly AutoResetEvent                      m_itemProcessedSignal     = new AutoResetEvent(false);

        #endregion Private Fields

        #region Constructor
        public UpdaterServiceDownloadManager(PairingProxy pairingProxy)
            : base(UpdaterServiceConfiguration.DataPath)
        {
            m_pairingProxy = pairingProxy;
            m_pendingItems = new Queue<UpdaterServiceFileDownloader>();
            InitializeCacheFolder();

            // Background thread, so it does not keep the process alive.
            m_processingThread = new Thread(ProcessThreadWorkItem) { Name = "Download manager", IsBackground = true };
            m_processingThread.Start();
        }
        #endregion Constructor

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (Disposed || !disposing)
                return;

            base.Dispose(disposing);

            lock (m_pendingItems)
            {
                foreach (var pendingItem in m_pendingItems)
                    pendingItem.Dispose();
                m_pendingItems.Clear();
            }

            // Each signal is set before it is closed, so a worker blocked in any wait wakes. Its
            // next use of a closed handle throws ObjectDisposedException, which ends the loop
            // before Join.
            m_itemProcessedSignal.Set();
            m_itemProcessedSignal.Close();
            
            m_itemPendingSignal.Set();
            m_itemPendingSignal.Close();
            
            m_downloadActivatedSignal.Set();
            m_downloadActivatedSignal.Close();

            m_processingThread.Join();
        }
        #endregion Dispose

        #region Public Methods
        /// <summary>
        /// Drops downloads not yet started; a download already in progress continues.
        /// </summary>
        public void Clear()
        {
            lock (m_pendingItems)
            {
                m_pendingItems.Clear();
            }
        }
        #endregion Public Methods

        #region Overrides

        public override string GetPath(Application application)
        {
            return GetPath(application.Type, application.Version);
        }

        /// <summary>
        /// version does not affect the path, so all versions of one application type share a
        /// folder.
        /// </summary>
        public override string GetPath(ApplicationType applicationType, string version)
        {
            var cacheFolderPath = Path.Combine(DataPath, "Cache");
            return Path.Combine(cacheFolderPath, StoreFolderNames.GetApplicationFolder(applicationType));
        }

        #endregion

        #region ICacheManager Members
        /// <summary>
        /// Ignored after disposal. The signal is set under the same lock as the enqueue, so it
        /// agrees with the queue.
        /// </summary>
        public void QueueFileRequest(FileRequest fileRequest)
        {
            if (Disposed)
                return;

            var downloader = new UpdaterServiceFileDownloader(fileRequest, m_pairingProxy) { CacheFolder = Path.Combine(DataPath, "Cache") };

            lock (m_pendingItems)
            {
                m_pendingItems.Enqueue(downloader);
                m_itemPendingSignal.Set();
            }
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Takes effect before the next item; a download already running finishes.
        /// </summary>
        internal void DisableDownloadManager()
        {
            m_downloadActivatedSignal.Reset();
        }
        #endregion

        #region Private Methods
        private void Download(UpdaterServiceFileDownloader updaterServiceFileDownloader)
        {
            // The event is raised on a pool thread so subscribers do not hold up the download
            // thread. The signal set releases the WaitOne below.
            EventHandler<DownloadCompletedEventArgs> completedHandler = (s, e) =>
                {
                    ThreadPool.QueueUserWorkItem(_ => RaiseFileDownloaded(e));
                    try
                    {
                        if (!Disposed)
                            m_itemProcessedSignal.Set();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Disposed after the check: the signal is closed.
                    }
                };

            try
            {
                updaterServiceFileDownloader.Completed += completedHandler;

                updaterServiceFileDownloader.InitiateDownload();
                // No timeout: waits until the downloader completes or Dispose sets the signal.
                m_itemProcessedSignal.WaitOne();
            }
            catch (ObjectDisposedException)
            {
                
            }
            catch (Exception ex)
            {
                // Other failures are logged at debug level and the item is dropped; the worker
                // goes on to the next item.
                Logger.Instance.WriteDebug(ex.Message);
            }
            finally
            {
                updaterServiceFileDownloader.Completed -= completedHandler;
                updaterServiceFileDownloader.Dispose();
            }
        }

        private UpdaterServiceFileDownloader GetDownloadItem()
        {
            UpdaterServiceFileDownloader downloaderItem = null;

            lock (m_pendingItems)
            {
                if (m_pendingItems.Count > 0)
                    downloaderItem = m_pendingItems.Dequeue();
            }

            return downloaderItem;
        }

        private void InitializeCacheFolder()
        {
            var path = Path.Combine(DataPath, "Cache");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Reset happens under the lock Enqueue uses, so an item queued between the count check and
        /// the reset cannot leave the signal reset.
        /// </summary>
        private bool IsPendingRequest()
        {
            bool isPendingRequest;

            lock (m_pendingItems)
            {
                isPendingRequest = m_pendingItems.Count > 0;
                if (!isPendingRequest)
                    m_itemPendingSignal.Reset();
            }
            return isPendingRequest;
        }

        private void ProcessThreadWorkItem()
        {
            try
            {
                while (!Disposed)
                {
                    if (!IsPendingRequest())
                    {
                        // Waits for both signals: an item must be queued and downloading must be
                        // enabled. When items are already pending, only the enable signal is
                        // awaited.
                        WaitHandle.WaitAll(new WaitHandle[] { m_itemPendingSignal, m_downloadActivatedSignal });
                    }
                    else
                    {
                        m_downloadActivatedSignal.WaitOne();
                    }

                    if (Disposed)
                        break;

                    var downloadItem = GetDownloadItem();

                    // The queue can be empty here if Clear ran after the wake-up; the loop then
                    // simply waits again.
                    if (downloadItem != null)
                        Download(downloadItem);
                }
            }
            catch (ObjectDisposedException)
            {
                // Disposed after the loop's check: the signals are closed.
            }
        }

        private void RaiseFileDownloaded(DownloadCompletedEventArgs e)
        {
            if (Completed != null)
            {
                Completed(this, e);
            }
        }

        #endregion
    }
}
