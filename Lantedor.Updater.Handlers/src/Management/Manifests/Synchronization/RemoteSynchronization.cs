/*
 * Wraps an asynchronous synchronization request to the remote updater service in a Begin/End pair
 * that yields a SynchronizationResult for one host. BeginSend starts the remote request and
 * returns its own AsyncResult. The remote request's completion callback turns the returned
 * transaction into the shared result object and then completes that AsyncResult. EndSend blocks on
 * the wait handle until the callback has run, then returns the same result object, so BeginSend
 * must come before EndSend.
 */
using System;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Threading;

using SynchronizationTransaction = Lantedor.Updater.Handlers.Management.Transactions.SynchronizationTransaction;

namespace Lantedor.Updater.Handlers.Management.Manifests.Synchronization
{
    internal sealed class RemoteSynchronization
    {
        #region Fields

        /// <summary>
        /// Created once per instance and filled in by the callback. Every send returns this same
        /// object, so a later send overwrites an earlier outcome.
        /// </summary>
        private readonly SynchronizationResult m_result;
        /// <summary>
        /// Replaced on each BeginSend. The callback reads the service and the caller-facing
        /// AsyncResult from it.
        /// </summary>
        private SynchronizationRequestAsyncState m_requestAsyncState;

        #endregion

        #region Constructors

        public RemoteSynchronization(Host host)
        {
            m_result = new SynchronizationResult(host);
        }

        #endregion

        #region Methods

        #region Public Methods

        #region Send Methods

        public IAsyncResult BeginSend(RemoteUpdaterService remoteUpdaterService, Manifest manifest, AsyncCallback endSendCallback, object state)
        {
            AsyncResult asyncResult = new AsyncResult(endSendCallback, state);
            // The state is stored before the remote call starts, so it is in place even if the
            // callback runs before BeginSynchronizationRequest returns.
            m_requestAsyncState = new SynchronizationRequestAsyncState
                {
                    RemoteUpdaterService = remoteUpdaterService,
                    BeginSendAsyncResult = asyncResult
                };
            m_requestAsyncState.BeginSynchronizationAsyncResult = remoteUpdaterService.BeginSynchronizationRequest(manifest, EndSynchronizationRequestCallback, null);
            return asyncResult;
        }

        public SynchronizationResult EndSend(IAsyncResult asyncResult)
        {
            try
            {
                // Blocks until the callback calls Complete. The finally block disposes the
                // AsyncResult even if waiting throws.
                asyncResult.AsyncWaitHandle.WaitOne();
                return m_result;
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        #endregion

        #endregion

        #region Private Methods

        #region RemoteSynchronization Methods

        /// <summary>
        /// Succeeded needs a non-null response that reports success. Failure takes Timeout first,
        /// then the response's own Failure, then ConnectionFail when there is no response. A null
        /// transaction gives Succeeded false and ConnectionFail.
        /// </summary>
        private void EndSynchronizationRequestCallback(IAsyncResult asyncResult)
        {
            try
            {
                using (SynchronizationTransaction synchronizationTransaction = m_requestAsyncState.RemoteUpdaterService.EndSynchronizationRequest(asyncResult))
                {
                    if (synchronizationTransaction != null)
                    {
                        bool hasResponse = synchronizationTransaction.Response != null;
                        bool succeeded = hasResponse && synchronizationTransaction.Response.Succeeded;
                        m_result.Succeeded = succeeded;

                        // Timeout is checked before the response, so a transaction with IsTimeout
                        // set and a successful response ends with Succeeded true and Failure
                        // Timeout.
                        if (synchronizationTransaction.IsTimeout)
                        {
                            m_result.Failure = Failure.Timeout;
                        }
                        else if (hasResponse)
                        {
                            m_result.Failure = synchronizationTransaction.Response.Failure;
                        }
                        else
                        {
                            m_result.Failure = Failure.ConnectionFail;
                        }
                    }
                    else
                    {
                        m_result.Succeeded = false;
                        m_result.Failure = Failure.ConnectionFail;
                    }

                    // Signals EndSend only after both result fields are set, so the waiting caller
                    // reads a fully filled result.
                    m_requestAsyncState.BeginSendAsyncResult.Complete();
                }
            }
            finally
            {
                ((IDisposable)asyncResult).Dispose();
            }
        }

        #endregion

        #endregion

        #endregion

        #region Types

        #region Nested type: SynchronizationRequestAsyncState

        private class SynchronizationRequestAsyncState
        {
            #region Properties

            public AsyncResult BeginSendAsyncResult { get; set; }
            public AsyncResult BeginSynchronizationAsyncResult { get; set; }
            public RemoteUpdaterService RemoteUpdaterService { get; set; }

            #endregion
        }

        #endregion

        #endregion
    }
}
