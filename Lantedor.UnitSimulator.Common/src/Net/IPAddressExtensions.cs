/*
 * Address family tests on IPAddress.
 */
using System.Net;
using System.Net.Sockets;

namespace Lantedor.Net
{
    public static class IPAddressExtensions
    {
        public static bool IsIPv4(this IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetwork;
        }

        public static bool IsIPv6(this IPAddress address)
        {
            return address.AddressFamily == AddressFamily.InterNetworkV6;
        }
    }
}
