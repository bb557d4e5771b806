using System;
using System.Net;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Serialization;
using Lantedor.Updater.Shared.Diagnostics;

namespace Lantedor.Updater.Shared.Net {
    /// <summary>
    /// This class receives and transmits message from and to endpoints.
    /// </summary>
    /// <typeparam name="TMessage">The type of the message.</typeparam>
    public class ClientTransceiver<TMessage> : IClientTransceiver<TMessage>
        where TMessage : class, IUpdaterMessage {
        private readonly object m_endPointSyncRoot = new object();

        private IEndpoint m_endpoint;

        #region IClientTransceiver<TMessage> Members

        #region IClientTransceiver Members

        /// <summary>
        /// Gets a value indicating whether the client transceiver has been disposed.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if the client transceiver has been disposed; else <c>false</c>.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets or sets the remote <see cref="IPEndPoint"/> holding information about the host.
        /// </summary>
        /// <value>
        /// The <see cref="IPEndPoint"/>; else <c>null</c> if not set.
        /// </value>
        public IPEndPoint IpEndPoint { get; set; }

        /// <summary>
        /// Gets a value indicating whether the client transceiver is connected to a TCP host.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if the client is connected to a remote host; else <c>false</c>.
        /// </value>
        public bool IsConnected {
            get {
                if (IsClientEndpointDisposed)
                    return false;

                try {
                    return m_endpoint.IsConnected;
                }
                catch (ObjectDisposedException) {
                    //  Something weird has happen here. It may be that we are connecting late in the process.
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this client endpoint is been disposed or not.
        /// </summary>
        /// <value>
        /// Returns true if this endpoint has not been correctly initialize or disposed; else false.
        /// </value>
        private bool IsClientEndpointDisposed {
            get { return m_endpoint == null || m_endpoint.Disposed; }
        }

        /// <summary>
        /// Occurs when the TCP <see cref="IEndpoint"/> has been connected.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Occurs when the TCP <see cref="IEndpoint"/> has been disconnected.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when a messages is received from a <see cref="IEndpoint"/>.
        /// </summary>
        public event EventHandler<MessagesReceivedEventArgs> MessagesReceived;

        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing) {
            if (Disposed)
                return;

            Disposed = true;

            if (!disposing)
                return;

            DisposeEndpoint();
        }

        #endregion

        /// <summary>
        /// Virtual functions which notifies all inherited classes.
        /// </summary>
        /// <param name="sender">Object that sent the event.</param>
        /// <param name="e"><c>EventArgs</c> of the event that has been raised.</param>
        protected virtual void OnConnected(object sender, EventArgs e) {
        }

        /// <summary>
        /// Virtual functions which notifies all inherited classes.
        /// </summary>
        /// <param name="sender">Object that sent the event.</param>
        /// <param name="e"><c>EventArgs</c> of the event that has been raised.</param>
        protected virtual void OnDisconnected(object sender, EventArgs e) {
        }

        /// <summary>
        /// Virtual functions which notifies all inherited classes.
        /// </summary>
        /// <param name="sender">Object that sent the event.</param>
        /// <param name="e"><c>EventArgs</c> of the event that has been raised.</param>
        protected virtual void OnMessagesReceived(object sender, MessagesReceivedEventArgs e) {
        }

        private void OnEndpointConnected(object sender, EventArgs e) {
            try {
                m_endpoint.StartWaitingForMessage();
                RaiseConnected();
            }
            catch (InvalidOperationException exception) {
                // We cannot start waiting for message since the connection has been dropped
                Logger.Instance.WriteWarning(TraceSourceType.UpdaterService,
                                             String.Format(
                                                 "Endpoint got disconnected right after being connected: {0}.",
                                                 exception.Message));
                ProcessEndpointDisconnection();
            }
        }

        private void OnEndpointDisconnected(object sender, EventArgs e) {
            ProcessEndpointDisconnection();
        }

        private void OnEndpointMessagesReceived(object sender, MessagesReceivedEventArgs e) {
            RaiseMessagesReceived(e);
        }

        #region IClientTransceiver Methods

        /// <summary>
        /// Establishes a connection to a remote host.
        /// </summary>
        public void Connect() {
            if (IpEndPoint == null)
                throw new InvalidOperationException("Endpoint not specified.");

            lock (m_endPointSyncRoot) {
                CreateEndpoint();
                m_endpoint.Connect();
            }
        }

        /// <summary>
        /// Begins to asynchronously establish a connection to a remote host.
        /// </summary>
        public void ConnectAsync() {
            if (IpEndPoint == null)
                throw new InvalidOperationException("Endpoint not specified.");

            lock (m_endPointSyncRoot) {
                CreateEndpoint();
                m_endpoint.ConnectAsync();
            }
        }

        /// <summary>
        /// Disconnects this client transceiver to its remote host.
        /// </summary>
        public void Disconnect() {
            ProcessEndpointDisconnection();
        }

        /// <summary>
        /// Pushes a messages.
        /// </summary>
        /// <param name="message">The message to be pushed.</param>
        public virtual void Send(TMessage message) {
            var endpoint = m_endpoint;
            if (message == null || endpoint == null)
                return;

            try {
                var serializer = new MessageSerializer<TMessage>(message);
                endpoint.SendData(serializer.Bytes);
            }
            catch (ObjectDisposedException) {
                //  We must drop messages since we can no longer send messages to endpoint.
            }
            catch (InvalidOperationException) {
                //  The client is disconnected, messages must be dropped.
            }
        }

        #endregion

        /// <summary>
        /// Creates a new <see cref="Endpoint&lt;TMessage&gt;"/>.
        /// </summary>
        private void CreateEndpoint() {
            if (!IsClientEndpointDisposed) {
                //  This should never happen but still, since a new endpoint has been created, make sure that we're disposing the 
                //  initial one correctly.
                DisposeEndpoint();
                RaiseDisconnected();
            }

            m_endpoint = new Endpoint<TMessage>(IpEndPoint);
            m_endpoint.Connected += OnEndpointConnected;
            m_endpoint.MessagesReceived += OnEndpointMessagesReceived;
            m_endpoint.Disconnected += OnEndpointDisconnected;
        }

        /// <summary>
        /// Disposes the <see cref="IEndpoint"/>.
        /// </summary>
        private void DisposeEndpoint() {
            lock (m_endPointSyncRoot) {
                if (IsClientEndpointDisposed)
                    return;

                m_endpoint.MessagesReceived -= OnEndpointMessagesReceived;
                m_endpoint.Disconnected -= OnEndpointDisconnected;
                m_endpoint.Connected -= OnEndpointConnected;
                m_endpoint.Dispose();
            }
        }

        /// <summary>
        /// Process the disconnection of the endpoint.
        /// </summary>
        private void ProcessEndpointDisconnection() {
            lock (m_endPointSyncRoot) {
                if (IsClientEndpointDisposed)
                    return;

                DisposeEndpoint();
            }
            RaiseDisconnected();
        }

        /// <summary>
        /// Raises the <see cref="Connected"/> event.
        /// </summary>
        private void RaiseConnected() {
            try {
                var eventHandler = Connected;
                if (eventHandler != null)
                    eventHandler(this, new EventArgs());
            }
            finally {
                OnConnected(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises the <see cref="Disconnected"/> event.
        /// </summary>
        private void RaiseDisconnected() {
            OnDisconnected(this, new EventArgs());

            var eventHandler = Disconnected;
            if (eventHandler != null)
                eventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Raises the <see cref="MessagesReceived"/> event.
        /// </summary>
        /// <param name="e">The <see cref="MessagesReceivedEventArgs"/> instance containing the event data.</param>
        private void RaiseMessagesReceived(MessagesReceivedEventArgs e) {
            OnMessagesReceived(this, e);

            var eventHandler = MessagesReceived;
            if (eventHandler != null)
                eventHandler(this, e);
        }
    }
}
