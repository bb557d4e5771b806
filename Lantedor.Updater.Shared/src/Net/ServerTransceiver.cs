/*
 * The server side of the updater's TCP messaging: listens on an address and port, wraps each
 * accepted client in an Endpoint, and raises ClientConnected, MessageReceived (one per message,
 * with the endpoint it came from) and ClientDisconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Net
{
    public sealed class ServerTransceiver<TMessage> : IServerTransceiver<TMessage>, IDisposable
        where TMessage : class, IUpdaterMessage
    {
        private readonly object m_syncRoot = new object();
        private readonly List<IEndpoint> m_endpoints = new List<IEndpoint>();
        private TcpListener m_listener;
        private bool m_disposed;

        public ServerTransceiver(IPAddress address, uint port)
        {
            IpEndPoint = new IPEndPoint(address, (int)port);
        }

        public event EventHandler<ClientConnectedEventArgs> ClientConnected;

        public event EventHandler<ClientConnectedEventArgs> ClientDisconnected;

        public event EventHandler<MessageReceivedEventArgs<TMessage>> MessageReceived;

        public IEnumerable<IEndpoint> ConnectedEndpoints
        {
            get { lock (m_syncRoot) { return m_endpoints.ToList(); } }
        }

        public IPEndPoint IpEndPoint { get; private set; }

        public bool IsConnected
        {
            get { lock (m_syncRoot) { return m_listener != null; } }
        }

        public void Connect()
        {
            lock (m_syncRoot)
            {
                if (m_listener != null)
                {
                    return;
                }

                m_listener = new TcpListener(IpEndPoint);
                m_listener.Start();
                IpEndPoint = (IPEndPoint)m_listener.LocalEndpoint;
                m_listener.BeginAcceptTcpClient(OnClientAccepted, m_listener);
            }
        }

        public void Disconnect()
        {
            List<IEndpoint> endpoints;
            lock (m_syncRoot)
            {
                if (m_listener != null)
                {
                    m_listener.Stop();
                    m_listener = null;
                }

                endpoints = m_endpoints.ToList();
                m_endpoints.Clear();
            }

            foreach (var endpoint in endpoints)
            {
                endpoint.Dispose();
            }
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_disposed = true;
            Disconnect();
        }

        public void SendMessage(IEnumerable<IEndpoint> endpoints, TMessage message)
        {
            var bytes = new MessageSerializer<TMessage>(message).Bytes;
            foreach (var endpoint in endpoints)
            {
                try
                {
                    endpoint.SendData(bytes);
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteError(TraceSourceType.Transceiver, string.Format("Unable to send a message to {0}: {1}", endpoint.RemoteIpEndPoint, e.Message));
                }
            }
        }

        private void OnClientAccepted(IAsyncResult asyncResult)
        {
            var listener = (TcpListener)asyncResult.AsyncState;
            TcpClient tcpClient;
            try
            {
                tcpClient = listener.EndAcceptTcpClient(asyncResult);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                return;
            }

            try
            {
                listener.BeginAcceptTcpClient(OnClientAccepted, listener);
            }
            catch (ObjectDisposedException)
            {
            }

            var endpoint = new Endpoint<TMessage>(tcpClient, (IPEndPoint)tcpClient.Client.RemoteEndPoint);
            endpoint.MessagesReceived += (sender, e) => OnEndpointMessagesReceived(endpoint, e);
            endpoint.Disconnected += (sender, e) => OnEndpointDisconnected(endpoint);
            lock (m_syncRoot)
            {
                m_endpoints.Add(endpoint);
            }

            var clientConnected = ClientConnected;
            if (clientConnected != null)
            {
                clientConnected(this, new ClientConnectedEventArgs(endpoint));
            }

            endpoint.StartWaitingForMessage();
        }

        private void OnEndpointDisconnected(IEndpoint endpoint)
        {
            lock (m_syncRoot)
            {
                if (!m_endpoints.Remove(endpoint))
                {
                    return;
                }
            }

            var clientDisconnected = ClientDisconnected;
            if (clientDisconnected != null)
            {
                clientDisconnected(this, new ClientConnectedEventArgs(endpoint));
            }
        }

        private void OnEndpointMessagesReceived(IEndpoint endpoint, MessagesReceivedEventArgs e)
        {
            var messageReceived = MessageReceived;
            if (messageReceived == null)
            {
                return;
            }

            foreach (var message in e.Messages.OfType<TMessage>())
            {
                messageReceived(this, new MessageReceivedEventArgs<TMessage>(endpoint, message));
            }
        }
    }
}
