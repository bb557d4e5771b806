/*
 * Sends each frame as a UDP datagram to a destination endpoint, and secondary frames to the same
 * address on an optional second port. The constructor creates a UdpClient of the destination's
 * address family and binds it to an OS-chosen port. For multicast destinations it sets a TTL and,
 * if configured, joins the group. Sends are asynchronous: SendCallback releases the frame's args,
 * ends the send and reports the byte count. Frames arriving before Start or after Stop are
 * released immediately.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Lantedor.Configuration;
using Lantedor.UnitSimulator.Common;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Sends media frame by UDP.
    /// </summary>
    internal class UdpMediaOutput : MediaOutput
    {
        private string m_name;
        private bool m_running;
        private Logger m_logger;
        private IPEndPoint m_remoteEndPoint;
        /// <summary>
        /// Stays null when no secondary port was given; SendSecondary then releases frames without
        /// sending.
        /// </summary>
        private readonly IPEndPoint m_secondaryRemoteEndPoint;
        private UdpClient m_udpClient;

        public UdpMediaOutput(IPAddress destinationAddr, ushort destinationPort, IPAddress localhost, Logger logger)
            : this(destinationAddr, destinationPort, localhost, null, logger)
        {}

        public UdpMediaOutput(IPAddress destinationAddr, ushort destinationPort, IPAddress localhost, ushort? secondaryDestinationPort, Logger logger)
        {
            m_logger = logger;

            m_remoteEndPoint = new IPEndPoint(destinationAddr, destinationPort);
            m_udpClient = new UdpClient(m_remoteEndPoint.AddressFamily);
            // Port 0 lets the OS pick the source port. The local address is the destination itself
            // when it is a loopback address, otherwise the configured local host.
            var localEndpoint = IPAddress.IsLoopback(destinationAddr) ?
                                    new IPEndPoint(destinationAddr, 0) :
                                    new IPEndPoint(localhost, 0);
            m_udpClient.Client.Bind(localEndpoint);

            // Multicast is detected from the first address byte; see IsMulticastAddress.
            if (IsMulticastAddress(destinationAddr.GetAddressBytes()))
            {
                MulticastConfigurationSection mcSettings = GlobalConfigurationManager.GetConfigurationSection<MulticastConfigurationSection>("GeneralSettings");
                m_logger.Info("Multicast option: SenderAddMembership is " + mcSettings.SenderAddMembership.ToString());

                // A TTL of 128 lets multicast datagrams pass through up to 128 router hops.
                m_udpClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 128);
                if (mcSettings.SenderAddMembership == true)
                {
                    m_udpClient.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(destinationAddr));
                }
            }

            m_name = "udp:" + destinationAddr + ":" + destinationPort;

            m_running = false;

            if (secondaryDestinationPort != null)
            {
                m_secondaryRemoteEndPoint = new IPEndPoint(destinationAddr, secondaryDestinationPort.Value);
            }
        }

        public bool IsMulticastAddress(byte[] address)
        {
            return (((address[0] & 0xff) >> 4) == 14);
        }

        public override string UniqueId
        {
            get { return m_name; }
        }

        public override void Send(MediaSourceArgs args)
        {
            if (m_running)
            {
                // Do not allow exceptions from send to disconnect the source. As long as Udp client exists
                // give it the chance to reconnect.
                try
                {
                    // The args travel in the async state and stay unreleased until SendCallback
                    // runs, so the buffer is not handed back while the send may still read it.
                    m_udpClient.BeginSend(args.Buffer.Data, args.Buffer.DataLength, m_remoteEndPoint, SendCallback,
                                         new SendContext { UdpMediaOutputCtx = this, MediaSourceArgsToDispose = args });
                }
                catch (SocketException e)
                {
                    if (m_logger != null)
                    {
                        m_logger.Fatal("MediaOutputFactory failed. Reason: " + e.Message);
                    }
                    // A synchronous SocketException means the callback will not receive these
                    // args, so they are released here.
                    args.Release();
                }
            }
            else
            {
                args.Release();
            }
        }

        public override void SendSecondary(MediaSourceArgs args)
        {
            if (m_running && m_secondaryRemoteEndPoint != null)
            {
                // Do not allow exceptions from send to disconnect the source. As long as Udp client exists
                // give it the chance to reconnect.
                try
                {
                    m_udpClient.BeginSend(args.Buffer.Data, args.Buffer.DataLength, m_secondaryRemoteEndPoint, SendCallback,
                                          new SendContext { UdpMediaOutputCtx = this, MediaSourceArgsToDispose = args });
                }
                catch (SocketException)
                {
                    args.Release();
                }
            }
            else
            {
                args.Release();
            }
        }

        /// <summary>
        /// Bundles the output and the args into one object that is boxed as the async state for
        /// BeginSend and unpacked in SendCallback.
        /// </summary>
        private struct SendContext
        {
            public UdpMediaOutput UdpMediaOutputCtx;
            public MediaSourceArgs MediaSourceArgsToDispose;
        }

        /// <summary>
        /// Completes an asynchronous send. The args are released before EndSend so that a failing
        /// send still frees the buffer. If EndSend throws, the error is logged and count stays 0,
        /// so ThroughputEvent still fires, reporting zero bytes.
        /// </summary>
        public void SendCallback(IAsyncResult ar)
        {
            // Unboxing copies the struct, so clearing its field below affects only this local
            // copy.
            SendContext context = (SendContext)ar.AsyncState;

            if (context.MediaSourceArgsToDispose != null)
            {
                context.MediaSourceArgsToDispose.Release();
                context.MediaSourceArgsToDispose = null;
            }

            // Without an owning output there is no client to end the send on and no one to report
            // throughput to.
            if (context.UdpMediaOutputCtx == null)
                return;
            int count = 0;
            try
            {
                count = context.UdpMediaOutputCtx.m_udpClient.EndSend(ar);
            }
            catch (System.Exception e)
            {
                if (context.UdpMediaOutputCtx.m_logger != null)
                {
                    context.UdpMediaOutputCtx.m_logger.Fatal("MediaOutputFactory failed. Reason: " + e.Message);
                }
            }

            context.UdpMediaOutputCtx.ThroughputEvent(count);
        }

        public override void Start()
        {
            m_running = true;
        }

        public override void Stop()
        {
            m_running = false;
        }
    }
}
