using System;
using System.IO;
using System.Net;

namespace PcapReader.Headers
{


    internal class TcpHeader : IGenericHeader
    {
        public uint Size => HeaderLength * 4u;


        /// <summary>
        /// Represents the sequence number
        /// </summary>
        public uint Sequence
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the ack number (beware this might be set only if ACK is in the flags!
        /// </summary>
        public uint AckNumber
        {
            get;
            set;
        }

        public ushort Checksum
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the destination port of the TCP message.
        /// Used along with the destination IP address in the IP header
        /// identify a specific TCP application receiving the message.
        /// </summary>
        public ushort DestinationPort
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the flags inside this TCP header
        /// </summary>
        public byte Flags
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the header length in multiple of 4 bytes
        /// </summary>
        public byte HeaderLength
        {
            get;
            set;
        }

        /// <summary>
        /// If present
        /// </summary>
        public byte[] Options
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the source port of the TCP message.
        /// It works in combination with the source IP address in the IP header
        /// to identify a specific TCP application that sent the message.
        /// </summary>
        public ushort SourcePort
        {
            get;
            set;
        }
        public ushort UrgentPointer
        {
            get;
            set;
        }

        public ushort WindowSize
        {
            get;
            set;
        }


        public void Read(Stream stream)
        {
            var buffer = new byte[4];

            // Read the source port
            stream.Read(buffer, 0, 2);
            SourcePort = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            stream.Read(buffer, 0, 2);
            DestinationPort = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the sequence number
            stream.Read(buffer, 0, 4);
            Sequence = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));

            // Read the ack number
            stream.Read(buffer, 0, 4);
            AckNumber = (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));

            // A byte of reserved fields and the
            stream.Read(buffer, 0, 1);
            HeaderLength = (byte)((buffer[0] & 0xF0) >> 4);

            stream.Read(buffer, 0, 1);
            Flags = buffer[0];

            // Read the window size
            stream.Read(buffer, 0, 2);
            WindowSize = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the Checksum
            stream.Read(buffer, 0, 2);
            Checksum = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the urgent pointer
            stream.Read(buffer, 0, 2);
            UrgentPointer = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));

            // Read the options of this TCP packet
            // HeaderLength * 4 = # of Bytes | 4 * 8 = 32bits
            if (HeaderLength > 5)
            {
                int optionSize = (HeaderLength - 5) * 4;
                Options = new byte[optionSize];
                stream.Read(Options, 0, optionSize);
            }

        }
    }
}
