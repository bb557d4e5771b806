/*
 * Runs one update request against a remote updater service. Its AsyncResult completes only when
 * the service has raised Identified and an UpdateResponse carrying the matching request id has
 * arrived, in either order, both checked under one lock in EvaluateTransactionCompletion. Unlike
 * the rollback operation, the service reference can be replaced while the operation runs: the
 * public HandleIdentifiedUpdaterService moves the Identified subscription to a new service
 * instance and counts that as identification. A missing manifest, or a failed send, ends the
 * operation at once with a disconnected failure. A DeactivateTimeoutMessage tells the transaction
 * to stop its timeout.
 */
namespace Lantedor.Updater.Handlers.Management.Operations
{
    using Lantedor.Updater.Handlers.HostHandlers;
    using Lantedor.Updater.Handlers.Management.Transactions;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Messaging.Serialization;
    using Lantedor.Updater.Shared.Messaging.Service;
    using Lantedor.Updater.Shared.Net;
    using Lantedor.Updater.Shared.Threading;
    using System;
    using System.Threading;

    internal sealed class UpdateOperation : AsynchronousOperation
    {
        #region Fields

        /// <summary>
        /// Set once identification has been seen after the current start. It is cleared only in the
        /// path that actually sends the request.
        /// </summary>
        private readonly ManualResetEvent m_remoteUpdaterIdentifiedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Not readonly, because HandleIdentifiedUpdaterService replaces it. Dispose unsubscribes
        /// whichever instance is current at that time.
        /// </summary>
        private RemoteUpdaterService m_remoteUpdaterService;
        private readonly object m_syncRoot = new object();

        #endregion

        #region Constructors

        public UpdateOperation(RemoteUpdaterService remoteUpdaterService, IEndpoint endpoint) : base(endpoint)
        {
            this.m_remoteUpdaterService = remoteUpdaterService;
            this.m_remoteUpdaterService.Identified += this.OnRemoteUpdaterServiceIdentified;
        }

        #endregion

        #region Properties

        public object AsyncState { get; set; }

        public TargetContext Context { get; set; }

        public AsyncCallback EndUpdateRequestCallback { get; set; }

        #endregion

        #region public/Methods

        /// <summary>
        /// The old subscription is removed before the field is replaced. Otherwise a later
        /// Identified from the old service would still reach this operation, and Dispose could no
        /// longer detach it. The final call binds to the parameterless private overload, which
        /// marks identification and tries to complete.
        /// </summary>
        public override void HandleIdentifiedUpdaterService(RemoteUpdaterService remoteUpdaterService)
        {
            this.m_remoteUpdaterService.Identified -= this.OnRemoteUpdaterServiceIdentified;
            this.m_remoteUpdaterService = remoteUpdaterService;
            remoteUpdaterService.Identified += this.OnRemoteUpdaterServiceIdentified;
            this.HandleIdentifiedUpdaterService();
        }

        /// <summary>
        /// Returns false when no transaction is pending, for unrecognized message types, and for
        /// update responses whose id does not match.
        /// </summary>
        public override bool HandleMessage(MobileSharpMessage message)
        {
            if (!this.IsTransactionPending)
            {
                Logger.Instance.WriteWarning(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Message {2} received but no transaction has been initiated.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name, message.GetType().Name));
                return false;
            }

            var notification = message as UpdatePingNotification;
            if (notification != null)
            {
                return this.ProcessUpdatePingNotification(notification);
            }

            var deactivateTimeoutMessage = message as DeactivateTimeoutMessage;

            if (deactivateTimeoutMessage != null)
            {
                Logger.Instance.WriteInfo(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Timeout has been deactivated.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                // Only the timeout changes here. The transaction stays pending until both
                // identification and a response have been seen.
                this.Transaction.DeactivateTimeout();

                return true;
            }

            var response = message as UpdateResponse;

            return response != null && this.ProcessUpdateResponse(response);
        }

