using System;
using System.IO;
using System.Net;

namespace PcapReader.Headers
{
    public class IpHeader : IGenericHeader
    {
        /// <summary>
        /// Gets the header length in bytes
        /// </summary>
        public uint Size => HeaderLength * 4u;

        #region Enumerations

        /// <summary>
        /// IP protocol enumeration
        /// </summary>
        public enum IpProtocol
        {
            /// <summary>
            /// Unknown protocol
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// ICMP
            /// </summary>
            ICMP = 0X1,

            /// <summary>
            /// IGMP
            /// </summary>
            IGMP = 0X2,

            /// <summary>
            /// TCP
            /// </summary>
            TCP = 0X6,

            /// <summary>
            /// UDP
            /// </summary>
            UDP = 0X11
        }

        #endregion

        #region Properties

        /// <summary>
        /// Represents the IP address of the destination host.
        /// </summary>
        public uint DestinationAddress
        {
            get;
            set;
        }

        /// <summary>
        /// DiffService Or DSCPStands for Differentiated Services Code Point and is defined in
        /// RFC 2474.<br></br>
        /// Originally defined as the type of service (ToS), this field specifies a datagram's
        /// priority and requested route. In the late 1990s the IETF redefined this field as
        /// Differentiated Services.
        /// </summary>
        public byte DifferentiatedServices
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the special control flags
        /// </summary>
        public byte Flags
        {
            get;
            set;
        }

        /// <summary>
        /// This indicates where in the datagram this fragment belongs. (Fragmentation offset)
        /// This number is given in units of 8 bytes. This field shows where in the datagram
        /// this fragment belongs. If this is the first fragment, its offset is zero.
        /// </summary>
        public ushort FragmentOffset
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the IP header checksum.
        /// </summary>
        public ushort HeaderChecksum
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the length of the header in multiple of 4 bytes
        /// </summary>
        public byte HeaderLength
        {
            get;
            set;
        }

        /// <summary>
        /// An identification field. This field is an identifying value assigned by the sender
        /// to aid in assembling the fragments of a datagram.
        /// </summary>
        public ushort Identification
        {
            get;
            set;
        }

        public byte[] Options
        {
            get;
            set;
        }

        /// <summary>
        /// Protocol field which represents the specific protocol used on top of this
        /// IP protocol
        /// </summary>
        public IpProtocol Protocol
        {
            get;
            set;
        }


        /// <summary>
        /// Represents the IP address of the source host
        /// </summary>
        public uint SourceAddress
        {
            get;
            set;
        }

        /// <summary>
        /// This field indicates the maximum time the datagram is allowed to remain in the
        /// internet system. If this field contains the value zero, then the datagram must be dropped.
        /// </summary>
        public byte TimeToLive
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the total length of the packet (this header and actual data included)
        /// </summary>
        public ushort TotalLength
        {
            get;
            set;
        }

        /// <summary>
        /// Represents the version, typically 4
        /// </summary>
        public byte Version
        {
            get;
            set;
        }
        #endregion

        #region Methods

        public void Read(Stream stream)
        {
            var buffer = new byte[4];

            // Read our protocol version, typically 4 (Can be 6)
            stream.Read(buffer, 0, 1);
            Version = (byte)((buffer[0] & 0x70) >> 4);

            // Read our header length (in multiple of 32bits)
            HeaderLength = (byte)(buffer[0] & 0x1F);

            // Read our Differentiated services
            stream.Read(buffer, 0, 1);
            DifferentiatedServices = buffer[0];

            // Read the total length of this packet
            stream.Read(buffer, 0, 2);
            TotalLength = (ushort)IPAddress.NetworkToHostOrder((BitConverter.ToInt16(buffer, 0)));

            // Read the identification of our packet
            stream.Read(buffer, 0, 2);
            Identification = (ushort)IPAddress.NetworkToHostOrder((BitConverter.ToInt16(buffer, 0)));

            // Read the flags and the fragmentation offset
            stream.Read(buffer, 0, 2);
            FragmentOffset = (ushort)IPAddress.NetworkToHostOrder((BitConverter.ToInt16(buffer, 0)));

            // The highest 3 bits are flags. We store them in a separate variable.
            Flags = (byte)(FragmentOffset >> 13);

            // The offset is stored in the last 13 bits.
            FragmentOffset &= 0x1FFF;

            // Time to live of the packet
            stream.Read(buffer, 0, 1);
            TimeToLive = buffer[0];

            // Read the protocol used
            stream.Read(buffer, 0, 1);
            Protocol = (IpProtocol)buffer[0];

            // Read the header checksum
            stream.Read(buffer, 0, 2);
            HeaderChecksum = (ushort)IPAddress.NetworkToHostOrder((BitConverter.ToInt16(buffer, 0)));

            // Read the source address
            stream.Read(buffer, 0, 4);
            SourceAddress = BitConverter.ToUInt32(buffer, 0);

            // Read the destination address
            stream.Read(buffer, 0, 4);
            DestinationAddress = BitConverter.ToUInt32(buffer, 0);

            // If the header length is superior to 5, then
            // there are some options available
            if (HeaderLength > 5)
            {
                int nOptionsSize = (HeaderLength - 5) * 4;
                Options = new byte[nOptionsSize];
                stream.Read(Options, 0, nOptionsSize);
            }
        }
        #endregion
    }
}
