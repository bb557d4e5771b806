using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking
{
    /// <summary>
    /// The unit's network: its addresses, MAC address and host name, and the IP configuration of its
    /// main network adapter (read from the adapter, changed through netsh).
    /// </summary>
    public static class Network
    {
        /// <summary>
        /// The unicast addresses of each network adapter that is up (loopback and tunnels aside),
        /// one list per adapter, the main adapter first.
        /// </summary>
        public static IEnumerable<IEnumerable<UnicastIPAddressInformation>> GetLocalIPAddressInformations()
        {
            return GetAdapters().Select(adapter => adapter.GetIPProperties().UnicastAddresses.ToList()).ToList();
        }

        /// <summary>
        /// The MAC address of the main adapter, as "00-11-22-33-44-55"; empty when there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            return GetMacAddress(GetAdapters().FirstOrDefault());
        }

        /// <summary>
        /// The MAC address of the first adapter of the type that is up; empty when there is none.
        /// </summary>
        public static string GetMacAddress(NetworkInterfaceType adapterType)
        {
            return GetMacAddress(GetAdapters().FirstOrDefault(adapter => adapter.NetworkInterfaceType == adapterType));
        }

        private static string GetMacAddress(NetworkInterface adapter)
        {
            if (adapter == null)
            {
                return string.Empty;
            }

            return string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        public static string GetHostname()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// The unit's first address of the family; IPAddress.None (IPv6None for IPv6) when it has none,
        /// as its callers (image capture) test.
        /// </summary>
        public static IPAddress GetIpAddress(AddressFamily addressFamily)
        {
            return GetLocalIPAddressInformations().SelectMany(addresses => addresses)
                .Select(information => information.Address)
                .FirstOrDefault(address => address.AddressFamily == addressFamily)
                ?? (addressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6None : IPAddress.None);
        }

        /// <summary>
        /// True when an adapter is up with a default gateway, so that the unit can reach other networks.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable()
                    && GetAdapters().Any(adapter => adapter.GetIPProperties().GatewayAddresses.Any(gateway => !IPAddress.Any.Equals(gateway.Address)));
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The address of a host given by address or by name; null when it cannot be resolved.
        /// </summary>
        public static IPAddress ResolveIpAddress(string host)
        {
            if (IPAddress.TryParse(host, out var address))
            {
                return address;
            }

            try
            {
                return Dns.GetHostAddresses(host).FirstOrDefault();
            }
            catch (SocketException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The address of the client of the WCF operation being served; null outside an operation.
        /// </summary>
        public static string GetClientIp()
        {
            var properties = OperationContext.Current?.IncomingMessageProperties;
            if (properties == null || !properties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return null;
            }

            return ((RemoteEndpointMessageProperty)properties[RemoteEndpointMessageProperty.Name]).Address;
        }

        /// <summary>
        /// True when both are IPv4, the mask's ones are contiguous, and the address is neither the
        /// subnet's own address nor its broadcast address.
        /// </summary>
        public static bool IsValidIpV4AndSubnetMaskCombination(string ipAddress, string subnetMask)
        {
            if (!IPAddress.TryParse(ipAddress, out var ip) || !IPAddress.TryParse(subnetMask, out var mask)
                || ip.AddressFamily != AddressFamily.InterNetwork || mask.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            uint ipBits = ToUInt32(ip);
            uint maskBits = ToUInt32(mask);
            if (maskBits == 0 || ((~maskBits + 1) & ~maskBits) != 0)
            {
                return false;
            }

            uint host = ipBits & ~maskBits;
            return maskBits == uint.MaxValue || (host != 0 && host != ~maskBits);
        }

        /// <summary>
        /// The IP configuration of the main adapter.
        /// </summary>
        public static void GetIpConfigInfo(out bool isDhcp, out string ip, out string subnetMask, out string dnsServer, out string defaultGateway, out string dhcpServer)
        {
            isDhcp = false;
            ip = subnetMask = dnsServer = defaultGateway = dhcpServer = string.Empty;
            var adapter = GetAdapters().FirstOrDefault();
            if (adapter == null)
            {
                return;
            }

            var properties = adapter.GetIPProperties();
            var address = properties.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address != null)
            {
                ip = address.Address.ToString();
                subnetMask = address.IPv4Mask?.ToString() ?? string.Empty;
            }

            dnsServer = properties.DnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty;
            defaultGateway = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? string.Empty;
            dhcpServer = properties.DhcpServerAddresses.FirstOrDefault()?.ToString() ?? string.Empty;
            try
            {
                isDhcp = properties.GetIPv4Properties()?.IsDhcpEnabled ?? false;
            }
            catch (NetworkInformationException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        /// <summary>
        /// True when the main adapter already has the address with the mask.
        /// </summary>
        public static bool IsStaticConfigValid(string ipAddress, string subnetMask)
        {
            GetIpConfigInfo(out _, out var ip, out var mask, out _, out _, out _);
            return ip == ipAddress && mask == subnetMask;
        }

        /// <summary>
        /// True when an adapter of the unit holds the address.
        /// </summary>
        public static bool IsIpInUse(string ipAddress)
        {
            return GetLocalIPAddressInformations().SelectMany(addresses => addresses).Any(a => a.Address.ToString() == ipAddress);
        }

        public static void SetDHCP()
        {
            Netsh($"interface ip set address \"{GetMainAdapterName()}\" dhcp");
            Netsh($"interface ip set dns \"{GetMainAdapterName()}\" dhcp");
        }

        public static void SetStaticIP(string ipAddress, string subnetMask)
        {
            Netsh($"interface ip set address \"{GetMainAdapterName()}\" static {ipAddress} {subnetMask}");
        }

        public static void SetGateway(string gateway)
        {
            Netsh($"interface ip set address \"{GetMainAdapterName()}\" gateway={gateway} gwmetric=0");
        }

        public static void SetDNS(string dns)
        {
            Netsh($"interface ip set dns \"{GetMainAdapterName()}\" static {dns}");
        }

        private static IEnumerable<NetworkInterface> GetAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                                  && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                  && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }

        private static string GetMainAdapterName()
        {
            var adapter = GetAdapters().FirstOrDefault();
            if (adapter == null)
            {
                throw new InvalidOperationException("No network adapter is up.");
            }

            return adapter.Name;
        }

        private static void Netsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"netsh {arguments} failed with exit code {process.ExitCode}.");
                }
            }
        }

        private static uint ToUInt32(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
