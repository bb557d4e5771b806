/*
 * A host identified by a serial number taken from the machine's Ethernet MAC address when the
 * object is constructed. Equality, hashing and display all use that serial number. GetMacAddress
 * chooses among interfaces of the requested type, preferring ones that are up and taking the
 * greatest address string so the choice does not depend on enumeration order.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [KnownType(typeof(FixedSharpHost))]
    [KnownType(typeof(MobileSharpHost))]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities",
                  Name = "SharpHost")]
    public abstract class SharpHost : Host
    {                         
        [DataMember]
        public string SerialNumber { get; set; }

        protected SharpHost()
        {
            // Read from the current machine at construction. Data-contract deserialization skips
            // constructors, so a deserialized host keeps the serialized value.
            SerialNumber = GetSerialNumber();
        }

        public override bool Equals(object obj)
        {
            SharpHost sharpHost = obj as SharpHost;
            if (sharpHost == null)
                return false;
            // Ignores case and the concrete host type, so two different kinds of host with the
            // same serial number are equal.
            return string.Equals(sharpHost.SerialNumber, SerialNumber, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return SerialNumber.GetHashCode();
        }

        public override string ToString()
        {
            // Prints the host type followed by the serial number in brackets after "SN".
            return string.Format("{0} [SN{1}]", Type, SerialNumber);
        }

        /// <summary>
        /// Returns the greatest MAC among interfaces of the given type that are up. If none are up
        /// it returns the greatest among the others, and an empty string when there is no interface
        /// of that type.
        /// </summary>
        public static string GetMacAddress(NetworkInterfaceType networkInterfaceType)
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            string ethernetMac = null;//default result
            string otherNetworkMac = null;

            foreach (var network in interfaces)
            {
                if (network.NetworkInterfaceType == networkInterfaceType)
                {
                    //convert address bytes to hex in a single string
                    var macAddressBytes = network.GetPhysicalAddress().GetAddressBytes();
                    var macString = "";
                    for (int i = 0; i < macAddressBytes.Length; i++)
                    {
                        // Each byte becomes two uppercase hex digits, joined by dashes, so bytes
                        // 0x0A and 0x1B give "0A-1B".
                        macString += macAddressBytes[i].ToString("X2");
                        if (i != macAddressBytes.Length - 1)
                        {
                            macString += "-";
                        }
                    }

                    // Interfaces that are not up are kept only as a fallback for when no interface
                    // of this type is up.
                    if (network.OperationalStatus != OperationalStatus.Up)
                    {
                        //keep the greater inactive network mac as backup
                        if (otherNetworkMac == null || String.Compare(macString, otherNetworkMac, StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            otherNetworkMac = macString;
                        }
                    }
                    else
                    {
                        //keep the greater active network mac
                        if (ethernetMac == null || String.Compare(macString, ethernetMac, StringComparison.OrdinalIgnoreCase) > 0)
                        {
                            ethernetMac = macString;
                        }
                    }
                }
            }

            // The address from an active interface wins, then an inactive one, then an empty
            // string.
            return ethernetMac ?? otherNetworkMac ?? string.Empty;
        }

        /// <summary>
        /// Returns the serial number of this machine based on the MAC address of the machine.
        /// </summary>
        private static string GetSerialNumber()
        {
            // The serial number is empty on a machine with no Ethernet interface.
            return GetMacAddress(NetworkInterfaceType.Ethernet);
        }
    }
}
