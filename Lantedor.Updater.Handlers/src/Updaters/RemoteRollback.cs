/*
 * Sends a rollback request for a target context to the remote updater service through a Begin/End
 * pair and reports the outcome as a Result. BeginSend starts the remote request and returns its
 * own AsyncResult. The completion callback ends the request on the reconnected client instance
 * when one exists, otherwise on the original. It then converts the transaction into ResultState
 * and Failure and completes that AsyncResult. EndSend waits for that completion and returns the
 * shared result, and Dispose releases both stored AsyncResults.
 */
using System;
using Lantedor.Updater.Handlers.HostHandlers;

namespace Lantedor.Updater.Handlers.Updaters
{
    /// <summary>
    /// Represents a rollback request to the remote updater service. Use this class instead of the remote
    /// directly to make sure we always use the latest instance of the client object.
    /// </summary>
    internal sealed class RemoteRollback : IDisposable
    {
        #region Fields

        private readonly RemoteUpdaterService m_remoteUpdaterService;
        /// <summary>
        /// Filled in by the callback and returned by EndSend. There is one such object per
        /// instance.
        /// </summary>
        private readonly Shared.Communication.DataContracts.Result m_result;
        private bool m_disposed;
        private RollbackRequestAsyncState m_rollbackRequestAsyncState;

        #endregion

        #region Constructors

        public RemoteRollback(RemoteUpdaterService remoteUpdaterService)
        {
            m_remoteUpdaterService = remoteUpdaterService;
            m_result = new Shared.Communication.DataContracts.Result();
        }

        #endregion

        #region Methods

        #region Public Methods

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The body runs at most once per instance. After the guard, a call with disposing false
        /// only sets the flag. If BeginSend was never called there is no state and nothing to
        /// release.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Mutiple call guard
            if (m_disposed)
            {
                return;
            }
            // Flag this instance as disposed.
            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            // Free or reset managed resources at this point.
            if (m_rollbackRequestAsyncState == null)
            {
                return;
            }

            // Releases both the caller-facing AsyncResult and the one returned by
            // BeginRollbackRequest.
            m_rollbackRequestAsyncState.BeginSendAsyncResult.Dispose();
            m_rollbackRequestAsyncState.BeginRollbackRequestAsyncResult.Dispose();
        }

        #endregion

        #region Send Methods

        public IAsyncResult BeginSend(Shared.Communication.DataContracts.TargetContext targetContext, AsyncCallback asyncCallback, object state)
        {
            var asyncResult = new Shared.Threading.AsyncResult(asyncCallback, state);
            m_rollbackRequestAsyncState = new RollbackRequestAsyncState
                {
                    BeginSendAsyncResult = asyncResult
                };
            // The state already holds BeginSendAsyncResult when the remote call starts, so the
            // callback can complete it even if it runs before BeginRollbackRequest returns.
            m_rollbackRequestAsyncState.BeginRollbackRequestAsyncResult = m_remoteUpdaterService.BeginRollbackRequest(targetContext, EndSendCallback, null);
            return asyncResult;
        }

        public Shared.Communication.DataContracts.Result EndSend(IAsyncResult asyncResult)
        {
            // Blocks on the AsyncResult stored by BeginSend until the callback completes it.
            m_rollbackRequestAsyncState.BeginSendAsyncResult.AsyncWaitHandle.WaitOne();
            return m_result;
        }

        #endregion

        #endregion

        #region Private Methods

        #region RollbackRequest Methods

        private void EndSendCallback(IAsyncResult asyncResult)
        {
            try
            {
                // Ends the request on ReconnectedInstance when it is set, so the end call goes to
                // the latest client object rather than the one given to the constructor.
                RemoteUpdaterService remoteUpdaterService = m_remoteUpdaterService.ReconnectedInstance ?? m_remoteUpdaterService;
                using (Management.Transactions.RollbackTransaction rollbackTransaction = remoteUpdaterService.EndRollbackRequest(asyncResult))
                {
                    // A null transaction is reported as Error with ConnectionFail. Complete is
                    // still called, so EndSend is released.
                    if (rollbackTransaction == null)
                    {
                        m_result.ResultState = Shared.Communication.DataContracts.Result.State.Error;
                        m_result.Failure = Shared.Enumerations.Failure.ConnectionFail;
                        m_rollbackRequestAsyncState.BeginSendAsyncResult.Complete();
                        return;
                    }

                    bool hasResponse = rollbackTransaction.Response != null;
                    bool succeeded = hasResponse && rollbackTransaction.Response.Succeeded;

                    // Success requires a response that reports success. A timed-out transaction
                    // with a successful response therefore gets Success with Failure Timeout.
                    m_result.ResultState = succeeded ? Shared.Communication.DataContracts.Result.State.Success : Shared.Communication.DataContracts.Result.State.Error;

                    if (rollbackTransaction.IsTimeout)
                    {
                        m_result.Failure = Shared.Enumerations.Failure.Timeout;
                    }
                    else if (hasResponse)
                    {
                        m_result.Failure = rollbackTransaction.Response.Failure;
                    }
                    else
                    {
                        m_result.Failure = Shared.Enumerations.Failure.ConnectionFail;
                    }

                    // Completes only after both ResultState and Failure are set.
                    m_rollbackRequestAsyncState.BeginSendAsyncResult.Complete();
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

        #region Nested type: RollbackRequestAsyncState

        private class RollbackRequestAsyncState
        {
            #region Properties

            public Shared.Threading.AsyncResult BeginRollbackRequestAsyncResult { get; set; }
            public Shared.Threading.AsyncResult BeginSendAsyncResult { get; set; }

            #endregion
        }

        #endregion

        #endregion
    }
}
