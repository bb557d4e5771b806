/*
 * The RTSP server: listens on TCP (IPv4 and/or IPv6), wraps each accepted socket in an
 * RtspConnection and hands it to the session controller. The controller answers OPTIONS and the
 * keep-alive GET/SET_PARAMETER itself, hands out session ids on SETUP, checks the security token
 * when a validator is set, and passes the other requests to MessageReceived with the connection as
 * sender (the IRtspServerCallback that answers). A closed connection ends its sessions (StreamEnd).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lantedor.Memory;
using Lantedor.Net.Streaming.CommunicationChannel;

namespace Lantedor.Net.Streaming.Rtsp.Server
{
    public interface IRtspServerCallback
    {
        IAsyncResult BeginSendResponse(RtspMessageReceivedEventArgs request, RtspResponse response, AsyncCallback callback, object state);

        void EndSendResponse(RtspMessageReceivedEventArgs request, IAsyncResult result);

        /// <summary>Sends data interleaved on the RTSP connection, on the given channel.</summary>
        void SendData(int channel, byte[] data, int offset, int length);
    }

    public class RtspServerSessionController : IDisposable
    {
        private class SessionInfo
        {
            public RtspConnection Connection;
            public string Uri;
            public bool Playing;
        }

        private const string PublicMethods = "OPTIONS, DESCRIBE, SETUP, PLAY, PAUSE, TEARDOWN, GET_PARAMETER, SET_PARAMETER";
        private static int s_nextSessionId = new Random().Next(10000, 1000000);

        private readonly IRtspUriBuilder m_uriBuilder;
        private readonly IRtspSecurityTokenValidator m_tokenValidator;
        private readonly List<RtspConnection> m_connections = new List<RtspConnection>();
        private readonly Dictionary<string, SessionInfo> m_sessions = new Dictionary<string, SessionInfo>();
        private readonly object m_lock = new object();

        public RtspServerSessionController(string name, TimeSpan keepAliveTimeout, IRtspUriBuilder uriBuilder, IRtspSecurityTokenValidator tokenValidator)
        {
            Name = name;
            KeepAliveTimeout = keepAliveTimeout;
            m_uriBuilder = uriBuilder;
            m_tokenValidator = tokenValidator;
        }

        public string Name { get; private set; }

        public TimeSpan KeepAliveTimeout { get; private set; }

        public event EventHandler<RtspMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<RtspStreamEndArgs> StreamEnd;

        public void OnNewConnection(RtspConnection connection)
        {
            connection.UriBuilder = m_uriBuilder;
            connection.MessageReceived += OnConnectionMessageReceived;
            connection.ConnectionReset += OnConnectionReset;
            lock (m_lock)
            {
                m_connections.Add(connection);
            }
            AddConnectionHook(connection);
        }

        public void RemoveConnection(RtspConnection connection)
        {
            RemoveConnection(connection, false, true);
        }

        public void RemoveConnection(RtspConnection connection, bool forceRemove, bool retryIfFail)
        {
            List<KeyValuePair<string, SessionInfo>> ended;
            lock (m_lock)
            {
                if (!m_connections.Remove(connection) && !forceRemove)
                {
                    return;
                }
                ended = m_sessions.Where(s => s.Value.Connection == connection).ToList();
                foreach (var session in ended)
                {
                    m_sessions.Remove(session.Key);
                }
            }
            connection.MessageReceived -= OnConnectionMessageReceived;
            connection.ConnectionReset -= OnConnectionReset;
            RemoveConnectionHook(connection);
            foreach (var session in ended)
            {
                EventHandler<RtspStreamEndArgs> handler = StreamEnd;
                if (handler != null)
                {
                    handler(this, new RtspStreamEndArgs(session.Key, session.Value.Uri));
                }
            }
            connection.Dispose();
        }

        protected virtual void AddConnectionHook(RtspConnection connection)
        {
        }

        protected virtual void RemoveConnectionHook(RtspConnection connection)
        {
        }

        /// <summary>May replace the arguments, e.g. with the connection that must carry the answers.</summary>
        protected virtual void OnReceiveMessageHook(ref RtspMessageReceivedEventArgs rtspargs)
        {
        }

        public bool GetStreamsList(out List<Tuple<int, IPEndPoint, bool>> sessions)
        {
            sessions = new List<Tuple<int, IPEndPoint, bool>>();
            lock (m_lock)
            {
                foreach (var session in m_sessions)
                {
                    int id;
                    if (int.TryParse(session.Key, out id))
                    {
                        sessions.Add(Tuple.Create(id, session.Value.Connection.RemoteEndPoint, session.Value.Playing));
                    }
                }
            }
            return true;
        }

        private void OnConnectionReset(object sender, EventArgs e)
        {
            RemoveConnection((RtspConnection)sender);
        }

        private void Answer(RtspMessageReceivedEventArgs args, RtspResponseStatusCodes status, string publicMethods = null)
        {
            var response = new RtspResponse { Status = status };
            if (publicMethods != null)
            {
                response.Header.AddHeaderField(new Header.RtspHeaderField("Public", publicMethods));
            }
            RtspConnection connection = args.Connection;
            connection.EndSendResponse(args, connection.BeginSendResponse(args, response, null, null));
        }

        private void OnConnectionMessageReceived(object sender, RtspMessageReceivedEventArgs args)
        {
            OnReceiveMessageHook(ref args);
            RtspRequest request = args.Message as RtspRequest;
            if (request == null || args.Connection.IsDisposed)
            {
                return;
            }
            if (m_tokenValidator != null && !m_tokenValidator.Validate(request))
            {
                Answer(args, RtspResponseStatusCodes.Unauthorized);
                return;
            }
            string session = request.Header.Session;
            SessionInfo info = null;
            if (session != null)
            {
                lock (m_lock)
                {
                    m_sessions.TryGetValue(session, out info);
                }
            }
            switch (request.Method)
            {
                case RtspMethodTypes.OPTIONS:
                    Answer(args, RtspResponseStatusCodes.Ok, PublicMethods);
                    return;
                case RtspMethodTypes.GET_PARAMETER:
                case RtspMethodTypes.SET_PARAMETER:
                    Answer(args, session == null || info != null ? RtspResponseStatusCodes.Ok : RtspResponseStatusCodes.SessionNotFound);
                    return;
                case RtspMethodTypes.DESCRIBE:
                    break;
                case RtspMethodTypes.SETUP:
                    if (session == null)
                    {
                        session = Interlocked.Increment(ref s_nextSessionId).ToString();
                        request.Header.Session = session;
                    }
                    if (info == null)
                    {
                        lock (m_lock)
                        {
                            m_sessions[session] = new SessionInfo { Connection = args.Connection, Uri = request.Url.PathAndQuery };
                        }
                    }
                    break;
                default:
                    if (session == null || info == null)
                    {
                        Answer(args, RtspResponseStatusCodes.SessionNotFound);
                        return;
                    }
                    break;
            }

            EventHandler<RtspMessageReceivedEventArgs> handler = MessageReceived;
            if (handler != null)
            {
                handler(args.Connection, args);
            }
            else
            {
                Answer(args, RtspResponseStatusCodes.NotImplemented);
            }

            if (info != null)
            {
                lock (m_lock)
                {
                    if (request.Method == RtspMethodTypes.PLAY)
                    {
                        info.Playing = true;
                    }
                    else if (request.Method == RtspMethodTypes.PAUSE)
                    {
                        info.Playing = false;
                    }
                    else if (request.Method == RtspMethodTypes.TEARDOWN)
                    {
                        m_sessions.Remove(session);
                    }
                }
            }
        }

        public void Dispose()
        {
            List<RtspConnection> connections;
            lock (m_lock)
            {
                connections = m_connections.ToList();
            }
            foreach (RtspConnection connection in connections)
            {
                RemoveConnection(connection);
            }
        }
    }

    public class RtspServer : IDisposable
    {
        [Flags]
        public enum IpVersion
        {
            IPv4 = 1,
            IPv6 = 2,
            IpDual = IPv4 | IPv6
        }

        protected readonly IBufferPool m_bufferPool;
        protected TimeSpan m_responseTimeout;
        protected readonly RtspServerSessionController m_sessionController;
        private readonly List<TcpListener> m_listeners = new List<TcpListener>();
        private volatile bool m_disposed;

        public RtspServer(int listeningPort, string name, TimeSpan keepAliveTimeout, IPAddress ipAddressToBind, IRtspUriBuilder uriBuilder,
            bool secure, string certificate, IRtspSecurityTokenValidator tokenValidator, IpVersion ipVersion, int rxBufferSize)
        {
            if (secure)
            {
                throw new NotSupportedException("RTSP over TLS is not available in this server.");
            }
            Name = name;
            m_bufferPool = new MemoryBufferPool(name);
            m_responseTimeout = keepAliveTimeout;
            m_sessionController = CreateSessionController(name, keepAliveTimeout, uriBuilder, tokenValidator);
            m_sessionController.MessageReceived += (sender, args) => MessageReceived?.Invoke(sender, args);
            m_sessionController.StreamEnd += (sender, args) => StreamEnd?.Invoke(this, args);

            if (ipAddressToBind != null)
            {
                StartListener(ipAddressToBind, listeningPort);
            }
            else
            {
                if ((ipVersion & IpVersion.IPv4) != 0)
                {
                    StartListener(IPAddress.Any, listeningPort);
                }
                if ((ipVersion & IpVersion.IPv6) != 0 && Socket.OSSupportsIPv6)
                {
                    try
                    {
                        StartListener(IPAddress.IPv6Any, listeningPort);
                    }
                    catch (SocketException)
                    {
                        // No IPv6 on this host, or the IPv4 listener already covers it.
                        if (m_listeners.Count == 0)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        public string Name { get; private set; }

        public event EventHandler<RtspMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<RtspStreamEndArgs> StreamEnd;

        /// <summary>Called by the constructor; servers with their own kind of connections give their controller.</summary>
        protected virtual RtspServerSessionController CreateSessionController(string name, TimeSpan keepAliveTimeout, IRtspUriBuilder uriBuilder, IRtspSecurityTokenValidator tokenValidator)
        {
            return new RtspServerSessionController(name, keepAliveTimeout, uriBuilder, tokenValidator);
        }

        private void StartListener(IPAddress address, int port)
        {
            var listener = new TcpListener(address, port);
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            }
            listener.Start();
            m_listeners.Add(listener);
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = Name + " accept" }.Start();
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (!m_disposed)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    break;
                }
                socket.NoDelay = true;
                var connection = new RtspConnection(new SocketCommunicationChannel(socket), m_bufferPool);
                connection.CommandTimeout = m_responseTimeout;
                m_sessionController.OnNewConnection(connection);
                connection.StartReceiving();
            }
        }

        public bool GetStreamsList(out List<Tuple<int, IPEndPoint, bool>> sessions)
        {
            return m_sessionController.GetStreamsList(out sessions);
        }

        public void Dispose()
        {
            m_disposed = true;
            foreach (TcpListener listener in m_listeners)
            {
                listener.Stop();
            }
            m_sessionController.Dispose();
        }
    }
}
