/*
 * Carries RTSP over HTTP tunnels: an HTTP handler gives up its channel, which is wrapped as an
 * HTTP-backed RTSP connection and handed to the session controller. The controller maps session
 * cookies from non-POST requests to the connection that first presented them. RTSP messages on any
 * tunnel connection are then re-attributed to the connection registered under its cookie, and a
 * connection with an unregistered cookie is closed. Add and remove hooks subscribe and unsubscribe
 * the cookie event, and every map access goes through one lock.
 */
#pragma warning disable 1591
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.Net.Streaming.Rtsp.Server;
using Lantedor.UnitSimulator.Common.Http;
using System;
using System.Collections.Generic;
using Lantedor.UnitSimulator.Common.Rtsp;
using System.Net;
using Lantedor.Net.Streaming;
using Lantedor.Net.Streaming.CommunicationChannel;

namespace Lantedor.MediaServer
{
    public class HttpBasedRtspServer : RtspServer
    {
        public HttpBasedRtspServer(int listeningPort, string name, TimeSpan keepAliveTimeout, IRtspUriBuilder uriBuilder = null,
            bool secure = false, string certificate = "", IpVersion ipVersion = IpVersion.IpDual, int rxBufferSize = 0)
      : this(listeningPort, name, keepAliveTimeout, (IPAddress)null, uriBuilder, secure, certificate, ipVersion, rxBufferSize)
        { }

        public HttpBasedRtspServer(int listeningPort, string name, TimeSpan keepAliveTimeout, IPAddress ipAddressToBind,
            IRtspUriBuilder uriBuilder = null, bool secure = false, string certificate = "", IpVersion ipVersion = IpVersion.IpDual, int rxBufferSize = 0)
        : base(listeningPort, name, keepAliveTimeout, ipAddressToBind, uriBuilder, secure, certificate, null, ipVersion, rxBufferSize)
        { }

        /// <summary>
        /// Supplying the HTTP-aware controller here is what gives tunnel connections their cookie
        /// mapping and message re-attribution.
        /// </summary>
        protected override RtspServerSessionController CreateSessionController(string name, TimeSpan keepAliveTimeout, IRtspUriBuilder uriBuilder, IRtspSecurityTokenValidator tokenValidator)
        {
            return new HttpRtspServerSessionController(name, keepAliveTimeout, uriBuilder, tokenValidator);
        }

        public void OnHttpTunnelConnection(HttpContext context)
        {
            // The HTTP context gives up its underlying channel, so the RTSP connection reads and
            // writes it directly from here on.
            ICommunicationChannel channel = context.Hijack();
            bool secure = channel is SecureCommunicationChannel;
            HttpRtspConnection newConnection = new HttpRtspConnection(channel, m_bufferPool);
            newConnection.CommandTimeout = m_responseTimeout;

            // The connection reaches the controller before its opening HTTP request is processed
            // and before reading starts, so hooks attached on registration are in place when that
            // request is handled.
            m_sessionController.OnNewConnection(newConnection);
            newConnection.ReceiveHttpRequest(context.Request);
            newConnection.StartReceiving();
        }
    }
    internal class HttpRtspServerSessionController : RtspServerSessionController
    {
        /// <summary>
        /// Cookie to connection map: holds the connection that first presented each cookie in a
        /// non-POST request.
        /// </summary>
        private readonly Dictionary<string, HttpRtspConnection> m_httpSessionMap = new Dictionary<string, HttpRtspConnection>();
        private readonly object m_httpLock = new object();

        public HttpRtspServerSessionController(string name, TimeSpan keepAliveTimeout, IRtspUriBuilder uriBuilder, IRtspSecurityTokenValidator tokenValidator) :
        base(name, keepAliveTimeout, uriBuilder, tokenValidator)
        { }

        protected virtual void OnHttpNewSessionCookieReceived(object sender, NewSessionCookieEventArgs e)
        {
            // POST requests never register a cookie; their connections are only matched against
            // one already registered.
            if (e.RequestType == HttpMethodTypes.ePOST)
            {
                return;
            }

            lock (m_httpLock)
            {
                // The first connection with a cookie wins. If a second non-POST connection
                // presents "abc" while "abc" is mapped, the second one is removed and the mapping
                // is kept.
                if (!m_httpSessionMap.ContainsKey(e.SessionCookie))
                {
                    m_httpSessionMap.Add(e.SessionCookie, e.Connection);
                }
                else
                {
                    RemoveConnection(e.Connection);
                }
            }
        }

        protected override void AddConnectionHook(RtspConnection connection)
        {
            if (connection is HttpRtspConnection)
            {
                ((HttpRtspConnection)connection).NewSessionCookieReceived += OnHttpNewSessionCookieReceived;
            }
        }

        protected override void RemoveConnectionHook(RtspConnection connection)
        {
            if (connection is HttpRtspConnection)
            {
                HttpRtspConnection httpConnection = (HttpRtspConnection)connection;
                httpConnection.NewSessionCookieReceived -= OnHttpNewSessionCookieReceived;

                lock (m_httpLock)
                {
                    // The entry is dropped only if it still points at this connection, so removing
                    // a rejected duplicate leaves the first registrant's mapping intact.
                    if (!String.IsNullOrEmpty(httpConnection.SessionCookie) && m_httpSessionMap.ContainsKey(httpConnection.SessionCookie)
                        && m_httpSessionMap[httpConnection.SessionCookie] == httpConnection)
                    {
                        m_httpSessionMap.Remove(httpConnection.SessionCookie);
                    }
                }
            }
        }

        /// <summary>
        /// The args are replaced by reference so later handling sees the mapped connection, not the
        /// one the bytes arrived on.
        /// </summary>
        protected override void OnReceiveMessageHook(ref RtspMessageReceivedEventArgs rtspargs)
        {
            if (rtspargs.Connection is HttpRtspConnection)
            {
                string sessionCookie = ((HttpRtspConnection)rtspargs.Connection).SessionCookie;
                HttpRtspConnection connection;
                lock (m_httpLock)
                {
                    connection = m_httpSessionMap.ContainsKey(sessionCookie) ? m_httpSessionMap[sessionCookie] : null;
                }

                if (connection != null)
                {
                    rtspargs = new RtspMessageReceivedEventArgs(connection, rtspargs.Message);
                }
                else
                {
                    // With no connection mapped to the cookie, the sender is closed and
                    // force-removed in one attempt, without retry.
                    rtspargs.Connection.Close();
                    RemoveConnection(rtspargs.Connection, forceRemove: true, retryIfFail: false);
                }
            }
        }
    }
}
#pragma warning restore 1591
