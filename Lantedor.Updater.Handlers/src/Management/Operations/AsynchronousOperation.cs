/*
 * Base for one request/response exchange over an IEndpoint, tracked by a Transaction. A subclass
 * creates the Transaction in StartAsyncOperation and receives incoming messages in HandleMessage.
 * The protected helpers test whether a request is outstanding, match a response by request id,
 * store it and complete the transaction. A transaction is pending once it has a Request, and
 * answered once it also has a Response.
 */
using System;
using Lantedor.Updater.Handlers.HostHandlers;
using Lantedor.Updater.Handlers.Management.Transactions;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Management.Operations
{
    internal abstract class AsynchronousOperation : IDisposable
    {
        private readonly IEndpoint m_endpoint;

        #region Protected properties
        protected IEndpoint Endpoint
        {
            get { return m_endpoint; }
        }
        protected bool Disposed { get; private set; }

        protected bool IsResponseReceived
        {
            get { return IsTransactionPending && Transaction.Response != null; }
        }
        protected bool IsTransactionPending
        {
            get { return Transaction != null && (Transaction.Request != null); }
        }
        #endregion

        #region Public properties
        public Transaction Transaction { get; protected set; }
        #endregion

        #region Constructor
        protected AsynchronousOperation(IEndpoint endpoint)
        {
            m_endpoint = endpoint;
        }
        #endregion

        #region Dispose pattern
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Only sets the flag; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
                return;

            Disposed = true;
        }
        #endregion Dispose pattern

        public abstract bool HandleMessage(MobileSharpMessage message);

        /// <summary>
        /// No-op by default; subclasses override it to react to an identified service.
        /// </summary>
        public virtual void HandleIdentifiedUpdaterService(RemoteUpdaterService remoteUpdaterService)
        {
        }

        /// <summary>
        /// Requires Transaction to be set; a null Transaction throws NullReferenceException.
        /// </summary>
        protected void CompleteTransaction()
        {
            Transaction.Complete();
        }

        protected bool IsExpectedResponseToRequest(MobileSharpResponse response)
        {
            // For example, a pending request with Id 7 accepts a response with RequestId 7 and
            // rejects one with 8.
            return IsTransactionPending && ((MobileSharpRequest)Transaction.Request).Id == response.RequestId;
        }

        /// <summary>
        /// A ping calls Initiate, which restarts the full timeout unless it was deactivated, so a
        /// remote side that keeps pinging is not timed out.
        /// </summary>
        protected bool ProcessUpdatePingNotification(UpdatePingNotification updatePingNotification)
        {
            if (Transaction == null)
                return false;

            Transaction.Initiate();
            return true;
        }

        /// <summary>
        /// Ignored when no request is pending. Setting Response also stops the transaction's timer.
        /// </summary>
        protected void SaveResponse(MobileSharpResponse response)
        {
            if (IsTransactionPending)
                Transaction.Response = response;
        }

        public abstract AsyncResult StartAsyncOperation();
    }
}
