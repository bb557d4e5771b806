using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Handlers.Management.Manifests.Inventory;
using Lantedor.Updater.Handlers.Management.Manifests.Synchronization;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Threading;
using Lantedor.Updater.Handlers.Helpers;
using Lantedor.Updater.Shared.Messaging.Provider;
using Lantedor.Updater.Handlers.Management.Manifests;

namespace Lantedor.Updater.Handlers.Management.Manifests
{
    internal sealed class LocalAndRemoteManifestProcessor : IManifestProcessor
    {
        private readonly LocalInventory m_patrollerInventory;
        private readonly HostHandlerContext m_processorHandlerContext;
        private readonly ProviderDownloadManager m_providerDownloadManager;
        private readonly RemoteInventoryManager m_remoteInventoryManager;
        private readonly RemoteSynchronizationManager m_remoteSynchronizationManager;
        private readonly UpdateStore m_updateStore;

        private bool m_disposed;
        private ManifestProcessResult m_processingResult;
        private IList<RemoteUpdaterService> m_updaterServices;

        public LocalAndRemoteManifestProcessor(HostHandlerContext processorHandlerContext, ProviderDownloadManager providerDownloadManager, UpdateStore updateStore)
        {
            m_patrollerInventory = new LocalInventory(processorHandlerContext.Host, providerDownloadManager);
            m_remoteInventoryManager = new RemoteInventoryManager(processorHandlerContext.ProviderProxy);
            m_remoteSynchronizationManager = new RemoteSynchronizationManager(processorHandlerContext.ProviderProxy);
            m_processorHandlerContext = processorHandlerContext;
            m_providerDownloadManager = providerDownloadManager;
            m_updateStore = updateStore;
        }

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

            if (!disposing)
            {
                return;
            }

            m_patrollerInventory.Dispose();
            m_remoteInventoryManager.Dispose();
            m_remoteSynchronizationManager.Dispose();
        }

        public IAsyncResult BeginProcess(UpdateScope updateScope, AsyncCallback endProcessCallback, object state)
        {
            var asyncResult = new AsyncResult(endProcessCallback, state);
            m_processingResult = new ManifestProcessResult { UpdateScope = updateScope };

            var updaterServiceSelector = new UpdaterServiceSelector(m_processorHandlerContext, m_updateStore);
            m_updaterServices = updaterServiceSelector.Select(updateScope, m_processingResult).ToList();

            m_remoteInventoryManager.BeginInventory(m_updaterServices, updateScope, EndInventoryCallback, asyncResult);

            return asyncResult;
        }

        public ManifestProcessResult EndProcess(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();

            return m_processingResult;
        }

