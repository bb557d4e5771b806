using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Serialization;
using Lantedor.Updater.Shared.Net.NetworkInformation;

namespace Lantedor.Updater.Shared.Net {
    /// <summary>
    /// Represents the network connection to a TCP network host.
    /// </summary>
    /// <typeparam name="TMessage">The type of the message.</typeparam>
    public sealed class Endpoint<TMessage> : IEndpoint
        where TMessage : IUpdaterMessage {
        private const int DataChunk = 80000;

        private readonly byte[] m_data;
        private readonly MemoryStream m_messageBuffer = new MemoryStream(10 * DataChunk);
        private readonly UpdaterMessageReceivedEventLauncher m_messageReceivedLauncher;
        private readonly object m_networkAccessSyncRoot = new object();
        private readonly TcpClient m_tcpClient;
        private bool m_isSerializerVersionDetected;
        private NetworkStream m_networkStream;
        private Ping m_pingService;

        #region IEndpoint Members

        /// <summary>
        /// Gets a value indicating whether the endpoint has been disposed.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if the endpoint has been disposed; else <c>false</c>.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the client transceiver is connected to a TCP host.
        /// </summary>
        /// <value>
        /// Returns <c>true</c> if the client is connected to a remote host; else <c>false</c>.
        /// </value>
        public bool IsConnected {
            get {
                try {
                    return !Disposed && m_tcpClient.Connected;
                }
                catch (NullReferenceException) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="IPEndPoint"/> used for this <see cref="Endpoint"/>.
        /// </summary>
        /// <value>
        /// The local <see cref="IPEndPoint"/>.
        /// </value>
        public IPEndPoint LocalIpEndPoint { get; private set; }

        /// <summary>
        /// Gets the detected version of the message serializer.
        /// </summary>
        /// <value>
        /// The version of the remote host network serializer version.
        /// </value>
        public int MessageSerializerVersion { get; private set; }

        /// <summary>
        /// Gets the remote <see cref="IPEndPoint"/> holding information about the host; else <c>null</c>.
        /// </summary>
        /// <value>
        /// The remote <see cref="IPEndPoint"/>.
        /// </value>
        public IPEndPoint RemoteIpEndPoint { get; private set; }

        /// <summary>
        /// Gets a value indicating whether to use ping service or not.
        /// </summary>
        private bool UsePingService {
            get { return m_pingService != null; }
        }

        /// <summary>
        /// Occurs when the socket connection has been established.
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Occurs when the socket connection has been shut down.
        /// </summary>
        public event EventHandler<EventArgs> Disconnected;

        /// <summary>
        /// Occurs when messages are received by the client.
        /// </summary>
        public event EventHandler<MessagesReceivedEventArgs> MessagesReceived {
            add { m_messageReceivedLauncher.MessagesReceived += value; }
            remove { m_messageReceivedLauncher.MessagesReceived -= value; }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Endpoint&lt;TMessage&gt;"/> class.
        /// </summary>
        /// <param name="endPoint">The server's <see cref="IPEndPoint"/>.</param>
        public Endpoint(IPEndPoint endPoint) {
            MessageSerializerVersion = 2;
            m_tcpClient = new TcpClient(endPoint.AddressFamily);
            RemoteIpEndPoint = endPoint;
            m_data = new byte[DataChunk];
            m_messageReceivedLauncher = new UpdaterMessageReceivedEventLauncher();
            SetupPingService();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Endpoint&lt;TMessage&gt;"/> class.
        /// </summary>
        /// <param name="tcpClient">The <see cref="TcpClient"/>.</param>
        /// <param name="remoteIpEndPoint">The remote <see cref="IPEndPoint"/>holding information about the client.</param>
        public Endpoint(TcpClient tcpClient, IPEndPoint remoteIpEndPoint) {
            m_isSerializerVersionDetected = false;
            m_tcpClient = tcpClient;
            LocalIpEndPoint = (IPEndPoint) tcpClient.Client.LocalEndPoint;
            RemoteIpEndPoint = remoteIpEndPoint;

            if (m_tcpClient.Connected)
                m_networkStream = tcpClient.GetStream();

            m_data = new byte[DataChunk];
            m_messageReceivedLauncher = new UpdaterMessageReceivedEventLauncher();
            SetupPingService();
        }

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
        private void Dispose(bool disposing) {
            if (Disposed)
                return;

            Disposed = true;

            if (!disposing)
                return;
            
            m_messageBuffer.Dispose();

            DisposeTcpClient();

            try {
                //  We need to make sure that we call the disconnection event once we've finished to dispose the endpoint. 
                ProcessDisconnection();
            }
            catch (Exception) {
                //  Nothing to do since we are disposing this class...
            }

            //  Don't forget to dispose the ping service.
            if (m_pingService == null)
                return;

            m_pingService.ConnectionTimedOut -= OnPingServiceConnectionTimedOut;
            m_pingService.Dispose();
            m_messageReceivedLauncher.Dispose();
        }

        #endregion

        #region Socket methods

        /// <summary>
        /// Callback used when an asynchronous connection attempt is finished.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result.</param>
        private void OnBeginConnect(IAsyncResult asyncResult) {
            //  We cannot allow exceptions to bubble this method. Catching an exception of type ObjectDisposedException signifies that the current host has
            //  already been disposed and that this method call was too late.
            if (Disposed)
                return;

            try {
                //  If an error occurs, we simply disconnect the client transceiver.
                m_tcpClient.EndConnect(asyncResult);

                //  Sometimes EndConnect goes through but TcpClient is not connected...
                if (!m_tcpClient.Connected) {
                    ProcessDisconnection();
                    return;
                }

                MessageSerializer<TMessage> serializerDiscovery;

                lock (m_networkAccessSyncRoot) {
                    m_networkStream = m_tcpClient.GetStream();
                    serializerDiscovery = MessageSerializer<TMessage>.BuildVersionDiscoveryMessage();
                    m_networkStream.Write(serializerDiscovery.Bytes, 0, serializerDiscovery.Bytes.Length);
                }

                ProcessConnection();
            }
            catch (ObjectDisposedException) {
            }
            catch (Exception) {
                ProcessDisconnection();
            }
        }

        /// <summary>
        /// Callback used when data is received by the client.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result.</param>
        private void OnDataReceived(IAsyncResult asyncResult) {
            //  We cannot allow exceptions to bubble this method. Catching an exception of type 
            //  ObjectDisposedException signifies that the current client has
            //  already been disposed and that this method call was too late.
            if (Disposed)
                return;

            var bytesRead = 0;
            try {
                lock (m_networkAccessSyncRoot)
                    bytesRead = m_networkStream.EndRead(asyncResult);
            }
            catch (IOException) {
                //  We've got disconnected while receiving data.
            }
            catch (ObjectDisposedException) {
                //  We're are currently disconnected...
            }

            if (bytesRead == 0) {
                //  We were expecting some bytes, and since none are available, clearly the host has lost connectivity.
                ProcessDisconnection();
                return;
            }

            var memoryBytes = new byte[bytesRead];
            Buffer.BlockCopy(m_data, 0, memoryBytes, 0, bytesRead);

            try {
                ExtractMessagesStream(memoryBytes);

                lock (m_networkAccessSyncRoot)
                    m_networkStream.BeginRead(m_data, 0, m_data.Length, OnDataReceived, null);
            }
            catch (ObjectDisposedException) {
                //  We're already disconnected, we've nothing to do.
            }
            catch (Exception) {
                //  We probably lost connectivity, let's drop the connection.
                ProcessDisconnection();
            }
        }

        /// <summary>
        /// Callback used when data has been sent.
        /// </summary>
        /// <param name="asyncResult">The asynchronous result.</param>
        private void OnDataSent(IAsyncResult asyncResult) {
            if (Disposed)
                return;

            var 
                gracefulDisconnect = false;
            try {
                lock (m_networkAccessSyncRoot)
                    m_networkStream.EndWrite(asyncResult);

                gracefulDisconnect = true;
            }
            catch (Exception e) {
                Logger.Instance.WriteInfo(String.Format("[{0}] - Connection has been dropped. {1}",
                                                        DateTime.Now.ToLongTimeString(),
                                                        e.Message));
            }

            if (!gracefulDisconnect) {
                //  We are not connected since the send operation could not be done.
                ProcessDisconnection();
            }
        }

        /// <summary>
        /// Fires when an endpoint is not replying to a client in time.
        /// </summary>
        /// <param name="sender">The object which fires the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnPingServiceConnectionTimedOut(object sender, EventArgs e) {
            if (Disposed)
                return;

            //  The client is not replying to our request. We assume that it is disconnected.
            RaiseDisconnected();
        }

        #endregion

        #region IEndpoint Methods

        /// <summary>
        /// Establishes a connection to a remote host.
        /// </summary>
        public void Connect() {
            if (IsConnected)
                throw new InvalidOperationException("Endpoint is already connected to " + RemoteIpEndPoint + ".");

            try {
                m_tcpClient.Connect(RemoteIpEndPoint.Address, RemoteIpEndPoint.Port);

                //  Sometimes Connect() goes through but TcpClient is not connected...
                if (!m_tcpClient.Connected) {
                    ProcessDisconnection();
                    return;
                }

                MessageSerializer<TMessage> serializerDiscovery;

                lock (m_networkAccessSyncRoot) {
                    m_networkStream = m_tcpClient.GetStream();
                    serializerDiscovery = MessageSerializer<TMessage>.BuildVersionDiscoveryMessage();
                    m_networkStream.Write(serializerDiscovery.Bytes, 0, serializerDiscovery.Bytes.Length);
                }

                ProcessConnection();
            }
            catch (SocketException) {
                ProcessDisconnection();
            }
            catch (ObjectDisposedException) {
                //  If the TcpClient is being drop while trying to connect, an ObjectDisposedException will be raised.
            }
        }

        /// <summary>
        /// Begins to asynchronously establish a connection to a remote host.
        /// </summary>
        public void ConnectAsync() {
            if (IsConnected)
                throw new InvalidOperationException("Endpoint is already connected to " + RemoteIpEndPoint + ".");

            m_tcpClient.BeginConnect(RemoteIpEndPoint.Address, RemoteIpEndPoint.Port, OnBeginConnect, null);
        }

        /// <summary>
        /// Sends data to a remote host.
        /// </summary>
        /// <param name="data">The data to be sent.</param>
        public void SendData(byte[] data) {
            lock (m_networkAccessSyncRoot) {
                if (!IsConnected)
                    throw new InvalidOperationException("Data can not be sent because the endpoint is disconnected.");

                try {
                    m_networkStream.BeginWrite(data, 0, data.Length, OnDataSent, null);
                }
                catch (IOException) {
                    // We probably lost connectivity, let's drop the connection.
                    ProcessDisconnection();
                }
                catch (ObjectDisposedException) {
                    //  We're already disconnected.
                }
            }
        }

        /// <summary>
        /// Starts the endpoint waiting for a message.
        /// </summary>
        public void StartWaitingForMessage() {
            if (!IsConnected)
                throw new InvalidOperationException("Data can not be received because the endpoint is disconnected.");

            try {
                //  Let's wait forever now
                lock (m_networkAccessSyncRoot)
                    m_networkStream.BeginRead(m_data, 0, m_data.Length, OnDataReceived, null);
            }
            catch (ObjectDisposedException) {
                //  We're already disconnected, nothing to be done.
            }
            catch (NullReferenceException) {
                ProcessDisconnection();
            }
            catch (InvalidOperationException) {
                //  An asynchronous read is already in progress.
            }
            catch (IOException) {
                // We probably lost connectivity, let's drop the connection.
                ProcessDisconnection();
            }
        }

        #endregion

        /// <summary>
        /// Method which check if a message can be process by the endpoint.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Returns <c>true</c> if can be process; else <c>false</c>.</returns>
        private bool CanProcessMessage(TMessage message) {
            //  Let's detect the version of the remote host network serializer.
            var unknownMessage = (message as UnknownMessage);
            if (unknownMessage == null)
                return m_isSerializerVersionDetected;

            int serializerVersion;
            var isVersionDiscoveryMessage =
                MessageSerializer<TMessage>.IsSerializerVersionMessage(unknownMessage.Data, out serializerVersion);
            if (!isVersionDiscoveryMessage)
                return m_isSerializerVersionDetected;

            if (!m_isSerializerVersionDetected) {
                //  We've successfully detected the serializer version of other endpoint.
                MessageSerializerVersion = serializerVersion;
                m_isSerializerVersionDetected = true;

                if (MessageSerializer<TMessage>.SupportPing(MessageSerializerVersion) && UsePingService) {
                    //  Sends our own serializer version back to the remote host.
                    var serializePing = MessageSerializer<TMessage>.BuildVersionDiscoveryMessage();
                    lock (m_networkAccessSyncRoot)
                        m_networkStream.Write(serializePing.Bytes, 0, serializePing.Bytes.Length);

                    //  Start the ping service.
                    m_pingService.Start();
                }
            
            }

            //  This message is only used internally for endpoints to negotiate a version. It won't be process further.
            return false;
        }

        /// <summary>
        /// Disposes the <see cref="TcpClient"/>.
        /// </summary>
        private void DisposeTcpClient() {
            //  This is a  weird way to close a TCP connection but it's the only one that
            //  does not throw exception and behaves correctly.
            lock (m_networkAccessSyncRoot) {
                if (m_networkStream != null) {
                    m_networkStream.Close();
                    m_networkStream.Dispose();
                }
            }

            m_tcpClient.Close();
        }

        /// <summary>
        /// Extracts messages from network stream.
        /// </summary>
        /// <param name="bytes">The received bytes.</param>
        private void ExtractMessagesStream(byte[] bytes) {
            try {
                var numberOfProcessedBytes = 0;
                var bufferSize = m_messageBuffer.Position;

                //  In the worst case, all bytes in the memory buffer makes a message but we won't even know
                //  this before we've started reading it. So I choose to limit the memory of the message buffer
                //  to 10 chunks.
                var networkStreamMemoryBuffer = new byte[bytes.Length + bufferSize];
                if (bufferSize != 0) {
                    //  There's already data in this buffer. 
                    m_messageBuffer.Seek(0, SeekOrigin.Begin);
                    m_messageBuffer.Read(networkStreamMemoryBuffer, 0, (int) bufferSize);
                }

                Buffer.BlockCopy(bytes, 0, networkStreamMemoryBuffer, (int) bufferSize, bytes.Length);
                var messages = MessageSerializer<TMessage>.Deserialize(networkStreamMemoryBuffer,
                                                                       ref numberOfProcessedBytes);

                if (numberOfProcessedBytes < networkStreamMemoryBuffer.Length) {
                    //  There is still some data to keep in the memory buffer
                    m_messageBuffer.Seek(0, SeekOrigin.Begin);
                    m_messageBuffer.Write(networkStreamMemoryBuffer, numberOfProcessedBytes,
                                          networkStreamMemoryBuffer.Length - numberOfProcessedBytes);
                }
                else {
                    m_messageBuffer.Seek(0, SeekOrigin.Begin);
                }

                foreach (var message in messages)
                    message.Endpoint = this;

                if (messages.Count > 0)
                    RaiseMessagesReceived(messages);
            }
            catch (Exception exception) {
                if (!Disposed) {
                    Logger.Instance.WriteError(String.Format(
                        "[{0}] - Something went wrong in method ExtractMessagesFromInbox of data received from {1}: {2}.",
                        DateTime.Now.ToLongTimeString(), LocalIpEndPoint, exception.Message));
                }
            }
        }

        /// <summary>
        /// Determines whether the specified message is a ping request.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns><c>true</c> if it is a ping request; otherwise, <c>false</c>.</returns>
        private bool IsPingRequest(IUpdaterMessage message) {
            var pingRequest = message as Messaging.Service.PingRequest;
            if (pingRequest == null)
                return false;

            m_pingService.ProcessPingRequest(message as Messaging.Service.PingRequest);
            return true;
        }

        /// <summary>
        /// Determines whether the specified message is a ping reply.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns><c>true</c> if it is a pong reply; otherwise, <c>false</c>.</returns>
        private bool IsPongReply(IUpdaterMessage message) {
            {
                var pongReply = message as Messaging.Service.PongReply;
                if (pongReply == null)
                    return false;

                m_pingService.ProcessPongReply(message as Messaging.Service.PongReply);
                return true;
            }
        }

        /// <summary>
        /// Performs further processing after a connection was established.
        /// </summary>
        private void ProcessConnection() {
            //  Getting the local IP endpoint may only be performed after the connection has succeed.
            LocalIpEndPoint = (IPEndPoint) m_tcpClient.Client.LocalEndPoint;

            RaiseConnected();
        }

        /// <summary>
        /// Performs further processing after a disconnection occured.
        /// </summary>
        private void ProcessDisconnection() {
            try {
                DisposeTcpClient();
            }
            catch (Exception) {
                //  Ignore exceptions since we're manually dropping the connection.
            }

            try {
                if (!Disposed)
                    m_messageBuffer.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception) {
            }

            RaiseDisconnected();
        }

        /// <summary>
        /// Raises the <see cref="Connected"/> event.
        /// </summary>
        private void RaiseConnected() {
            var eventHandler = Connected;
            if (eventHandler != null)
                eventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Raises the <see cref="Disconnected"/> event.
        /// </summary>
        private void RaiseDisconnected() {
            var eventHandler = Disconnected;
            if (eventHandler != null)
                eventHandler(this, new EventArgs());
        }

        /// <summary>
        /// Raises the <see cref="MessagesReceived"/> event.
        /// </summary>
        /// <param name="messages">The messages which has been received by the client.</param>
        private void RaiseMessagesReceived(IEnumerable<TMessage> messages) {
            var updaterMessages = new List<IUpdaterMessage>();
            foreach (var m in messages) {
                if (CanProcessMessage(m) && !IsPingRequest(m) && !IsPongReply(m))
                    updaterMessages.Add(m);
            }

            if (updaterMessages.Count == 0)
                return;

            m_messageReceivedLauncher.QueueNewMessages(updaterMessages);
        }

        /// <summary>
        /// Setups ping service.
        /// </summary>
        private void SetupPingService() {
            m_pingService = new Ping(this);
            m_pingService.ConnectionTimedOut += OnPingServiceConnectionTimedOut;
        }
    }
}
