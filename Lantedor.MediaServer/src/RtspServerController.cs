/*
 * Bridges an RTSP server library to a MediaStreamer: incoming RTSP requests are dispatched by
 * method, turned into SDP lookups and subscribe, play, pause or unsubscribe calls on the streamer,
 * and answered asynchronously through the library callback. Alongside that it keeps a
 * lock-protected table of sessions keyed by numeric session ID. SETUP creates each entry, PLAY and
 * the library's end-of-stream event update it, and TEARDOWN deletes it. Before GetStreamsList
 * returns a copy of the table, it first prunes entries the library no longer reports. Status
 * changes are raised to listeners through MediaServerStatusChanged, and per-output throughput is
 * forwarded through ThroughputChanged.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
using System.Collections.Generic;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.Net.Streaming.Rtp;
using Lantedor.Net.Streaming.Rtsp;
using Lantedor.Net.Streaming.Rtsp.Header;
using Lantedor.Net.Streaming.Rtsp.Server;
using Lantedor.Net.Streaming.Sdp;

namespace Lantedor.MediaServer
{
    class RtspServerController
    {
        /// <summary>
        /// Created in the constructor and owned here; Stop detaches from its events and disposes
        /// it, so the controller is not usable after Stop.
        /// </summary>
        private HttpBasedRtspServer m_rtspServer;
        private MediaStreamer m_mediaStreamer;
        /// <summary>
        /// Local IPv4 address given to UDP outputs when the client destination is IPv4; OnSetup
        /// picks between this and m_localhostv6 by the destination's address family.
        /// </summary>
        private IPAddress m_localhost;
        private IPAddress m_localhostv6;
        private Logger m_logger;

        // track all the streams in the interval 
        //                         UUID          URL    destIP:Port  transport   start   status
        private Dictionary<int, Tuple<string, IPEndPoint, string, DateTime, bool>> m_streamsList;

        /// <summary>
        /// Raised after the session table has been updated, so a handler that calls GetStreamsList
        /// sees the new state.
        /// </summary>
        public event EventHandler<MediaServerStatusEventArgs> MediaServerStatusChanged;
        /// <summary>
        /// Never raised directly here: OnSetup adds whatever handlers are attached at that moment
        /// to each new MediaOutput, so handlers attached later do not reach outputs that already
        /// exist.
        /// </summary>
        public event EventHandler<MediaServerStatusEventArgs> ThroughputChanged;
        /// <summary>
        /// Guards every read and write of m_streamsList, because RTSP requests, end-of-stream
        /// events and GetStreamsList can arrive on different threads.
        /// </summary>
        private readonly object m_streamListLock = new object();

        public RtspServerController(ServerControllerConfig pConfig, MediaStreamer pMediaStreamer, Logger logger)
        {
            this.m_logger = logger;
            m_mediaStreamer = pMediaStreamer;

            // This is logged before the server is built, so it also appears when construction then
            // fails.
            m_logger.Info(string.Format("RTSP Server started on port {0}.", pConfig.Port));
            try
            {
                // use new dictionary to avoid all possible null exception
                this.m_streamsList = new Dictionary<int, Tuple<string, IPEndPoint, string, DateTime, bool>>();

                // The family is chosen from the configured local address: IPv6 if that address is
                // IPv6, otherwise IPv4.
                RtspServer.IpVersion ipVersion = pConfig.LocalHost.AddressFamily == AddressFamily.InterNetworkV6 ? RtspServer.IpVersion.IPv6 : RtspServer.IpVersion.IPv4;
                // Both flags are combined, and this is the value passed to the server, so it
                // listens for IPv4 and IPv6 clients.
                ipVersion = RtspServer.IpVersion.IPv4 | RtspServer.IpVersion.IPv6;
                m_rtspServer = new HttpBasedRtspServer(pConfig.Port, "RtspServer", TimeSpan.Zero, new RtspUriBuilder<MediaServerRtspUri>(), false, "", ipVersion);
                // Handlers are attached only after the dictionary exists, so a request arriving
                // right away always finds a table to write to.
                m_rtspServer.MessageReceived += OnReceiveMessage;
                m_rtspServer.StreamEnd += OnSessionEnd;
                m_localhost = pConfig.LocalHost;
                m_localhostv6 = pConfig.LocalHostv6;
            }
            catch (SocketException e)
            {
                // Only socket failures are wrapped with the port number; any other exception from
                // construction propagates unchanged.
                throw new Exception("Rtsp Server Port: " + pConfig.Port + " could not be initialized\r\n" + e.Message, e);
            }
        }

        public void Stop()
        {
            // Handlers are removed before disposal, so events raised while the server shuts down
            // no longer reach this controller.
            m_rtspServer.MessageReceived -= OnReceiveMessage;
            m_rtspServer.StreamEnd -= OnSessionEnd;
            m_rtspServer.Dispose();
        }

        /// <summary>
        /// Hands the server's tunnel entry point to the HTTP layer as a HandleContext delegate,
        /// letting RTSP-over-HTTP connections reach the same server and handlers.
        /// </summary>
        public HandleContext GetRtspHttpHandler()
        {
            return m_rtspServer.OnHttpTunnelConnection;
        }

        /// <summary>
        /// Returns false with an empty list when the library cannot report its sessions. Otherwise
        /// it prunes the table against the library's session IDs, then copies every remaining entry
        /// under the lock into flat tuples with the ID first. The caller gets a snapshot that later
        /// changes do not affect.
        /// </summary>
        public bool GetStreamsList(out List<Tuple<int, string, IPEndPoint, string, DateTime, bool>> streamsList)
        {
            bool success = false;
            List<Tuple<int, IPEndPoint, bool>> rtspSessions = new List<Tuple<int, IPEndPoint, bool>>();
            streamsList = new List<Tuple<int, string, IPEndPoint, string, DateTime, bool>>();
            List<int> activeSessionIDs = new List<int>();

            // get and clean sessions not belonging to rtsp from rtsp library
            if (m_rtspServer.GetStreamsList(out rtspSessions))
            {
                foreach (var tuple in rtspSessions)
                {
                    activeSessionIDs.Add(tuple.Item1);
                }
                // Cleanup runs outside the lock taken below, because CleanupStreams takes the same
                // lock itself.
                CleanupStreams(activeSessionIDs);
            }
            else
            {
                m_logger.Warning("GetStreamsList: failed to get list");
                return false;
            }

            lock (m_streamListLock)
            {
                foreach (var stream in m_streamsList)
                {
                    streamsList.Add(new Tuple<int, string, IPEndPoint, string, DateTime, bool>(stream.Key, stream.Value.Item1, stream.Value.Item2, stream.Value.Item3, stream.Value.Item4, stream.Value.Item5));
                }
                success = true;
            }
            return success;
        }

        private bool UpdateStreamsList(string sessionID, string uri, IPEndPoint destIpPort, string transport, DateTime dateTime, bool status)
        {
            bool success = false;
            int id = 0;

            if (int.TryParse(sessionID, out id))
            {
                lock (m_streamListLock)
                {
                    if (m_streamsList.ContainsKey(id))
                    {
                        // use zero values if a field is not initialized
                        IPEndPoint defaultIPEndpoint = new IPEndPoint(IPAddress.None, 0);
                        // This initial value is only a placeholder; TryGetValue below overwrites
                        // it with the stored tuple.
                        Tuple<string, IPEndPoint, string, DateTime, bool> lastStreamValue = new Tuple<string, IPEndPoint, string, DateTime, bool>("",
                                            defaultIPEndpoint, "", DateTime.MinValue, false);

                        // get the last values from the list for the session id
                        if (!m_streamsList.TryGetValue(id, out lastStreamValue))
                        {
                            return false;
                        }

                        // use last uri if no new uri in setup
                        if (String.IsNullOrEmpty(uri))
                        {
                            uri = lastStreamValue.Item1;
                        }

                        // use last destip:port if no new destip:port in setup
                        if (destIpPort.Address == IPAddress.None)
                        {
                            destIpPort = lastStreamValue.Item2;
                        }

                        // use last transport if no new transport in setup
                        if (String.IsNullOrEmpty(transport))
                        {
                            transport = lastStreamValue.Item3;
                        }

                        // use last start time if no new start time in play
                        if (dateTime == DateTime.MinValue)
                        {
                            dateTime = lastStreamValue.Item4;
                        }

                        // element is present in list => update it
                        m_streamsList.Remove(id);
                        // Tuples are immutable, so the entry is replaced by removing it and adding
                        // a new one, all within one lock.
                        m_streamsList.Add(id, new Tuple<string, IPEndPoint, string, DateTime, bool>(uri, destIpPort, transport, dateTime, status));
                        success = true;
                    }
                    else
                    {
                        // element is not present in list => add it
                        m_streamsList.Add(id, new Tuple<string, IPEndPoint, string, DateTime, bool>(uri, destIpPort, transport, dateTime, status));
                        success = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Returns true only when the ID parses and an entry was actually removed; a missing or
        /// non-numeric session gives false.
        /// </summary>
        private bool DeleteStream(string sessionID)
        {
            bool success = false;
            int id = 0;

            if (int.TryParse(sessionID, out id))
            {
                // CleanupStreams calls this while already holding m_streamListLock; C# lock is
                // reentrant on the same thread, so this does not deadlock.
                lock (m_streamListLock)
                {
                    // element is present in list => remove it
                    if (m_streamsList.ContainsKey(id))
                    {
                        m_streamsList.Remove(id);
                        success = true;
                    }
                }
            }
            return success;
        }

        /// <summary>
        /// Removes every table entry whose key is not in activeSessionIDs. Keys are first collected
        /// into a separate list, because removing from a Dictionary while enumerating it throws.
        /// With table {1, 2, 3} and active [2], sessions 1 and 3 are deleted. The result is true
        /// unless some delete failed.
        /// </summary>
        private bool CleanupStreams(List<int> activeSessionIDs)
        {
            bool ret = true;
            List<int> itemToRemove = new List<int>();

            lock (m_streamListLock)
            {
                // get session not anymore in library
                foreach (var stream in m_streamsList)
                {
                    if (!activeSessionIDs.Contains(stream.Key))
                    {
                        itemToRemove.Add(stream.Key);
                    }
                }

                // cleanup session not anymore in library
                foreach (var item in itemToRemove)
                {
                    // remove stream in list
                    ret &= DeleteStream(item.ToString());
                }
            }
            return ret;
        }

        /// <summary>
        /// Completion routine for every BeginSendResponse in this class. It pairs EndSendResponse
        /// with the original request through the RtspCallbackState passed as async state. Failures
        /// are logged as warnings and swallowed, so a lost client connection does not throw on the
        /// callback thread.
        /// </summary>
        void SendResponseCallback(IAsyncResult ar)
        {
            ///if we fail to respond, not big deal since communication fails
            RtspCallbackState state = ar.AsyncState as RtspCallbackState;

            if (state == null)
                return;

            try
            {
                state.RtspCallback.EndSendResponse(state.ReceivedEventArgs, ar);
            }
            catch (Exception e)
            {
                m_logger.Warning("SendResponseCallback: " + e.Message);
            }
        }

        /// <summary>
        /// Carries the callback and request arguments through IAsyncResult.AsyncState so that
        /// SendResponseCallback can complete the matching send.
        /// </summary>
        public class RtspCallbackState
        {
            public IRtspServerCallback RtspCallback { get; private set; }
            public RtspMessageReceivedEventArgs ReceivedEventArgs { get; private set; }

            public RtspCallbackState(IRtspServerCallback rtspCallback, RtspMessageReceivedEventArgs receivedEventArgs)
            {
                RtspCallback = rtspCallback;
                ReceivedEventArgs = receivedEventArgs;
            }
        }

        /// <summary>
        /// Entry point for MessageReceived. Anything that is not a request from an
        /// IRtspServerCallback is dropped with no reply. Each supported method goes to its handler,
        /// and any other method is answered 501 Not Implemented.
        /// </summary>
        protected void OnReceiveMessage(object from, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            IRtspServerCallback callback = from as IRtspServerCallback;
            RtspRequest request = receivedEventArgs.Message as RtspRequest;

            if (callback == null || request == null)
                return;

            //Include query in path because some clients can send path and query inside path.
            request.Url.PathAndQuery = request.Url.AbsolutePath;

            switch (request.Method)
            {
                case RtspMethodTypes.DESCRIBE:
                    {
                        OnDescribe(callback, receivedEventArgs);
                        break;
                    }
                case RtspMethodTypes.SETUP:
                    {
                        OnSetup(callback, receivedEventArgs);
                        break;
                    }
                case RtspMethodTypes.PLAY:
                    {
                        OnPlay(callback, receivedEventArgs);
                        break;
                    }
                case RtspMethodTypes.PAUSE:
                    {
                        OnPause(callback, receivedEventArgs);
                        break;
                    }
                case RtspMethodTypes.TEARDOWN:
                    {
                        OnTeardown(callback, receivedEventArgs);
                        break;
                    }
                default: //not supported methods
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotImplemented };
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                        break;
                    }
            }
        }

        /// <summary>
        /// Raised by the library when a stream ends on its own side. The streamer subscription is
        /// released by session alone, with no path, and listeners are notified. The table entry is
        /// updated rather than deleted; if TEARDOWN already removed it, UpdateStreamsList adds a
        /// fresh entry with the None endpoint and empty transport.
        /// </summary>
        protected void OnSessionEnd(object from, RtspStreamEndArgs args)
        {
            m_logger.Info(string.Format("--- RTSP:\tTeardown for session {0}", args.Session));
            m_mediaStreamer.Unsubscribe(args.Session);

            InvokeMediaServerStatusChanged(new MediaServerStatusEventArgs(false, true, args.Uri, args.Session));
        }

        // Update states then invoke event to change UI
        private void InvokeMediaServerStatusChanged(MediaServerStatusEventArgs e)
        {
            // When Streaming is false, the MinValue sentinel makes UpdateStreamsList keep the
            // entry's previous start time.
            DateTime dateTime = DateTime.MinValue;

            // set start time only for streaming state
            if (e.Streaming == true)
            {
                dateTime = DateTime.Now;
            }

            //update list
            UpdateStreamsList(e.Session, e.UrlRtsp, new IPEndPoint(IPAddress.None, 0), "", dateTime, e.Streaming);

            // invoke event
            EventHandler<MediaServerStatusEventArgs> handler = MediaServerStatusChanged;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Answers DESCRIBE only when the Accept header is exactly "application/sdp"; any other
        /// value, or no header, gets HeaderFieldNotValidForResource. A null or empty SDP from the
        /// streamer means the path is unknown and gets 404.
        /// </summary>
        protected void OnDescribe(IRtspServerCallback callback, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            RtspRequest request = receivedEventArgs.Message as RtspRequest;
            m_logger.Info(string.Format("--- RTSP:\tDescribe for path {0}!", request.Url.PathAndQuery));

            RtspHeaderField acceptHeader = request.Header.GetHeaderField("Accept");

            if(acceptHeader != null && acceptHeader.Value == "application/sdp")
            {
                string sdpStr = m_mediaStreamer.GetSdp( request.Url.PathAndQuery);

                // The Empty comparison runs first and is false for null, so null still reaches the
                // null check without an exception.
                if(sdpStr!=string.Empty && sdpStr!= null)
                {
                    SessionDescriptor sdp = SessionDescriptor.Parse(sdpStr);

                    foreach (MediaDescriptor mediaDescriptor in sdp.Media)
                    {
                        mediaDescriptor.Attributes["control"] = "rtsp://" + request.Url.Host + ":" + request.Url.Port + request.Url.PathAndQuery;
                    }

                    RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.Ok };
                    response.SetBody("application/sdp", sdp.ToString());

                    callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                        new RtspCallbackState(callback, receivedEventArgs));
                }
                else
                {
                    RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotFound };
                    callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                        new RtspCallbackState(callback, receivedEventArgs));
                }
            }
            else
            {
                RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.HeaderFieldNotValidForResource };
                callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                    new RtspCallbackState(callback, receivedEventArgs));
            }            
        }

        /// <summary>
        /// Builds a MediaOutput from the Transport header, subscribes it to the stream under the
        /// request's session and path, and echoes the client's transport header unchanged on
        /// success. UDP and TCP are handled, other transports get UnsupportedTransport, and a
        /// missing Transport header gets 400. The session table is updated after the reply whether
        /// or not Subscribe succeeded, always with status false.
        /// </summary>
        protected void OnSetup(IRtspServerCallback callback, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            RtspRequest request = receivedEventArgs.Message as RtspRequest;
            m_logger.Info(string.Format("--- RTSP:\tSetup for path {0} sessionId {1}", request.Url, request.Header.Session));
          
            AddressFamily  networkConn;
            RtspHeaderTransport transportHeader = request.Header.GetHeaderField("Transport") as RtspHeaderTransport;
            if (transportHeader != null)
            {
                if (transportHeader.Transport == "UDP")
                {
                    IPAddress destinationIP = null;
                    ushort destinationPortRecord = 0;
                    ushort destinationPortRtcp = 0;

                    // For multicast, the destination address and ports come from the header
                    // itself. For unicast, packets go to the address the request came from, on the
                    // client's RTP and RTCP ports.
                    if (transportHeader.TransportMode == "multicast") //unicast by default
                    {
                        destinationIP = transportHeader.Destination;
                        destinationPortRecord = (ushort)transportHeader.PortRtp;
                        destinationPortRtcp = (ushort)transportHeader.PortRtcp;

                        // A multicast request that names no destination, or a non-multicast one,
                        // is refused before any output is created.
                        if (destinationIP == null || !IsMulticastAddress(destinationIP))
                        {
                            RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.UnsupportedTransport };
                            callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                                new RtspCallbackState(callback, receivedEventArgs));
                            return;
                        }
                    }
                    else
                    {
                        destinationIP = request.ReceivedFrom.Address;
                        destinationPortRecord = (ushort)transportHeader.ClientPortRtp;
                        destinationPortRtcp = (ushort)transportHeader.ClientPortRtcp;
                    }

                    //The description of the following code is at http://msdn.microsoft.com/en-us/library/6y0e13d3%28VS.85%29.aspx
                    networkConn = destinationIP.AddressFamily;

                    // The local address must match the destination's family, so an IPv6 client is
                    // served from m_localhostv6 and any other from m_localhost.
                    IPAddress localhost = networkConn == AddressFamily.InterNetworkV6 ? m_localhostv6 : m_localhost;

                    MediaOutput mediaOutput = MediaOutputFactory.CreateOutput(ProtocolType.Udp, destinationIP, destinationPortRecord, localhost, destinationPortRtcp, m_logger);
                    mediaOutput.ThroughputChanged += ThroughputChanged;
                    

                    if (m_mediaStreamer.Subscribe(request.Header.Session, request.Url.PathAndQuery, mediaOutput))
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.Ok };
                        response.Header.AddHeaderField(transportHeader);
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }
                    else
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotFound };
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }
                    // Records the RTP destination, not the RTCP one, as the session's endpoint;
                    // for multicast this is the group address, not the client.
                    UpdateStreamsList(request.Header.Session, request.Url.PathAndQuery, new IPEndPoint(destinationIP, destinationPortRecord),
                                        "UDP", DateTime.Now, false);
                }
                else if (transportHeader.Transport == "TCP")
                {
                    // Interleaved output sends media over the RTSP connection itself through the
                    // callback, starting at the client's first interleaved channel.
                    MediaOutput mediaOutput = MediaOutputFactory.CreateOutput(ProtocolType.Tcp, callback, transportHeader.InterleavedFirst);
                    mediaOutput.ThroughputChanged += ThroughputChanged;

                    if (m_mediaStreamer.Subscribe(request.Header.Session, request.Url.PathAndQuery, mediaOutput))
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.Ok };
                        response.Header.AddHeaderField(transportHeader);
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }
                    else
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotFound };
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }

                    // store destip:port in uui for unique id
                    IPAddress remoteIP = request.ReceivedFrom.Address;
                    ushort remotePort = 0;
                    // If the port text does not parse as UInt16, remotePort stays 0 and the entry
                    // records port 0.
                    UInt16.TryParse(request.ReceivedFrom.Port.ToString(), out remotePort);
                    UpdateStreamsList(request.Header.Session, request.Url.PathAndQuery, new IPEndPoint(remoteIP, remotePort),
                                       "TCP", DateTime.Now, false);
                }
                else
                {
                    RtspResponse response = new RtspResponse
                    {
                        Status = RtspResponseStatusCodes.UnsupportedTransport
                    };
                    callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                        new RtspCallbackState(callback, receivedEventArgs));
                }
            }
            else
            {
                RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.BadRequest };
                callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                    new RtspCallbackState(callback, receivedEventArgs));
            }            
        }

        private static bool IsMulticastAddress(IPAddress address)
        {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return address.IsIPv6Multicast;
            }
            byte[] bytes = address.GetAddressBytes();
            return bytes.Length == 4 && bytes[0] >= 224 && bytes[0] <= 239;
        }

        /// <summary>
        /// Builds playback parameters from the request headers, starts the stream, and replies with
        /// Range and Rtp-Info when the streamer reports RTP info. Listeners are notified only after
        /// a successful Play. An ArgumentOutOfRangeException for AbsoluteBegin becomes
        /// InvalidRange; other ArgumentOutOfRangeExceptions are rethrown, and parse errors from
        /// GetPlayParams are not caught here.
        /// </summary>
        protected void OnPlay(IRtspServerCallback callback, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            RtspRequest request = receivedEventArgs.Message as RtspRequest;
            try
            {
                MediaPlaybackParams playParams = GetPlayParams(request.Header);
                RtspHeaderField rangeHeader = null;

                //Range header should always exist in" Play" method call according to RFC 2326.
                foreach (string header in request.Header.Headers)
                {
                    // Scans raw header lines, so any line containing "Range" matches, and the last
                    // match wins. "Range: npt=0.000-" splits into exactly two parts and is echoed
                    // back. A value holding further colons, such as a clock time, splits into more
                    // parts and is not echoed.
                    if (header.Contains("Range"))
                    {
                        string[] strSplit = header.Split(new char[] { ':' });
                        if (strSplit.Length == 2)
                        {
                            string value = strSplit[0];
                            string uri = strSplit[1];
                            rangeHeader = new RtspHeaderField(value, uri);
                        }
                    }
                }

                // Play is keyed by session and path, so it relies on an earlier SETUP having
                // subscribed this session to the same path.
                if (m_mediaStreamer.Play(request.Header.Session, request.Url.PathAndQuery, playParams))
                {
                    string strRtpInfo = m_mediaStreamer.GetRtpInfo(request.Url.PathAndQuery);
                    // Empty Rtp-Info gives a bare 200 with neither a Range nor an Rtp-Info header.
                    if (strRtpInfo != string.Empty)
                    {
                        m_logger.Info(string.Format("--- RTSP:\tPlay for path {0} sessionId {1} RtpInfo {2}", request.Url, request.Header.Session, strRtpInfo));

                        RtspResponse response = new RtspResponse();
                        response.Status = RtspResponseStatusCodes.Ok;

                        if (rangeHeader != null)
                        {
                            response.Header.AddHeaderField(rangeHeader);
                        }
                        else
                        {
                            // When no Range line could be echoed, the reply states the absolute
                            // start actually used by the playback.
                            response.Header.AddHeaderField(new RtspHeaderRange
                            {
                                AbsoluteTimeStart = playParams.AbsoluteBegin
                            });
                        }
                        
                        response.Header.AddHeaderField(new RtspHeaderField("Rtp-Info", strRtpInfo));
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }
                    else
                    {
                        RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.Ok };
                        callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                            new RtspCallbackState(callback, receivedEventArgs));
                    }
                    // A successful Play sets the table entry's start time to now and marks it
                    // streaming.
                    InvokeMediaServerStatusChanged(new MediaServerStatusEventArgs(true, true,
                                        request.Url.PathAndQuery, request.Header.Session));
                }
                else
                {
                    RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotFound };
                    callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                        new RtspCallbackState(callback, receivedEventArgs));
                }
            }
            catch (ArgumentOutOfRangeException e) //catch invalid Range value
            {
                if (e.ParamName == "AbsoluteBegin")
                {
                    RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.InvalidRange };
                    callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                         new RtspCallbackState(callback, receivedEventArgs));
                }
                else
                {
                    // Only an out-of-range begin time maps to an RTSP error; any other
                    // out-of-range argument is passed up to the caller.
                    throw e;
                }
            }
        }

        /// <summary>
        /// Pause forwards to the streamer by session and path and leaves the session table as it
        /// is, so the entry keeps its streaming status and start time.
        /// </summary>
        private void OnPause(IRtspServerCallback callback, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            RtspRequest request = receivedEventArgs.Message as RtspRequest;
            m_logger.Info(string.Format("--- RTSP:\tPause for path {0} sessionId {1}", request.Url, request.Header.Session));

            if (m_mediaStreamer.Pause(request.Header.Session, request.Url.PathAndQuery))
            {
                RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.Ok };
                callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                    new RtspCallbackState(callback, receivedEventArgs));
            }
            else
            {
                RtspResponse response = new RtspResponse { Status = RtspResponseStatusCodes.NotFound };
                callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                    new RtspCallbackState(callback, receivedEventArgs));
            }
        }

        /// <summary>
        /// Range times equal to DateTime.MaxValue count as unset, so those fields keep their
        /// defaults. Speed, Scale and keyframe interval are parsed with the invariant culture, so
        /// "1.5" means one and a half under any locale. X-BitRate uses int.Parse with the current
        /// culture. A malformed value throws from here.
        /// </summary>
        private MediaPlaybackParams GetPlayParams(RtspHeader rtspHeader)
        {
            MediaPlaybackParams playParams = new MediaPlaybackParams();

            RtspHeaderRange rangeHeader = rtspHeader.GetHeaderField("Range") as RtspHeaderRange;
            if (rangeHeader != null)
            {
                if (rangeHeader.AbsoluteTimeStart != DateTime.MaxValue)
                {
                    playParams.AbsoluteBegin = rangeHeader.AbsoluteTimeStart;
                }
                if (rangeHeader.AbsoluteTimeStop != DateTime.MaxValue)
                {
                    playParams.AbsoluteEnd = rangeHeader.AbsoluteTimeStop;
                }
            }

            RtspHeaderField speedHeader = rtspHeader.GetHeaderField("Speed");
            if (speedHeader != null)
            {
                playParams.Speed = float.Parse(speedHeader.Value, CultureInfo.InvariantCulture);
            }

            RtspHeaderField scaleHeader = rtspHeader.GetHeaderField("Scale");
            if (scaleHeader != null)
            {
                playParams.Scale = float.Parse(scaleHeader.Value, CultureInfo.InvariantCulture);
            }

            RtspHeaderField keyframesOnly = rtspHeader.GetHeaderField("X-Keyframes-Only");
            if (keyframesOnly != null)
            {
                // Boolean.Parse accepts "true" or "false" in any letter case and throws on
                // anything else, such as "1".
                playParams.KeyframesOnly = Boolean.Parse(keyframesOnly.Value);
            }

            RtspHeaderField keyframesInterval = rtspHeader.GetHeaderField("X-Keyframes-Interval");
            if (keyframesInterval != null)
            {
                playParams.KeyframesInterval = float.Parse(keyframesInterval.Value, CultureInfo.InvariantCulture);
            }

            RtspHeaderField bitRate = rtspHeader.GetHeaderField("X-BitRate");
            if (bitRate != null)
            {
                playParams.Bitrate = int.Parse(bitRate.Value);
            }
            else
            {
                // A missing bitrate is only logged at debug level; Bitrate keeps its default.
                m_logger.Debug(string.Format("--- RTSPServerController:\tX-BitRate not found. Heather fields: {0}",
                    rtspHeader.HeaderFields.ToString()));
            }
            return playParams;
        }

        /// <summary>
        /// Unsubscribes the session from the path, answers 200 whether or not a stream existed, and
        /// removes the table entry afterwards. The library's StreamEnd may still arrive later and
        /// is handled in OnSessionEnd.
        /// </summary>
        protected void OnTeardown(IRtspServerCallback callback, RtspMessageReceivedEventArgs receivedEventArgs)
        {
            RtspRequest request = receivedEventArgs.Message as RtspRequest;
            m_logger.Info(string.Format("--- RTSP:\tTeardown for path {0} sessionId {1}", request.Url, request.Header.Session));

            m_mediaStreamer.Unsubscribe(request.Header.Session, request.Url.PathAndQuery);
            RtspResponse response = new RtspResponse {Status = RtspResponseStatusCodes.Ok};
            callback.BeginSendResponse(receivedEventArgs, response, SendResponseCallback,
                new RtspCallbackState(callback, receivedEventArgs));

            DeleteStream(request.Header.Session);
        }                    
    }
}
