/*
 * Wraps one IEndpoint connection to a remote updater agent. The constructor subscribes to the
 * endpoint's message and disconnect events, and Dispose removes those subscriptions. Incoming
 * message batches are handled under the instance lock. Each message is first offered to the
 * current operation, and only when the operation does not take it is it treated as a host
 * identification or a status notification. A disconnect is reported to listeners only when no
 * system update is running. During a system update it is only logged, and the operation stays with
 * this instance until a later TakeOver moves it.
 */
#region Usings

using Lantedor.Updater.Handlers.Management.Operations;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Service;
using Lantedor.Updater.Shared.Net;
using System;
using System.Net;

#endregion

namespace Lantedor.Updater.Handlers.HostHandlers
{
    /// <summary>
    /// Representation of a host.
    /// </summary>
    internal sealed partial class RemoteUpdaterService : IDisposable
    {
        #region Fields

        /// <summary>
        /// The underlying endpoint used to communicate with the host.
        /// </summary>
        private readonly IEndpoint m_endpoint;

        /// <summary>
        /// The provider download manager.
        /// </summary>
        private readonly ICacheLocator m_providerDownloadManager;

        /// <summary>
        /// The singular asynchronous operation asociated with the host.
        /// </summary>
        private AsynchronousOperation m_currentAsyncOperation;

        /// <summary>
        /// Indicates whether the host has already been disposed.
        /// </summary>
        private bool m_disposed = false;

        /// <summary>
        /// Synchronizes access to the current asynchronous operation.
        /// </summary>
        private readonly object m_currentAsyncOperationSyncRoot = new object();

