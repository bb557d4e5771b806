/*
 * The network interface the simulated units use: by default the first operational interface with
 * an IPv4 address (the loopback when there is none); SetCurrentNic picks the interface with the
 * given MAC address. IP is the address the discovery server and serial ports bind to.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Lantedor.UnitSimulator.Entity;

namespace Lantedor.UnitSimulator
{
    public static class NicUtilities
    {
        private static readonly object s_lock = new object();
        private static NetworkInterface[] s_interfaces;
        private static IPAddressInfo s_ip;

        public static IPAddressInfo IP
        {
            get
            {
                lock (s_lock)
                {
                    if (s_ip == null)
                    {
                        SetCurrentNic(null);
                    }
                    return s_ip;
                }
            }
        }

        public static bool UseIPv4
        {
            get { return IP.IsIPv4; }
        }

        public static bool UseIPv6
        {
            get { return IP.IsIPv6; }
        }

        public static void RefreshNetworkList()
        {
            lock (s_lock)
            {
                s_interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
        }

        /// <summary>Selects the interface whose MAC address matches (any separators); null or no match keeps the default.</summary>
        public static void SetCurrentNic(string macAddress)
        {
            lock (s_lock)
            {
                if (s_interfaces == null)
                {
                    RefreshNetworkList();
                }
                string wanted = macAddress == null ? null : new string(macAddress.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
                NetworkInterface nic = null;
                if (!string.IsNullOrEmpty(wanted))
                {
                    nic = s_interfaces.FirstOrDefault(n => n.GetPhysicalAddress().ToString().ToUpperInvariant() == wanted);
                }
                if (nic == null)
                {
                    nic = s_interfaces.FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                                                           && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                                           && Ipv4Of(n) != null)
                          ?? s_interfaces.FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback && Ipv4Of(n) != null);
                }
                UnicastIPAddressInformation address = nic == null ? null : Ipv4Of(nic);
                if (address == null)
                {
                    throw new InvalidOperationException("No network interface with an IPv4 address was found.");
                }
                IPAddress gateway = nic.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                                       .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Any;
                s_ip = new IPAddressInfo(address, gateway);
            }
        }

        private static UnicastIPAddressInformation Ipv4Of(NetworkInterface nic)
        {
            return nic.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
