namespace Lantedor.Updater.Handlers.Management.Manifests
{
    using System;
    using System.Linq;
    using Inventory;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Entities;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging.Provider;
    using Lantedor.Updater.Shared.Services;
    using Lantedor.Updater.Shared.Threading;
    using Lantedor.Updater.Handlers.HostHandlers;
    using Lantedor.Updater.Handlers.Helpers;
    using Lantedor.Updater.Handlers.Net;
    using Lantedor.Updater.Handlers.Services;

    /// <summary>
    /// Performs the processing of the manifest on the local host in itself.
    /// </summary>
    internal sealed class LocalManifestProcessor : IManifestProcessor
    {
        #region Private fields
        private readonly Host m_host;
        private readonly LocalInventory m_localInventory;
        private readonly ProviderDownloadManager m_providerDownloadManager;
        private readonly ProviderProxy m_providerProxy;
        private readonly UpdateStore m_updateStore;
        #endregion

        #region ctor
        public LocalManifestProcessor(HostHandlerContext processorHandlerContext,
                                      ProviderDownloadManager providerDownloadManager, UpdateStore updateStore)
        {
            m_providerProxy = processorHandlerContext.ProviderProxy;
            m_host = processorHandlerContext.Host;
            m_localInventory = new LocalInventory(m_host, providerDownloadManager);
            m_providerDownloadManager = providerDownloadManager;
            m_updateStore = updateStore;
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
            if (disposing == false)
            {
                return;
            }
            m_localInventory.Dispose();
        }

        private bool m_disposed;
        #endregion

        #region Public methods
        public IAsyncResult BeginProcess(UpdateScope updateScope, AsyncCallback endProcessCallback, object state)
        {
            var functionAsyncResult = new AsyncResult(endProcessCallback, state);

            // Initialize processing result
            m_processingResult = new ManifestProcessResult { UpdateScope = updateScope };

            Manifest manifest = updateScope.GetManifest(m_host);
            if (IsAlreadyProcessed(updateScope) == false)
            {
                m_localInventory.BeginInventory(manifest, EndInventoryCallback,
                                                       functionAsyncResult);
            }
            else
            {
                Logger.Instance.WriteInfo(TraceSourceType.Application,
                                                       $@"{updateScope.UpdateType} {manifest.Metadata.PackageName} for {updateScope.ApplicationType} has already been processed by {
                                                           m_host.Type} {m_host.Name}");

                m_processingResult.SetSuccessfulOutcome(m_host);
                functionAsyncResult.Complete();
            }

            return functionAsyncResult;
        }

        public ManifestProcessResult EndProcess(IAsyncResult asyncResult)
        {
            // Wait until we are finish analysing the update files
            asyncResult.AsyncWaitHandle.WaitOne();
            return m_processingResult;
        }

        #endregion

        #region Methods

        private void EndDownloadCallback(IAsyncResult asyncResult)
        {
            try
            {
                // Wait until download is finished
                DownloadResult downloadResult = m_providerDownloadManager.EndDownload(asyncResult);

                var functionAsyncResult = asyncResult.AsyncState as AsyncResult;
                if (functionAsyncResult == null)
                {
                    throw new ArgumentException(nameof(asyncResult));
                }

                // Log download info
                downloadResult.LogSynchronizationResults();

                if (downloadResult.Succeeded)
                {
                    m_processingResult.SetOutcome(downloadResult.InventoryResults, ManifestProcessResult.Outcome.SuccessAndCanBeUpdated);
                    SendNotification(Status.DownloadSucceeded);
                }
                else
                {
                    foreach (InventoryResult inventoryResult in downloadResult.InventoryResults)
                    {
                        m_processingResult.SetOutcome(inventoryResult, ManifestProcessResult.Outcome.ProcessingFailed);
                    }

                    SendNotification(Status.DownloadFailed, downloadResult.Failure);
                }

                functionAsyncResult.Complete();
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
                InventoryResults inventoryResults = m_localInventory.EndInventory(asyncResult);

                var functionAsyncResult = asyncResult.AsyncState as AsyncResult;
                if (functionAsyncResult == null || inventoryResults == null)
                {
                    return;
                }

                // Log inventory info
                inventoryResults.LogInventoryResults();

                if (inventoryResults.HasErrors())
                {
                    ForwardErrorNotification(functionAsyncResult, inventoryResults);
                    return;
                }

                OutdatedFiles outdatedFiles = inventoryResults.GetMergedOutdatedFiles();
                if (outdatedFiles.OutdatedCount == 0)
                {
                    ForwardInstalledNotification(functionAsyncResult, inventoryResults);
                    return;
                }

                // We need to download
                SendNotification(Status.DownloadPending);

                // Starts downloading the bits
                m_providerDownloadManager.BeginDownload(inventoryResults,
                                                                     EndDownloadCallback,
                                                                     functionAsyncResult);
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private void ForwardErrorNotification(AsyncResult processAsyncResult, InventoryResults inventoryResults)
        {
            InventoryResult inventoryResult = inventoryResults.GetInventoryResultOf(m_host);

            SendNotification(Status.DownloadFailed, inventoryResult.Failure);
            m_processingResult.SetOutcome(inventoryResults);
            processAsyncResult.Complete();
        }

        private void ForwardInstalledNotification(AsyncResult processAsyncResult, InventoryResults inventoryResults)
        {
            Manifest manifest = m_processingResult.UpdateScope.GetManifest(m_host);

            Status status = m_host.GetStatus(manifest.Metadata);
            Application application = m_host.GetApplication(manifest);

            ManifestMetadata metadata = TranscriptManager.GetLatestPackageInstalled(application);

            Status finalMetadataStatus = status != Status.Installed ? status :
                                         metadata == manifest.Metadata ? Status.AlreadyInstalled :  // Manifest being processed has been installed
                                                                                                    // We do not have any info about this manifest metadata, so it was probably installed by another tool.
                                                                         Status.DownloadNotRequired;
            SendNotification(finalMetadataStatus);

            m_processingResult.SetOutcome(inventoryResults);
            processAsyncResult.Complete();
        }

        private bool IsAlreadyProcessed(UpdateScope updateScope)
        {
            Update knownUpdate = m_updateStore.GetUpdate(updateScope);

            if (knownUpdate == null)
            {
                return false;
            }

            return knownUpdate.Targets.FirstOrDefault(tc => tc.Host.Equals(m_host)) != null;
        }

        private void SendNotification(Status status, Failure failure = Failure.None)
        {
            Manifest manifest = m_processingResult.UpdateScope.GetManifest(m_host);

            var processorStatus = new ProviderStatusNotification
            {
                Host = m_host,
                ManifestMetadata = manifest.Metadata,
                Status = status,
                Failure = failure
            };
            m_providerProxy.Send(processorStatus);
        }

        #endregion

        #region Helper
        private ManifestProcessResult m_processingResult;
        #endregion
    }
}
