using System.IO;
using System.Net;
using System;

namespace PcapReader.Headers
{
    internal class UdpHeader : IGenericHeader
    {
        public ushort Checksum
        {
            get;
            set;
        }

        public ushort Length
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the destination port for directing the datagram
        /// to a particular process on the destination host
        /// </summary>
        public ushort DestinationPort
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the size in bytes of this header.
        /// </summary>
        public uint Size => 8;

        /// <summary>
        /// Represents the source port for directing the datagram
        /// to receive any reply datagram from any process on the source host.
        /// A value of 0 (zero) will be used in this header value if unknown.
        /// </summary>
        public ushort SourcePort
        {
            get;
            set;
        }


        public void Read(Stream stream)
        {
            var buffer = new byte[2];

            // Read the source port
            stream.Read(buffer, 0, 2);
            SourcePort = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the destination port
            stream.Read(buffer, 0, 2);
            DestinationPort = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the UDP data length size
            stream.Read(buffer, 0, 2);
            Length = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the checksum of this packet
            stream.Read(buffer, 0, 2);
            Checksum = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));
        }
    }
}
