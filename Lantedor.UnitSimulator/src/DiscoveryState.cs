using System.Net;
using System.Net.Sockets;

namespace Lantedor.UnitSimulator
{
    public class DiscoveryState
    {
        // Size of receive buffer.
        public const int BufferSize = 1024;

        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];

        public EndPoint ReceptionEndPoint;

        // Client socket.
        public Socket WorkSocket;
    }
}
