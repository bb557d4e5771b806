using System.Net;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Wrappers
{
    /// <summary>
    ///     Wrapper class around <see cref="Dns"/>.
    /// </summary>
    public class DnsWrapper : IDnsWrapper
    {
        /// <summary>
        ///     Get all ip address associated with the local host
        /// </summary>
        /// <returns>Ip addresses. </returns>
        public IPAddress[] GetAllIpAddresses()
        {
            return Dns.GetHostEntry(GetHostName()).AddressList;
        }

        /// <summary>
        ///     Get host name.
        /// </summary>
        /// <returns>host name. </returns>
        public string GetHostName()
        {
            return Dns.GetHostName();
        }
    }
}
