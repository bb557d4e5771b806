/*
 * Answers UDP discovery probes for a simulated unit. Start binds a non-blocking datagram socket on
 * port 48879 and posts an asynchronous receive. Each completion callback first posts the next
 * receive, then decodes the datagram, keeps its first "\r\n\r\n"-terminated message and checks it
 * as an XML request. A valid request stores the requester's declared IP, port and connection type
 * in fields, which SendDiscoveryResponse then reads to send an XML reply built from UnitXmlConfig.
 * m_listenerLock guards the listener between Start, Stop and the re-arming callback,
 * m_responseLock pairs each validation with its send, and Stop closes the socket to end the
 * receive loop.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Utilities;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace Lantedor.UnitSimulator
{
    public class DiscoveryServer
    {
        /// <summary>
        /// Raised for every log message through a null-conditional call, so with no subscribers
        /// each message is simply not delivered.
        /// </summary>
        public event EventHandler<LogArgument> LogEvent;
        /// <summary>
        /// GetDiscoveryResponse reads every reply field from this config, so it has to be assigned
        /// before any valid request arrives.
        /// </summary>
        public UnitXMLConfig UnitXmlConfig;

        /// <summary>
        /// Guards m_listener and m_discoveryListen across Start, Stop and the receive callback, so
        /// Stop cannot close the socket while the callback is posting the next receive on it.
        /// </summary>
        private readonly object m_listenerLock = new object();
        /// <summary>
        /// Serializes validation and reply, so the destination fields written by
        /// IsValidDiscoveryRequest are the ones SendDiscoveryResponse reads, even when two
        /// callbacks run at once.
        /// </summary>
        private readonly object m_responseLock = new object();
        /// <summary>
        /// These three are set by IsValidDiscoveryRequest from the request's ConnectionType,
        /// IpAddress and Port elements and read by SendDiscoveryResponse, so the reply goes to the
        /// values named in the request, not to the datagram's source endpoint.
        /// </summary>
        private string m_connectionType;
        private IPAddress m_destinationIp;
        private int m_destinationPort;
        /// <summary>
        /// False after Stop; the callback then skips EndReceiveFrom and leaves read at 0, so the
        /// datagram is ignored.
        /// </summary>
        private bool m_discoveryListen;

        private Socket m_listener;

        public DiscoveryServer()
        {
        }

        public void Start()
        {
            lock (m_listenerLock)
            {
                // Set before the first receive is posted, so a callback that completes right after
                // BeginReceiveFrom already sees listening enabled.
                m_discoveryListen = true;
                // Bound to every address: a socket bound to the NIC's own address receives no
                // broadcast probe on Linux. The units share the port (ReuseAddress), and each
                // receives a broadcast probe.
                var localAddr = NicUtilities.UseIPv4 ? IPAddress.Any : IPAddress.IPv6Any;
                EndPoint ep = new IPEndPoint(localAddr, 48879);

                // The address family follows NicUtilities.UseIPv4 just like localAddr above; the
                // two must agree or Bind throws.
                m_listener = new Socket(NicUtilities.UseIPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6,
                    SocketType.Dgram, ProtocolType.Udp);
                m_listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                m_listener.Blocking = false;

                try
                {
                    m_listener.Bind(ep);
                    // The state carries its own 1024-byte buffer and the socket, so the callback
                    // can end this receive even after m_listener has been nulled or replaced.
                    var state = new DiscoveryState
                    {
                        WorkSocket = m_listener,
                        ReceptionEndPoint = ep
                    };

                    // Only this first receive is posted here; every later one is posted by
                    // ReceiveDiscoveryConnectionDataCallback. ep is passed by ref as the endpoint
                    // type the sender's address is written into.
                    m_listener.BeginReceiveFrom(state.buffer, 0, state.buffer.Length, SocketFlags.None, ref ep,
                        ReceiveDiscoveryConnectionDataCallback, state);
                }
                catch (Exception e)
                {
                    // A failed bind or post is only logged: no receive is pending, so nothing is
                    // answered until Start runs again.
                    Log(string.Format("An exception occurred while starting the discovery server : {0}", e.Message),
                        e.StackTrace, LogArgumentSeverity.Error, e);
                }
            }
        }

        public void Stop()
        {
            lock (m_listenerLock)
            {
                // Cleared under the lock before closing, so the callback that Close triggers finds
                // listening off and does not call EndReceiveFrom.
                m_discoveryListen = false;
                if (m_listener != null)
                {
                    // Closing completes the pending receive; its callback sees m_listener null and
                    // posts no further receive, which ends the loop.
                    m_listener.Close();
                    m_listener = null;
                }
            }
        }

        #region Private Methods

        private string GetDiscoveryResponse()
        {
            // Each value is looked up by dotted path in UnitXmlConfig; a path that is absent gives
            // null.
            var ipAddress = UnitXmlConfig.GetValue("Network.1.CurrentIpAddress");
            var httpPort = UnitXmlConfig.GetValue("Network.Services.Http.Port");
            var macAddress = UnitXmlConfig.GetValue("Network.1.MacAddress");
            var companyName = UnitXmlConfig.GetValue("General.Brand.CompanyName");
            var modelName = UnitXmlConfig.GetValue("General.Brand.ModelName");
            var supportsHttps = UnitXmlConfig.GetValue("Network.Services.Http.HttpsSupported");
            var hostname = UnitXmlConfig.GetValue("Network.Hostname");

            var doc = new XmlDocument();
            // The element is never appended to doc and is written on its own, so the reply carries
            // no XML declaration.
            var el = doc.CreateElement("DaldeNiaDiscoveryReply");

            var node = doc.CreateNode(XmlNodeType.Element, "IpAddress", "");
            node.InnerText = ipAddress;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "HttpPort", "");
            node.InnerText = httpPort;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "MacAddress", "");
            node.InnerText = macAddress;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "CompanyName", "");
            node.InnerText = companyName;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "ModelName", "");
            node.InnerText = modelName;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "HttpsSupported", "");
            node.InnerText = supportsHttps;
            el.AppendChild(node);

            node = doc.CreateNode(XmlNodeType.Element, "Hostname", "");
            node.InnerText = hostname;
            el.AppendChild(node);

            var sw = new StringWriter();
            XmlWriter xmlWriter = new XmlTextWriter(sw);
            el.WriteTo(xmlWriter);
            // The blank-line terminator matches the framing the callback splits requests on, so
            // the reply is a single element followed by "\r\n\r\n".
            sw.Write("\r\n\r\n");
            return sw.ToString();
        }

        private bool IsValidDiscoveryRequest(string request)
        {
            var isValid = false;
            try
            {
                var doc = new XmlDocument();
                // With no resolver, a DOCTYPE or external entity in the request is not resolved
                // while parsing.
                doc.XmlResolver = null;
                doc.LoadXml(request);
                var root = doc.DocumentElement;
                // descendant:: finds the element at any depth under the root and takes the first
                // in document order; the root's own tag name is never checked.
                var nodeIp = root.SelectSingleNode("descendant::IpAddress");
                var nodePort = root.SelectSingleNode("descendant::Port");
                var nodeConnection = root.SelectSingleNode("descendant::ConnectionType");
                // A request that lacks any of the three elements returns false without writing the
                // destination fields.
                if (nodeIp != null && nodePort != null && nodeConnection != null)
                {
                    try
                    {
                        m_destinationIp = IPAddress.Parse(nodeIp.InnerText);
                        m_destinationPort = int.Parse(nodePort.InnerText);
                        m_connectionType = nodeConnection.InnerText;

                        // Only broadcast_udp is accepted; this throw, like a bad IP or a
                        // non-numeric port, ends in the catch below and the method returns false.
                        if (m_connectionType != "broadcast_udp")
                            throw new Exception("Connection type not supported");

                        isValid = true;
                    }
                    catch
                    {
                        // This rethrow is swallowed by the outer catch, as is malformed XML, so
                        // callers only ever see false.
                        throw new Exception("Invalid value in discovery request parameters.");
                    }
                }
            }
            catch (Exception)
            {
            }

            return isValid;
        }

        private void Log(string text, LogArgumentSeverity severity)
        {
            Log(text, string.Empty, severity, null);
        }

        protected void Log(string text, string details, LogArgumentSeverity severity, Exception innerException)
        {
            // Handlers run synchronously on whichever thread logs, including the socket callback
            // thread.
            LogEvent?.Invoke(this, new LogArgument(text, details, severity, innerException));
        }

        private void ReceiveDiscoveryConnectionDataCallback(IAsyncResult ar)
        {
            try
            {
                // The next receive is posted before this datagram is processed, so probes arriving
                // meanwhile are still picked up; holding the lock keeps Stop from closing the
                // socket between the null check and the post.
                lock (m_listenerLock)
                {
                    if (m_listener != null)
                    {
                        // This endpoint only gives BeginReceiveFrom the address type to fill in;
                        // its address and port do not filter senders.
                        var localAddr = NicUtilities.IP.Address;
                        EndPoint ep = new IPEndPoint(localAddr, 48879);

                        var newState = new DiscoveryState
                        {
                            WorkSocket = m_listener,
                            ReceptionEndPoint = ep
                        };

                        m_listener.BeginReceiveFrom(newState.buffer, 0, newState.buffer.Length, SocketFlags.None,
                            ref ep, ReceiveDiscoveryConnectionDataCallback, newState);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is logged and the current datagram is still processed below, but
                // no receive is pending afterwards, so the loop stops.
                Log(string.Format("An exception occurred while initiating a read from the client socket in the discovery server : {0}",
                        e.Message), e.StackTrace, LogArgumentSeverity.Error, e);
            }

            // Uses the socket captured in the state rather than m_listener, which may already be
            // null or replaced.
            var state = (DiscoveryState)ar.AsyncState;
            var client = state.WorkSocket;
            var read = 0;

            try
            {
                // Skipped after Stop so that read stays 0; ReceptionEndPoint receives the sender's
                // address, but the reply does not use it.
                if (m_discoveryListen)
                    read = client.EndReceiveFrom(ar, ref state.ReceptionEndPoint);
            }
            catch (Exception e)
            {
                LogArgumentSeverity severity;
                // Closing the socket makes the pending receive fail with ObjectDisposedException,
                // which is expected on Stop and so is logged only as Verbose.
                if (e is ObjectDisposedException || e.InnerException is ObjectDisposedException)
                {
                    severity = LogArgumentSeverity.Verbose;
                }
                else
                {
                    severity = LogArgumentSeverity.Error;
                }

                Log(string.Format("An exception occurred while reading data from the client socket in the discovery server : {0}", e.Message), e.StackTrace, severity, e);
            }

            // read is 0 after Stop or after an error, and nothing is answered.
            if (read > 0)
            {
                // At most 1024 bytes, the buffer size, are decoded; bytes outside ASCII become
                // '?'.
                var request = Encoding.ASCII.GetString(state.buffer, 0, read);

                // Split data by the end of message (\r\n\r\n) and take the first request found.
                var commands = request.Split(new[] {"\r\n\r\n"}, StringSplitOptions.RemoveEmptyEntries);

                // Example: "<Req>…</Req>\r\n\r\n<Other/>\r\n\r\n" splits into two entries and only
                // "<Req>…</Req>" is kept; a datagram holding only "\r\n\r\n" yields no entries and
                // is ignored.
                if (commands.Length > 0)
                {
                    request = commands[0].Trim();

                    lock (m_responseLock)
                    {
                        // Validation writes the fields that SendDiscoveryResponse reads, so both
                        // run under m_responseLock; a request that fails validation is dropped
                        // without a log entry.
                        if (IsValidDiscoveryRequest(request))
                        {
                            Log(string.Format("C->S:\r\nLantedor Protocol Discovery Request\r\n{0}", request),
                                LogArgumentSeverity.Verbose);
                            SendDiscoveryResponse();
                        }
                    }
                }
            }
        }

        private void SendDiscoveryResponse()
        {
            var response = GetDiscoveryResponse();
            var data = Encoding.ASCII.GetBytes(response);
            // The reply leaves from the NIC's own address, and port 0 lets the system pick a free
            // source port.
            var localAddr = NicUtilities.IP.Address;
            // The destination is the address and port named inside the request, so a probe can ask
            // for the reply at another host or port than its own.
            EndPoint destination = new IPEndPoint(m_destinationIp, m_destinationPort);
            EndPoint local = new IPEndPoint(localAddr, 0);

            // Create a UDP socket.
            var sender = new Socket(NicUtilities.UseIPv4 ? AddressFamily.InterNetwork : AddressFamily.InterNetworkV6,
                SocketType.Dgram, ProtocolType.Udp);
            try
            {
                sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                // IsValidDiscoveryRequest accepts only broadcast_udp, so a validated request
                // always takes this branch; the Broadcast option allows the declared destination
                // to be a broadcast address.
                if (m_connectionType == "broadcast_udp")
                {
                    sender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    sender.Bind(local);
                    // Connect on a UDP socket sends nothing; it fixes the default destination so
                    // that Send can be used.
                    sender.Connect(destination);
                    sender.Send(data);
                }

                // Logged only after a successful send; a failure skips this line and logs the
                // error instead.
                Log(string.Format("S->C:\r\nLantedor Protocol Discovery Reply\r\n{0}", response), LogArgumentSeverity.Verbose);
            }
            catch (Exception e)
            {
                Log(string.Format("An exception occurred while sending the discovery reply : {0}", e.Message),
                    e.StackTrace, LogArgumentSeverity.Error, e);
            }
            finally
            {
                // Every reply opens and closes its own socket, so no sending state outlives the
                // call.
                sender.Close();
            }
        }

        #endregion
    }
}
