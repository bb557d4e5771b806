/*
 * Wraps lookups of the local host name and local IP addresses behind an interface. Its own
 * documentation says the last array element can be null, so callers must not assume every element
 * is set.
 */
using System.Net;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Wrappers
{
    public interface IDnsWrapper
    {
        /// <summary>
        ///     Retrieves all the local ips in the current system and returns an array of <see cref="IPAddress" />
        ///     If system has no ipv6 addresses, the last item of the returned array will be null
        /// </summary>
        /// <returns></returns>
        IPAddress[] GetAllIpAddresses();

        /// <summary>
        ///     Gets the host name from the current system
        /// </summary>
        /// <returns></returns>
        string GetHostName();
    }
}