        private void EndDownloadCallback(IAsyncResult asyncResult)
        {
            try
            {
                DownloadResult downloadResult = m_providerDownloadManager.EndDownload(asyncResult);

                var aAsyncResult = asyncResult.AsyncState as AsyncResult;
                if (aAsyncResult == null)
                {
                    throw new ArgumentException("asyncResult");
                }

                if (!downloadResult.Succeeded)
                {
                    EndProcessBecauseOfDownloadFailure(downloadResult);
                    aAsyncResult.Complete();
                }
                else
                {
                    EndPatrollerSynchronization(downloadResult);

                    FilterOutSynchronizedSharps(downloadResult);

                    if (m_updaterServices.Any())
                    {
                        // we use the same scope and the same services as we have inventoried earlier, since they had been selected already.
                        m_remoteSynchronizationManager.BeginSynchronization(m_updaterServices, m_processingResult.UpdateScope, EndSynchronizationCallback, aAsyncResult);
                    }
                    else
                    {
                        aAsyncResult.Complete();
                    }
                }
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private void EndInventoryCallback(IAsyncResult asyncResult)
        {
            try
            {
                InventoryResults inventoryResults = m_remoteInventoryManager.EndInventory(asyncResult);
                if (inventoryResults == null)
                {
                    return;
                }

                var aAsyncResult = asyncResult.AsyncState as AsyncResult;
                if (aAsyncResult == null)
                {
                    throw new ArgumentException("asyncResult.AsyncState");
                }

                InventoryResult patrollerInventoryResult;

                if (NeedInventoryOnPatroller())
                {
                    patrollerInventoryResult = ScanLocalUpdaterServiceForOutdatedFiles();
                    inventoryResults.AddResults(patrollerInventoryResult);
                }

                OutdatedFiles serversOutdatedFiles = inventoryResults.GetMergedOutdatedFiles();

                // Once we have the whole inventory and we know how many files are available for download,
                // we can send a message to server about each host's status
                NotifyServerOfHostsStatus(inventoryResults);

                if (serversOutdatedFiles.NotDownloadedCount > 0)
                {
                    m_providerDownloadManager.BeginDownload(inventoryResults, EndDownloadCallback, aAsyncResult);
                }
                else
                {
                    // No need to download files or send any other messages. Processing is done
                    m_processingResult.SetOutcome(inventoryResults);
                    aAsyncResult.Complete();
                }
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private void EndPatrollerSynchronization(DownloadResult downloadResult)
        {
            InventoryResults inventoryResults = downloadResult.InventoryResults;
            InventoryResult patrollerInventoryResult = inventoryResults.GetPatrollerInventoryResult();

            if (patrollerInventoryResult == null)
            {
                return;
            }

            if (!patrollerInventoryResult.NeedsSynchronization)
            {
                m_processingResult.SetOutcome(patrollerInventoryResult, ManifestProcessResult.Outcome.SuccessAndIsUpToDate);
                return;
            }

            m_processingResult.SetOutcome(patrollerInventoryResult, ManifestProcessResult.Outcome.SuccessAndCanBeUpdated);

            Manifest patrollerManifest = m_processingResult.UpdateScope.GetManifest(m_processorHandlerContext.UpdaterCallback.Version);
            SendNotification(m_processorHandlerContext.Host, patrollerManifest, Status.SynchronizationStarted);
        }

        private void EndProcessBecauseOfDownloadFailure(DownloadResult downloadResult)
        {
            //we need to report all the InventoryResults as ProcessingFailed for them
            foreach (InventoryResult inventoryResult in downloadResult.InventoryResults)
            {
                if (inventoryResult.NeedsSynchronization)
                {
                    m_processingResult.SetOutcome(inventoryResult, ManifestProcessResult.Outcome.ProcessingFailed);

                    Manifest manifest = m_processingResult.UpdateScope.GetManifest(inventoryResult.Host);

                    SendNotification(inventoryResult.Host, manifest, Status.ProcessingFailed, inventoryResult.Failure);
                }
            }
        }

        private void EndSynchronizationCallback(IAsyncResult asyncResult)
        {
            try
            {
                SynchronizationResults synchronizationResults = m_remoteSynchronizationManager.EndSynchronization(asyncResult);
                if (synchronizationResults == null)
                {
                    return;
                }

                var aAsyncResult = asyncResult.AsyncState as AsyncResult;
                if (aAsyncResult == null)
                {
                    throw new ArgumentException("asyncResult.AsyncState");
                }

                m_processingResult.SetOutcome(synchronizationResults);
                aAsyncResult.Complete();
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private void FilterOutSynchronizedSharps(DownloadResult downloadResult)
        {
            foreach (InventoryResult inventoryResult in downloadResult.InventoryResults)
            {
                if (!(inventoryResult.NeedsSynchronization))
                {
                    InventoryResult currentResult = inventoryResult;

                    RemoteUpdaterService remoteUpdaterService = m_updaterServices.FirstOrDefault(e => e.Host.Equals(currentResult.Host));
                    if (remoteUpdaterService != null)
                    {
                        m_updaterServices.Remove(remoteUpdaterService);
                    }
                }
            }
        }


        private bool NeedInventoryOnPatroller()
        {
            // If I can't update the patroller, then continue
            if (!m_processingResult.UpdateScope.IsAuthorized(m_processorHandlerContext.Host))
            {
                return false;
            }

            Update update = m_updateStore.GetUpdate(m_processingResult.UpdateScope);
            // If its the first time during this update, then just do it.
            if (update == null)
            {
                return true;
            }

            // If the patroller already manifested, then continue (we update because the sharps may need it)
            // Unless this host is now considered done, and only Application Server is not done.
            ICollection<Host> hosts = update.FindHostsNeedingToProcessManifest(m_processingResult.UpdateScope, new[] { m_processorHandlerContext.Host });
            return hosts.Any();
        }

        private void NotifyServerOfHostsStatus(IEnumerable<InventoryResult> inventoryResults)
        {
            foreach (InventoryResult hostInventoryResult in inventoryResults)
            {
                hostInventoryResult.LogInventoryResults();
                Manifest hostManifest = m_processingResult.UpdateScope.GetManifest(hostInventoryResult.Host);

                // If the MobileSharp still has outdated files, don't send anything
                if (hostInventoryResult.Files.OutdatedCount != 0 &&
                    hostInventoryResult.Host is MobileSharpHost)
                {
                    continue;
                }

                Status status;

                if (!hostInventoryResult.Succeeded)
                {
                    status = Status.ProcessingFailed;
                }
                else if (hostInventoryResult.AreOutdatedFilesSynchronized)
                {
                    status = Status.SynchronizationStarted;
                }
                else if (hostInventoryResult.Files.OutdatedCount != 0)
                {
                    status = Status.CanBeUpdated;
                }
                else
                {
                    // The Patroller could already be uptodate
                    // In the case of MobileSharp, we only reach here with UpToDate software, so need to decide if it's a Software or a FirmwareUpdate
                    Status availStatus = hostInventoryResult.Host.GetStatus(hostManifest.Metadata);
                    status = (availStatus == Status.UpdatePendingAtNextConnection) ? Status.SuccessAndCanBeUpdated : availStatus;
                }

                SendNotification(hostInventoryResult.Host, hostManifest, status, hostInventoryResult.Failure);
            }
        }

        private InventoryResult ScanLocalUpdaterServiceForOutdatedFiles()
        {
            Manifest patrollerManifest = m_processingResult.UpdateScope.GetManifest(m_processorHandlerContext.Host);

            InventoryResults inventoryResults = m_patrollerInventory.DoInventory(patrollerManifest);
            return inventoryResults.GetPatrollerInventoryResult();
        }

        private void SendNotification(Host host, Manifest manifest, Status status, Failure failure = Failure.None)
        {
            var notification = new ProviderStatusNotification
            {
                Host = host,
                ManifestMetadata = manifest.Metadata,
                Status = status,
                Failure = failure
            };

            m_processorHandlerContext.ProviderProxy.Send(notification);
        }
    }
}
