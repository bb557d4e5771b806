/*
 * Pairs a NetworkInterface with a device name for display and comparison. The display text puts
 * the first IPv4 unicast address ahead of the name and falls back to the first address of any
 * family. When there is no interface or no address, the display text is the bare name. Equality
 * and hashing go by the interface MAC, not the name.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Lantedor.Network
{
    public class NetworkInterfaceItem
    {
        NetworkInterface _networkInterface;

        public string DeviceName { get; set; }
        public NetworkInterface NetworkInterface
        {
            get { return _networkInterface; }
            set { _networkInterface = value; }
        }

        public string DisplayDeviceName
        {
            get
            {
                IPInterfaceProperties ipInterfaceProperties = null;

                if (NetworkInterface != null)
                {
                    ipInterfaceProperties = NetworkInterface.GetIPProperties();
                }

                // An interface with no unicast addresses falls through to the bare device name.
                if (ipInterfaceProperties != null && NetworkInterface != null && ipInterfaceProperties.UnicastAddresses.Count > 0)
                {
                    foreach (var unicastIPInformation in ipInterfaceProperties.UnicastAddresses)
                    {
                        if (unicastIPInformation.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return string.Format("{0} - {1}", unicastIPInformation.Address, DeviceName);
                        }
                    }
                    // This is reached only when no IPv4 address exists, so the first address,
                    // often IPv6, is shown.
                    return string.Format("{0} - {1}", ipInterfaceProperties.UnicastAddresses[0].Address, DeviceName);
                }
                else
                {
                    return DeviceName;
                }
            }
        }

        public PhysicalAddress MAC
        {
            get
            {
                if (_networkInterface == null)
                {
                    // Items without an interface all report PhysicalAddress.None, so they compare
                    // equal to each other.
                    return PhysicalAddress.None;
                }
                return _networkInterface.GetPhysicalAddress();
            }
        }

        public NetworkInterfaceItem(NetworkInterface networkInterface, string deviceName)
        {
            DeviceName = deviceName;
            NetworkInterface = networkInterface;
        }

        public override string ToString()
        {
            return DeviceName;
        }

        public override bool Equals(object obj)
        {
            var networkInterfaceItem = obj as NetworkInterfaceItem;
            // MACs are compared through their string form. A non-item or a null argument yields
            // false through the null-conditional.
            return networkInterfaceItem?.MAC != null && MAC != null && networkInterfaceItem.MAC.ToString() == MAC.ToString();
        }

        public override int GetHashCode()
        {
            // Hashing the MAC keeps GetHashCode consistent with the MAC-based Equals.
            return MAC != null ? MAC.GetHashCode() : base.GetHashCode();
        }
    }
}
