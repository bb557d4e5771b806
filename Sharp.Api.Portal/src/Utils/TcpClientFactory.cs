using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Utils
{
    /// <summary>
    /// Makes <see cref="TcpClientAdapter"/> instances.
    /// </summary>
    public class TcpClientFactory : ITcpClientFactory
    {
        public ITcpClient Create() => new TcpClientAdapter();
    }
}
