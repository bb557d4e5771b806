using System.Net;
using System.Net.NetworkInformation;
using Lantedor.Net;

namespace Lantedor.UnitSimulator.Entity
{
    /// <summary>
    /// Holds ip address information including the local device ip address and its gateway if any.
    /// </summary>
    public class IPAddressInfo
    {
        /// <summary>
        /// Gets the IP address information associated with the network adapter.
        /// </summary>
        public UnicastIPAddressInformation IPAddressInformation { get; private set; }

        /// <summary>
        /// Gets the default gateway associated with the network adapter. Can be null if none is found.
        /// </summary>
        public IPAddress DefaultGateway { get; private set; }

        /// <summary>
        /// Gets the unicast IP addres associated with the network adapter.
        /// </summary>
        public IPAddress Address
        {
            get { return IPAddressInformation.Address; }
        }

        /// <summary>
        /// Returns whether the <see cref="Address"/> is IPv4 or not.
        /// </summary>
        public bool IsIPv4
        {
            get { return Address.IsIPv4(); }
        }

        /// <summary>
        /// Returns whether the <see cref="Address"/> is IPv6 or not.
        /// </summary>
        public bool IsIPv6
        {
            get { return Address.IsIPv6(); }
        }

        /// <summary>
        /// Initialize a new instance of the IPAddressInfo class.
        /// </summary>
        /// <param name="ipAddressInfo">IP address information.</param>
        /// <param name="defaultGateWay">Default gateway. Can be null.</param>
        public IPAddressInfo(UnicastIPAddressInformation ipAddressInfo, IPAddress defaultGateWay)
        {
            IPAddressInformation = ipAddressInfo;
            DefaultGateway = defaultGateWay;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return Address.ToString();
        }
    }
}
