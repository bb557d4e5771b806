using System.Net;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface
{
    /// <summary>
    /// A TCP client that checks a port can be reached.
    /// </summary>
    public interface ITcpClient
    {
        /// <summary>
        /// Connects to the address and port, then closes; throws a SocketException when it can't.
        /// </summary>
        void TryConnect(IPAddress address, int port);
    }
}
