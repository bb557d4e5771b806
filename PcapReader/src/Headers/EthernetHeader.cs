using System.IO;
using System.Net;
using System;

namespace PcapReader.Headers
{
    internal class EthernetHeader : IGenericHeader
    {
        #region Enumerations

        /// <summary>
        /// Enumerates all possible packages we will support, although we are currently
        /// interested in IPv4
        /// </summary>
        public enum EthernetType
        {
            ARP = 0X806,
            IPv4 = 0X800,
            IPv6 = 0X86DD
        }

        #endregion

        /// <summary>
        /// A MAC address almost always has a size of 6 bytes.
        /// </summary>
        public const int SizeOfMAC = 6;

        #region Properties

        /// <summary>
        /// Gets our expected packet type.
        /// </summary>
        public EthernetType EtherType
        {
            get;
            set;
        }

        public uint Size => 14;

        public byte[] DestinationMAC
        {
            get;
            set;
        }

        public byte[] SourceMAC
        {
            get;
            set;
        }
        #endregion

        #region Methods

        public void Read(Stream stream)
        {
            DestinationMAC = new byte[SizeOfMAC];
            stream.Read(DestinationMAC, 0, SizeOfMAC);

            SourceMAC = new byte[SizeOfMAC];
            stream.Read(SourceMAC, 0, SizeOfMAC);

            var buffer = new byte[2];
            stream.Read(buffer, 0, 2);
            EtherType = (EthernetType)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));
        }

        #endregion
    }
}
