using System.Collections.Generic;
using System.IO;
using System.Net;

namespace PcapReader.Headers
{
    public class DataHeaders
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the DataHeaders class.
        /// </summary>
        public DataHeaders()
        {
            Headers = new List<IGenericHeader>();
            Protocol = IpHeader.IpProtocol.Unknown;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the list of headers which we passed to get to the UDP or TCP header.
        /// </summary>
        public List<IGenericHeader> Headers
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the size (in bytes) of our total headers.
        /// </summary>
        public uint Size
        {
            get
            {
                uint nSumHeaderSizes = 0;
                foreach (var header in Headers)
                {
                    nSumHeaderSizes += header.Size;
                }

                return nSumHeaderSizes;
            }
        }

        /// <summary>
        /// Gets the length (in bytes) of our data after the headers.
        /// </summary>
        public uint DataLength
        {
            get;
            private set;
        }

        public IpHeader.IpProtocol Protocol
        {
            get;
            private set;
        }

        public IPEndPoint Source
        {
            get;
            private set;
        }

        public IPEndPoint Destination
        {
            get;
            private set;
        }
        #endregion

        #region Methods

        public void Read(Stream stream)
        {
            // Read our ethernet header.
            var ethernetHeader = new EthernetHeader();
            ethernetHeader.Read(stream);
            Headers.Add(ethernetHeader);

            // Assuming that we are dealing with an IPv4 stream, the next header must be an IP header.
            if (ethernetHeader.EtherType == EthernetHeader.EthernetType.IPv4)
            {
                var ipHeader = new IpHeader();
                ipHeader.Read(stream);
                Headers.Add(ipHeader);

                // We will deal with TCP and UDP only as both have a port.
                switch (ipHeader.Protocol)
                {
                    case IpHeader.IpProtocol.UDP:
                        {
                            var udpHeader = new UdpHeader();
                            udpHeader.Read(stream);
                            Headers.Add(udpHeader);

                            Protocol = ipHeader.Protocol;
                            Source = new IPEndPoint(new IPAddress(ipHeader.SourceAddress), (int)udpHeader.SourcePort);
                            Destination = new IPEndPoint(new IPAddress(ipHeader.DestinationAddress), (int)udpHeader.DestinationPort);
                            DataLength = udpHeader.Length >= udpHeader.Size
                                ? udpHeader.Length - udpHeader.Size
                                : 0u;
                            break;
                        }

                    case IpHeader.IpProtocol.TCP:
                        {
                            var tcpHeader = new TcpHeader();
                            tcpHeader.Read(stream);
                            Headers.Add(tcpHeader);
                            
                            Protocol = ipHeader.Protocol;
                            Source = new IPEndPoint(new IPAddress(ipHeader.SourceAddress), (int)tcpHeader.SourcePort);
                            Destination = new IPEndPoint(new IPAddress(ipHeader.DestinationAddress), (int)tcpHeader.DestinationPort);
                            DataLength = ipHeader.TotalLength >= ipHeader.Size + tcpHeader.Size
                                ? ipHeader.TotalLength - ipHeader.Size - tcpHeader.Size
                                : 0u;
                            break;
                        }
                }
            }
        }

        #endregion
    }
}