        /// <summary>
        /// The manifest is checked before anything is sent. When it is null, the identification
        /// event is not reset and Initiate is not called. A disconnected failure is stored and
        /// completed from a pool thread instead.
        /// </summary>
        public override AsyncResult StartAsyncOperation()
        {
            var asyncResult = new AsyncResult(this.EndUpdateRequestCallback, this.AsyncState);

            var request = new UpdateRequest
            {
                Context = this.Context
            };

            this.Transaction = new UpdateTransaction
            {
                Request = request,
                AsyncResult = asyncResult,
            };

            if (this.Context.Manifest == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Unable to send the Update request to the remote Updater Service because no manifest has been made available ({2}).", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name, this.Endpoint.RemoteIpEndPoint));

                var result = Result.BuildDisconnectedFailure();

                this.Transaction.Response = new UpdateResponse
                {
                    Failure = result.Failure,
                    Succeeded = result.Succeeded
                };

                ThreadPool.QueueUserWorkItem(_ => asyncResult.Complete());
            }
            else
            {
                Logger.Instance.WriteInfo(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Sending the Update request to the remote Updater Service at address {2}.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name, this.Endpoint.RemoteIpEndPoint));
                // Cleared before Initiate so that an identification left over from an earlier run
                // cannot satisfy this transaction.
                this.m_remoteUpdaterIdentifiedEvent.Reset();
                this.Transaction.Initiate();

                try
                {
                    var serializer = new MessageSerializer<MobileSharpMessage>(request);
                    this.Endpoint.SendData(serializer.Bytes);
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteError(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Unable to send the Update request to the remote Updater Service ({2}): {3}", this.m_remoteUpdaterService.Host.Type, this.m_remoteUpdaterService.Host.Name, this.Endpoint.RemoteIpEndPoint, e.Message));

                    var result = Result.BuildDisconnectedFailure();

                    // The failure response is stored before the completion is queued, so it is
                    // already in place when the callback reads the transaction.
                    this.Transaction.Response = new UpdateResponse
                    {
                        Failure = result.Failure,
                        Succeeded = result.Succeeded
                    };

                    // Queued rather than completed inline, so the callback runs on a pool thread
                    // after this method has returned the AsyncResult.
                    ThreadPool.QueueUserWorkItem(_ => asyncResult.Complete());
                }
            }

            return this.Transaction.AsyncResult;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Unsubscribing before Close keeps Identified from setting the closed event through this
        /// instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (this.Disposed)
            {
                return;
            }

            if (disposing)
            {
                this.m_remoteUpdaterService.Identified -= this.OnRemoteUpdaterServiceIdentified;
                this.m_remoteUpdaterIdentifiedEvent.Close();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Both conditions must hold before CompleteTransaction runs. When either is missing, the
        /// method logs which one and returns, leaving the other signal's later call to finish the
        /// transaction.
        /// </summary>
        private void EvaluateTransactionCompletion()
        {
            lock (this.m_syncRoot)
            {
                try
                {
                    // Waiting with a zero timeout only tests whether the event is set. It never
                    // blocks while the lock is held.
                    var remoteUpdaterIdentified = this.m_remoteUpdaterIdentifiedEvent.WaitOne(0);
                    if (!remoteUpdaterIdentified)
                    {
                        Logger.Instance.WriteWarning(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Transaction is not completed yet. Mobile Sharp has not been identified.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                        return;
                    }

                    if (!this.IsResponseReceived)
                    {
                        Logger.Instance.WriteWarning(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Transaction is not completed yet. Response has not been received.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                        return;
                    }

                    Logger.Instance.WriteInfo(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Update operation is completed.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                    this.CompleteTransaction();
                }
                catch (InvalidOperationException)
                {
                    /*
                     * Exception raised can be ignored.
                     * 
                     * This happens if the Disconnection occurs after EvaluateTransactionCompletion is called.
                     * The ManualResetEvent is being disposed, and this function is receiving an exception.
                     * */
                }
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so EvaluateTransactionCompletion can take m_syncRoot again
        /// on the same thread.
        /// </summary>
        private void HandleIdentifiedUpdaterService()
        {
            lock (this.m_syncRoot)
            {
                // Returns early after Dispose, so Set is not called on the closed event.
                if (this.Disposed)
                {
                    return;
                }

                Logger.Instance.WriteInfo(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Mobile Sharp has been identified.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                this.m_remoteUpdaterIdentifiedEvent.Set();
                this.EvaluateTransactionCompletion();
            }
        }

        private void OnRemoteUpdaterServiceIdentified(object sender, EventArgs e)
        {
            this.HandleIdentifiedUpdaterService();
        }

        /// <summary>
        /// Called from HandleMessage only with an UpdateResponse. A response whose RequestId
        /// differs from the current request is logged and refused without being saved.
        /// </summary>
        private bool ProcessUpdateResponse(MobileSharpResponse response)
        {
            lock (this.m_syncRoot)
            {
                if (!this.IsExpectedResponseToRequest(response))
                {
                    Logger.Instance.WriteWarning(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Update response received has an incorrect id ({2} instead of {3}).", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name, response.RequestId, this.Transaction.Request.Id));
                    return false;
                }

                Logger.Instance.WriteInfo(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Update response received from the remote Updater Service.", this.m_remoteUpdaterService.Host.Type.ToString(), this.m_remoteUpdaterService.Host.Name));
                this.SaveResponse(response);
                this.EvaluateTransactionCompletion();

                return true;
            }
        }

        #endregion
    } // class
} // namespace