        /// <summary>
        /// Synchronizes access to the instance.
        /// </summary>
        private readonly object m_instanceSyncRoot = new object();

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="RemoteUpdaterService"/>.
        /// </summary>
        /// <param name="endpoint">EndPoint used to communicate with the updater.</param>
        /// <param name="providerDownloadManager">Interface to find the cache locations to access the available files.</param>
        public RemoteUpdaterService(IEndpoint endpoint, ICacheLocator providerDownloadManager)
        {
            // Captured once here, not read live from the endpoint. Equals and GetHashCode compare
            // this value, so an instance's equality stays fixed for its lifetime.
            RemoteIpEndPoint = endpoint.RemoteIpEndPoint;
            m_providerDownloadManager = providerDownloadManager;
            m_endpoint = endpoint;
            // Subscribing here means messages can arrive before Host is set, so the handlers must
            // cope with an unidentified instance.
            m_endpoint.MessagesReceived += OnEndpointMessagesReceived;
            m_endpoint.Disconnected += OnEndpointDisconnected;
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Occurs when the updater service disconnects.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when the updater service is re identified.
        /// </summary>
        public event EventHandler<EventArgs> Identified;

        /// <summary>
        /// Occurs when the updater service receives a notification.
        /// </summary>
        public event EventHandler<NotificationReceivedEventArgs> NotificationReceived;

        #endregion Events

        #region Properties

        /// <summary>
        /// Gets the host information.
        /// </summary>
        public Host Host
        {
            // Null until the first HostNotificationMessage is processed. UpdateHost then replaces
            // the object, and TakeOver copies fields into it.
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the endpoint is connected.
        /// </summary>
        public bool IsConnected
        {
            get { return m_endpoint.IsConnected; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has been identified.
        /// </summary>
        public bool IsIdentified
        {
            // Identified only once a host with a non-empty name has arrived. For example, a host
            // notification whose Name is empty leaves this false.
            get { return Host is not null && !string.IsNullOrEmpty(Host.Name); }
        }

        /// <summary>
        /// Gets a value indicating whether the host is currently preforming an upgrade based on the current operation source.
        /// </summary>
        public bool IsUpgrading
        {
            // Recomputed by SetIsUpgrading whenever an operation is started, ended or transferred.
            // It is true only while the current operation is an UpdateOperation whose manifest has
            // UpdateType.System.
            get;
            private set;
        }

        /// <summary>
        /// Gets the local IP end point.
        /// </summary>
        public IPEndPoint LocalIpEndPoint
        {
            get { return m_endpoint.LocalIpEndPoint; }
        }

        public Guid PairingToken
        {
            // Casts Host without a check, so Host must already be a MobileSharpHost set by a host
            // notification before this is read.
            get { return ((MobileSharpHost)Host).PairingToken; }
        }

        /// <summary>
        /// Set by TakeOver on the replaced instance to point at the instance that took it over, and
        /// cleared by EndRequest once an operation's result is collected.
        /// </summary>
        public RemoteUpdaterService ReconnectedInstance
        {
            get;
            private set;
        }

        public IPEndPoint RemoteIpEndPoint
        {
            get;
            private set;
        }

        #endregion Properties

        #region Methods

        #region Public methods

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="RemoteUpdaterService"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Public methods

        #region Protected methods

        /// <summary>
        /// Releases the unmanaged resources and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to release only unmanaged resources.
        /// </param>
        private void Dispose(bool disposing)
        {
            // The flag turns repeated Dispose calls into no-ops. OnEndpointMessagesReceived also
            // checks it under the instance lock and drops batches that arrive after disposal.
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (!disposing)
            {
                return;
            }

            // Unsubscribing before disposing the endpoint stops its events from invoking this
            // instance's handlers afterwards.
            m_endpoint.MessagesReceived -= OnEndpointMessagesReceived;
            m_endpoint.Disconnected -= OnEndpointDisconnected;
            ((IDisposable)m_endpoint).Dispose();
        }

        #endregion Protected methods

        #region Private methods

        /// <summary>
        /// Raised when the connection is closed.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void OnEndpointDisconnected(object sender, EventArgs e)
        {
            // While a system update runs, Disconnected is not raised, so listeners keep this
            // instance and the running operation remains here for a reconnecting instance's
            // TakeOver.
            if (IsUpgrading)
            {
                Logger.Instance.WriteInfo(TraceSourceType.Handlers,
                    string.Format("[{0} {1}] Connection lost with Updater Service {2}.", Host.Type, Host.Name,
                        IsIdentified ? Host.Name + " " : string.Empty));
            }

            else
            {
                RaiseDisconnected();
            }
        }

        /// <summary>
        /// Raised when a message is received by the client.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args containing messages.</param>
        private void OnEndpointMessagesReceived(object sender, MessagesReceivedEventArgs e)
        {
            // The whole batch runs under the instance lock. This serializes it with TakeOver and
            // with other batches, so messages are handled in arrival order.
            lock (m_instanceSyncRoot)
            {
                if (m_disposed)
                {
                    return;
                }

                foreach (IUpdaterMessage updaterMessage in e.Messages)
                {
                    // Each message gets its own try block, so one failing message is logged and
                    // the rest of the batch is still handled.
                    try
                    {
                        if (updaterMessage.CanBeOffline)
                        {
                            var hostRepresentation = (IsIdentified ? Host.Type + " " + Host.Name : "Unidentified");
                            Logger.Instance.WriteDebug(TraceSourceType.Handlers, $"[{hostRepresentation}] Received message {updaterMessage.GetType().Name}.");
                        }
                        // A message the current operation accepts is not also processed as a
                        // notification.
                        if (ForwardMessageToCurrentOperation(updaterMessage))
                        {
                            continue;
                        }

                        // The two type checks are independent rather than else-if; a message is
                        // routed by its runtime type.
                        if (updaterMessage is HostNotificationMessage)
                        {
                            ProcessHostNotification(updaterMessage as HostNotificationMessage);
                        }

                        if (updaterMessage is SharpStatusNotification)
                        {
                            ProcessStatusNotification(updaterMessage as SharpStatusNotification);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.WriteError(TraceSourceType.Handlers, ex);
                    }
                }
            }
        }

        #endregion Private methods

        #endregion Methods
    }
}
