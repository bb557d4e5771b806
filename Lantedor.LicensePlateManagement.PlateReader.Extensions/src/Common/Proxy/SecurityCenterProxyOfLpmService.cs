using Lantedor.LicensePlateManagement.PlateReader.Extensions.LpmServices.GeneratedProxy;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common.Proxy
{
    /// <summary>
    /// The proxy the Security Center extension uses: a <see cref="SecurityCenterProxy{T}"/> on the outbound
    /// <see cref="LpmService"/> contract, built through its <see cref="Factory"/> by the container.
    /// </summary>
    public class SecurityCenterProxy : SecurityCenterProxy<LpmService>
    {
        public delegate SecurityCenterProxy Factory(string mainIP, string failoverIP, int serverPort, string serviceEndpointName);

        public SecurityCenterProxy(string mainIP, string failoverIP, int serverPort, string serviceEndpointName)
            : base(mainIP, failoverIP, serverPort, serviceEndpointName)
        {
        }
    }
}
