/*
 * Holds one conversation: its source and destination endpoints, the IP protocol carrying it and a
 * packet count. Every property is settable, so callers can update a conversation after it is
 * built.
 */
using PcapReader.Headers;
using System.Net;

namespace PcapReader
{
    public class IpConversation
    {
        #region Constructor

        public IpConversation(IPEndPoint source, IPEndPoint destination, IpHeader.IpProtocol protocol)
        {
            Source = source;
            Destination = destination;
            Protocol = protocol;
            // Starts at one, which counts the packet that created the conversation.
            NbPackets = 1;
        }
        #endregion

        #region Properties

        public IPEndPoint Destination
        {
            get;
            set;
        }

        public uint NbPackets
        {
            get;
            set;
        }

        public IpHeader.IpProtocol Protocol
        {
            get;
            set;
        }

        public IPEndPoint Source
        {
            get;
            set;
        }
        #endregion
    }
}
