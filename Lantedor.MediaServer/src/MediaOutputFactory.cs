/*
 * Picks the concrete MediaOutput for a transport protocol. UDP yields a UdpMediaOutput, with a
 * secondary port when one is given. TCP yields a TcpMediaOutput that forwards through an RTSP
 * server callback. Any other protocol, or a protocol passed to the wrong overload, yields null, so
 * callers must check the result.
 */
using System.Net;
using System.Net.Sockets;
using Lantedor.Net.Streaming.Rtsp.Server;
using Lantedor.UnitSimulator.Common;

namespace Lantedor.MediaServer
{
    internal static class MediaOutputFactory
    {
        public static MediaOutput CreateOutput(ProtocolType protocolType, IPAddress destinationAddr, ushort destinationPort, IPAddress localhost, Logger logger)
        {
            // Passes a null secondary port, so the UDP output built here drops secondary frames.
            return CreateOutput(protocolType, destinationAddr, destinationPort, localhost, null, logger);
        }

        public static MediaOutput CreateOutput(ProtocolType protocolType, IRtspServerCallback callback, int identifier)
        {
            if (protocolType == ProtocolType.Tcp)
            {
                return new TcpMediaOutput(callback, identifier);
            }

            // UDP is not handled by this overload and returns null here as well.
            return null;
        }

        public static MediaOutput CreateOutput(ProtocolType protocolType, IPAddress destinationAddr, ushort destinationPort, IPAddress localhost, ushort? secondaryDestinationPort, Logger logger)
        {
            if (protocolType == ProtocolType.Udp)
            {
                // Only a non-null secondary port adds a second destination on the same address.
                if (secondaryDestinationPort != null)
                {
                    return new UdpMediaOutput(destinationAddr, destinationPort, localhost, secondaryDestinationPort.Value, logger);
                }

                return new UdpMediaOutput(destinationAddr, destinationPort, localhost, logger);
            }

            return null;
        }
    }
}
