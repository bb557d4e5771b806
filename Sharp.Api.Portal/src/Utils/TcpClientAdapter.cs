using System.Net;
using System.Net.Sockets;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    /// <summary>
    /// <see cref="ITcpClient"/> over <see cref="TcpClient"/>.
    /// </summary>
    public class TcpClientAdapter : ITcpClient
    {
        public void TryConnect(IPAddress address, int port)
        {
            using (var client = new TcpClient(address.AddressFamily))
            {
                client.Connect(address, port);
            }
        }
    }
}
