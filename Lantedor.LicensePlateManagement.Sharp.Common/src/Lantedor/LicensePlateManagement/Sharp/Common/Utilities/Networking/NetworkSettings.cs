using Lantedor.LicensePlateManagement.PlateReader.Configuration;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking
{
    /// <summary>
    /// The IP configuration to apply to the unit's network adapter.
    /// </summary>
    public class NetworkSettings
    {
        public NetworkType NetworkType { get; set; }

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        public string Dns { get; set; }

        /// <summary>
        /// The settings the network section of the user configuration holds.
        /// </summary>
        public static NetworkSettings ConvertToNetworkSettings(NetworkConfiguration networkConfiguration)
        {
            return new NetworkSettings
            {
                NetworkType = networkConfiguration.NetworkType,
                IpAddress = networkConfiguration.IpAddress,
                SubnetMask = networkConfiguration.SubnetMask,
                Gateway = networkConfiguration.Gateway,
                Dns = networkConfiguration.Dns
            };
        }
    }
}
