/*
 * Runs one remote inventory request for a single host and reports it through the Begin/End
 * asynchronous pattern. BeginSend stores the manifest, keeps the service and the caller's
 * AsyncResult in a private state object, and starts the service's own inventory request.
 * EndInventoryRequestCallback then turns the returned transaction into the shared InventoryResult,
 * logs it and completes the caller's AsyncResult. EndSend blocks until that happens and returns
 * the result.
 */
using System;
using Lantedor.Updater.Handlers.Helpers;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Manifests.Inventory
{
    internal sealed class RemoteInventory
    {
        /// <summary>
        /// Created once per instance for its host. The callback fills it and EndSend returns this
        /// same object, so every call to EndSend on an instance yields the same result.
        /// </summary>
        private readonly InventoryResult m_result;
        /// <summary>
        /// The only link between BeginSend and the callback. A second BeginSend before the first
        /// callback runs would replace it, so an instance handles one outstanding request at a
        /// time.
        /// </summary>
        private InventoryRequestAsyncState m_inventoryRequestAsyncState;

        public RemoteInventory(Host host)
        {
            m_result = new InventoryResult(host);
        }

        public IAsyncResult BeginSend(RemoteUpdaterService remoteUpdaterService,
                                      Manifest manifest,
                                      AsyncCallback endSendCallback,
                                      object state)
        {
            // This is the AsyncResult the caller sees. It carries the caller's callback and state,
            // and it is completed by EndInventoryRequestCallback, not by the service's own
            // asynchronous result.
            AsyncResult remoteInventoryRequestBeginExecuteAsyncResult =
                new AsyncResult(endSendCallback, state);

            m_result.Manifest = manifest;

            // Must be assigned before BeginInventoryRequest starts, because the callback can run
            // before that call returns and it reads RemoteUpdaterService from this object.
            m_inventoryRequestAsyncState = new InventoryRequestAsyncState
            {
                RemoteUpdaterService = remoteUpdaterService,
                BeginSendAsyncResult = remoteInventoryRequestBeginExecuteAsyncResult
            };
            // The service result is stored only after the call returns, so the callback does not
            // rely on it; null is passed as the service state because this instance holds all the
            // context itself.
            m_inventoryRequestAsyncState.BeginInventoryAsyncResult =
                remoteUpdaterService.BeginInventoryRequest(manifest, EndInventoryRequestCallback, null);

            return remoteInventoryRequestBeginExecuteAsyncResult;
        }

        public InventoryResult EndSend(IAsyncResult asyncResult)
        {
            // Blocks the calling thread until the callback completes the AsyncResult created in
            // BeginSend.
            asyncResult.AsyncWaitHandle.WaitOne();
            return m_result;
        }

        private void EndInventoryRequestCallback(IAsyncResult asyncResult)
        {
            try
            {
                // The transaction is disposed when the block ends, after its response and files
                // have been copied into m_result.
                using (var inventoryRequestTransaction =
                    m_inventoryRequestAsyncState.RemoteUpdaterService.EndInventoryRequest(asyncResult))
                {
                    if (inventoryRequestTransaction != null)
                    {
                        var responseReceived = inventoryRequestTransaction.Response != null;
                        var succeeded = responseReceived && inventoryRequestTransaction.Response.Succeeded;
                        m_result.Succeeded = succeeded;
                        // The failure code is picked in order: timeout, then the response's own
                        // code, then Unknown. A timed-out transaction that still carries a
                        // response reports Timeout; a transaction with no response and no timeout
                        // reports Unknown, with Succeeded false.
                        if (inventoryRequestTransaction.IsTimeout)
                        {
                            //Transaction timed out
                            m_result.Failure = Shared.Enumerations.Failure.Timeout;
                        }
                        else if (responseReceived)
                        {
                            m_result.Failure = inventoryRequestTransaction.Response.Failure;
                        }
                        else
                        {
                            m_result.Failure = Shared.Enumerations.Failure.Unknown;
                        }

                        if (m_result.Succeeded)
                        {
                            // Files are merged only on success, so a failed inventory leaves the
                            // file list as it was.
                            m_result.Files.Merge(inventoryRequestTransaction.Files);
                        }
                    }
                    else
                    {
                        m_result.Succeeded = false;
                        m_result.Failure = Shared.Enumerations.Failure.Unknown;
                    }

                    m_result.LogInventoryResults();

                    m_inventoryRequestAsyncState.BeginSendAsyncResult.Complete();
                }
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException inside the block still marks the result as failed and
                // completes the caller's AsyncResult, so EndSend does not wait forever in that
                // case.
                m_result.Succeeded = false;
                m_result.Failure = Shared.Enumerations.Failure.Unknown;
                m_inventoryRequestAsyncState.BeginSendAsyncResult.Complete();
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        private class InventoryRequestAsyncState
        {
            public AsyncResult BeginInventoryAsyncResult { get; set; }
            public AsyncResult BeginSendAsyncResult { get; set; }
            public RemoteUpdaterService RemoteUpdaterService { get; set; }
        }
    }
}
