/*
 * Implements the operation lifecycle and the identity of a remote updater. Each Begin method works
 * under the operation lock: it refuses to start if an operation is already held, creates the
 * matching operation, recomputes IsUpgrading and starts the operation. The matching End method
 * blocks on the wait handle, then takes the operation's transaction and disposes and clears the
 * operation, so every Begin must be ended before another can start. Equality and hashing use only
 * the captured remote address and port. TakeOver moves the running operation and host fields from
 * a lost instance to a newly connected one and then tells the operation about the new instance.
 */
#region Usings

using Lantedor.Updater.Handlers.Management.Operations;
using Lantedor.Updater.Handlers.Management.Transactions;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using System;
using System.Threading;

#endregion

namespace Lantedor.Updater.Handlers.HostHandlers
{
    /// <summary>
    /// Representation of a host.
    /// </summary>
    internal sealed partial class RemoteUpdaterService
    {
        #region Methods

        #region Public methods

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        public static bool operator !=(RemoteUpdaterService l, RemoteUpdaterService r)
        {
            // Defined through ==, so two nulls compare unequal here only when == says so, and a
            // null is unequal to any instance.
            return !(l == r);
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        public static bool operator ==(RemoteUpdaterService l, RemoteUpdaterService r)
        {
            // The reference check first makes two nulls equal. The following null checks keep
            // l.Equals from being called on null.
            if (object.ReferenceEquals(l, r))
            {
                return true;
            }

            if (l is null || r is null)
            {
                return false;
            }

            return l.Equals(r);
        }

        /// <summary>
        /// Begins to check the host.
        /// </summary>
        public Shared.Threading.AsyncResult BeginInventoryRequest(Manifest manifest, AsyncCallback callback, object asyncState)
        {
            Shared.Threading.AsyncResult asyncResult;

            // The check, creation and start all happen under one lock, so two concurrent Begin
            // calls cannot both pass CheckForCurrentOperation; the second one throws
            // InvalidOperationException.
            lock (m_currentAsyncOperationSyncRoot)
            {
                CheckForCurrentOperation();
                // Host is passed as it stands now, which is null if no host notification has
                // arrived. Update and rollback operations receive this instance instead.
                m_currentAsyncOperation = new InventoryOperation(this.Host, m_endpoint)
                {
                    Manifest = manifest,
                    AsyncState = asyncState,
                    EndInventoryRequestCallback = callback
                };

                // An inventory is never an UpdateOperation, so this leaves IsUpgrading false.
                SetIsUpgrading();

                // ForwardMessageToCurrentOperation takes the same lock, so incoming messages reach
                // the operation only after StartAsyncOperation has returned.
                asyncResult = m_currentAsyncOperation.StartAsyncOperation();
            }

            return asyncResult;
        }

        /// <summary>
        /// Begins to rollback the host.
        /// </summary>
        public Shared.Threading.AsyncResult BeginRollbackRequest(TargetContext targetContext, AsyncCallback callback, object asyncState)
        {
            Shared.Threading.AsyncResult asyncResult;

            lock (m_currentAsyncOperationSyncRoot)
            {
                CheckForCurrentOperation();
                m_currentAsyncOperation = new RollbackOperation(this, m_endpoint)
                {
                    Context = targetContext,
                    AsyncState = asyncState,
                    EndRollbackRequestCallback = callback
                };

                // A rollback is not an UpdateOperation, so disconnects during a rollback are still
                // raised.
                SetIsUpgrading();

                asyncResult = m_currentAsyncOperation.StartAsyncOperation();
            }

            return asyncResult;
        }

        /// <summary>
        /// Begins to synchronize the host.
        /// </summary>
        public Shared.Threading.AsyncResult BeginSynchronizationRequest(Manifest manifest, AsyncCallback callback, object asyncState)
        {
            Shared.Threading.AsyncResult asyncResult;

            lock (m_currentAsyncOperationSyncRoot)
            {
                CheckForCurrentOperation();
                m_currentAsyncOperation = new SynchronizationOperation(this.Host, m_endpoint, m_providerDownloadManager)
                {
                    Manifest = manifest,
                    AsyncState = asyncState,
                    EndSynchronizationRequestCallback = callback
                };

                SetIsUpgrading();

                asyncResult = m_currentAsyncOperation.StartAsyncOperation();
            }

            return asyncResult;
        }

        /// <summary>
        /// Begins to update the host.
        /// </summary>
        public Shared.Threading.AsyncResult BeginUpdateRequest(TargetContext targetContext, AsyncCallback callback, object asyncState)
        {
            Shared.Threading.AsyncResult asyncResult;

            lock (m_currentAsyncOperationSyncRoot)
            {
                CheckForCurrentOperation();
                m_currentAsyncOperation = new UpdateOperation(this, m_endpoint)
                {
                    Context = targetContext,
                    AsyncState = asyncState,
                    EndUpdateRequestCallback = callback
                };

                // IsUpgrading becomes true only if targetContext.Manifest.Metadata.UpdateType is
                // System. An update of any other type leaves disconnects reported normally.
                SetIsUpgrading();

                asyncResult = m_currentAsyncOperation.StartAsyncOperation();
            }

            return asyncResult;
        }

        /// <summary>
        /// Ends the inventory request and returns results.
        /// </summary>
        public InventoryTransaction EndInventoryRequest(IAsyncResult asyncResult)
        {
            // EndRequest returns the transaction of whatever operation is current, and the
            // argument only supplies the wait handle. The as-cast gives null when that transaction
            // is not an InventoryTransaction.
            return EndRequest(asyncResult) as InventoryTransaction;
        }

        /// <summary>
        /// Ends the rollback request and returns results.
        /// </summary>
        public RollbackTransaction EndRollbackRequest(IAsyncResult asyncResult)
        {
            return EndRequest(asyncResult) as RollbackTransaction;
        }

        /// <summary>
        /// Ends the upgrade request and returns results.
        /// </summary>
        public SynchronizationTransaction EndSynchronizationRequest(IAsyncResult asyncResult)
        {
            return EndRequest(asyncResult) as SynchronizationTransaction;
        }

        /// <summary>
        /// Ends the update request and returns results.
        /// </summary>
        public UpdateTransaction EndUpdateRequest(IAsyncResult asyncResult)
        {
            return EndRequest(asyncResult) as UpdateTransaction;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The comparison with null uses the overloaded ==, which reaches Equals only for two
            // non-null references, so it does not recurse.
            RemoteUpdaterService updaterHost = obj as RemoteUpdaterService;
            if (updaterHost == (RemoteUpdaterService)null)
            {
                return false;
            }

            // Both the address and the port must match. For example, the same address with ports
            // 5000 and 5001 gives two unequal instances.
            if (updaterHost.RemoteIpEndPoint.Address.Equals(RemoteIpEndPoint.Address))
            {
                return updaterHost.RemoteIpEndPoint.Port.Equals(RemoteIpEndPoint.Port);
            }

            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Combines the same two values that Equals compares, so equal instances always hash
            // alike.
            return RemoteIpEndPoint.Address.GetHashCode() ^ RemoteIpEndPoint.Port.GetHashCode();
        }

        /// <summary>
        /// Reconnects this instance with the existing instance.
        /// </summary>
        public void TakeOver(RemoteUpdaterService existingRemoteUpdaterService)
        {
            // Takes the instance lock, so no message batch for this instance is handled while the
            // transfer is in progress.
            lock (m_instanceSyncRoot)
            {
                try
                {
                    Logger.Instance.WriteDebug(TraceSourceType.Handlers, "Starting the take over.");
                    // If the lost instance was itself already taken over, its successor now holds
                    // the operation, so the transfer starts from that successor.
                    var remoteUpdaterService = existingRemoteUpdaterService.ReconnectedInstance ?? existingRemoteUpdaterService;

                    TransferCurrentOperation(remoteUpdaterService);
                    // Host fields are read from the instance passed in, not from its successor.
                    TransferHostInformation(existingRemoteUpdaterService.Host as MobileSharpHost);
                    // Recording this instance as the successor lets a later TakeOver against the
                    // same instance reach here.
                    remoteUpdaterService.ReconnectedInstance = this;
                    existingRemoteUpdaterService.ReconnectedInstance = this;

                    if (null != m_currentAsyncOperation)
                    {
                        // The operation learns about the new instance only after it has been moved
                        // here.
                        m_currentAsyncOperation.HandleIdentifiedUpdaterService(this);
                    }
                }
                finally
                {
                    // Completion is logged even when the transfer throws; the exception still
                    // propagates to the caller.
                    Logger.Instance.WriteDebug(TraceSourceType.Handlers, "The take over has been completed.");
                }
            }
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Verifies the existence of the current operation.
        /// </summary>
        private void CheckForCurrentOperation()
        {
            // Enforces one operation per instance. A second Begin before the matching End throws
            // without a message.
            if (m_currentAsyncOperation is not null)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Handles end method calls.
        /// </summary>
        private Transaction EndRequest(IAsyncResult asyncResult)
        {
            // Waits outside the lock. Forwarded messages need that lock, so the operation can keep
            // receiving them until it signals completion.
            asyncResult.AsyncWaitHandle.WaitOne();

            try
            {
                lock (m_currentAsyncOperationSyncRoot)
                {
                    // Collecting the transaction releases the operation, so a new Begin may start
                    // afterwards.
                    Transaction transaction = m_currentAsyncOperation.Transaction;
                    m_currentAsyncOperation.Dispose();
                    m_currentAsyncOperation = null;

                    // With no operation left, IsUpgrading drops to false, so later disconnects are
                    // raised again.
                    SetIsUpgrading();

                    return transaction;
                }
            }
            finally
            {
                // Runs even if collecting the transaction threw. The async result is disposed
                // here, so it cannot be waited on a second time.
                ReconnectedInstance = null;
                ((IDisposable)asyncResult).Dispose();
            }
        }

        /// <summary>
        /// Forwards the message to the current operation.
        /// </summary>
        /// <param name="updaterMessage">Updater message.</param>
        /// <returns>true if the operation supports the message.</returns>
        private bool ForwardMessageToCurrentOperation(IUpdaterMessage updaterMessage)
        {
            // Only MobileSharpMessage instances are offered to the operation; anything else falls
            // through to notification handling.
            if (updaterMessage is null)
            {
                return false;
            }

            var mobileSharpMessage = updaterMessage as MobileSharpMessage;
            if (mobileSharpMessage is null)
            {
                return false;
            }

            lock (m_currentAsyncOperationSyncRoot)
            {
                // Returns false when there is no operation or when the operation declines the
                // message.
                return null != m_currentAsyncOperation && m_currentAsyncOperation.HandleMessage(mobileSharpMessage);
            }
        }

        /// <summary>
        /// Processes host notification.
        /// </summary>
        /// <param name="updaterMessage">Updater message.</param>
        private void ProcessHostNotification(HostNotificationMessage updaterMessage)
        {
            // Identified is raised synchronously on the endpoint's thread while the instance lock
            // is still held.
            UpdateHost(updaterMessage.MobileSharpHost);
            RaiseIdentificationReceived();
        }

        /// <summary>
        /// Processes the status notification.
        /// </summary>
        /// <param name="sharpStatusNotification">The sharp status notification.</param>
        private void ProcessStatusNotification(SharpStatusNotification sharpStatusNotification)
        {
            // Runs on a thread-pool thread, so handlers do not run under the instance lock or
            // delay the rest of the batch. Delivery order between notifications is not guaranteed.
            ThreadPool.QueueUserWorkItem(_ => RaiseNotificationReceived(sharpStatusNotification));
        }

        /// <summary>
        /// Raises the <see cref="Disconnected" /> event.
        /// </summary>
        private void RaiseDisconnected()
        {
            // Copying the delegate to a local keeps an unsubscribe between the check and the call
            // from causing a null call. The same pattern is used in the other Raise methods.
            var handler = Disconnected;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises the <see cref="Identified" /> event.
        /// </summary>
        private void RaiseIdentificationReceived()
        {
            var handler = Identified;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises the <see cref="NotificationReceived" /> event.
        /// </summary>
        private void RaiseNotificationReceived(SharpStatusNotification notification)
        {
            var handler = NotificationReceived;
            if (handler != null)
            {
                handler(this, new NotificationReceivedEventArgs(notification));
            }
        }

        /// <summary>
        /// Sets the is upgrading flag based on the current operation.
        /// </summary>
        private void SetIsUpgrading()
        {
            if (m_currentAsyncOperation is not UpdateOperation)
            {
                IsUpgrading = false;
            }
            else
            {
                // For example, an UpdateOperation whose manifest metadata has UpdateType.Release
                // gives true, and any other update type gives false.
                IsUpgrading = ((UpdateOperation)m_currentAsyncOperation).Context.Manifest.Metadata.UpdateType == UpdateType.Release;
            }
        }

        /// <summary>
        /// Transfers the current operation.
        /// </summary>
        /// <param name="existingRemoteUpdaterService">The existing remote updater service.</param>
        private void TransferCurrentOperation(RemoteUpdaterService existingRemoteUpdaterService)
        {
            // Moves the operation rather than sharing it, so both instances recompute IsUpgrading.
            // The old instance drops to false, and its later disconnects are raised.
            lock (m_currentAsyncOperationSyncRoot)
            {
                lock (existingRemoteUpdaterService.m_currentAsyncOperationSyncRoot)
                {
                    m_currentAsyncOperation = existingRemoteUpdaterService.m_currentAsyncOperation;
                    existingRemoteUpdaterService.m_currentAsyncOperation = null;

                    SetIsUpgrading();
                    existingRemoteUpdaterService.SetIsUpgrading();
                }
            }
        }

        /// <summary>
        /// Transfers the specified host configuration to the current object.
        /// </summary>
        private void TransferHostInformation(MobileSharpHost existingMobileSharpHost)
        {
            // Nothing is copied unless both the old host and this instance's Host are
            // MobileSharpHost objects.
            if (existingMobileSharpHost is null)
            {
                return;
            }

            var mobileSharpHost = Host as MobileSharpHost;
            if (mobileSharpHost is null)
            {
                return;
            }

            mobileSharpHost.CameraOrientations = existingMobileSharpHost.CameraOrientations;
            mobileSharpHost.IpAddress = existingMobileSharpHost.IpAddress;
            mobileSharpHost.PairingPort = existingMobileSharpHost.PairingPort;
            mobileSharpHost.PatrollerId = existingMobileSharpHost.PatrollerId;
            // The name is kept from this instance's own host; the other fields come from the
            // earlier host.
            mobileSharpHost.Name = Host.Name;
        }

        /// <summary>
        /// Use the existing host when updating
        /// </summary>
        /// <param name="existingMobileSharpHost">The existing mobile sharp host.</param>
        private void UpdateHost(MobileSharpHost existingMobileSharpHost)
        {
            // Once identified, the stored values of the current host take precedence over those in
            // the incoming notification. Before identification, the incoming host is used as
            // received.
            if (IsIdentified)
            {
                existingMobileSharpHost.CameraOrientations = ((MobileSharpHost)Host).CameraOrientations;
                existingMobileSharpHost.IpAddress = ((MobileSharpHost)Host).IpAddress;
                existingMobileSharpHost.PairingPort = ((MobileSharpHost)Host).PairingPort;
                existingMobileSharpHost.PatrollerId = ((MobileSharpHost)Host).PatrollerId;
                existingMobileSharpHost.Name = Host.Name;
            }

            // Host is replaced by the notification's object, so earlier references to the previous
            // Host object no longer see later changes.
            Host = existingMobileSharpHost;
        }

        #endregion Private methods

        #endregion Methods
    }
}
