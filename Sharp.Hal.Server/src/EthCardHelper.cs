/*
 * Finds the Ethernet adapter whose description contains I210. It reports the adapter's presence,
 * link state and speed through NetworkInterface, and enables or disables it through WMI. The two
 * methods search independently and share no state.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using Sharp.Logger.Client;

namespace Lantedor.Sharp.Hal
{
    public class EthCardHelper
    {
        #region Private Member
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = "Sharp HAL (Verbose)";
        private const string CardName = "I210";
        #endregion

        #region Public Method
        /// <summary>
        /// This Static method checks the Ethernet adapter status and 
        /// reports its status (Valid/NotValid), speed (Mb/sec), and 
        /// error status (true on error)
        /// </summary>
        /// <param name="linkFail">Detected Ethernet controller fail</param>
        /// <param name="linkSpeed">Detected Ethernet controller speed</param>
        /// <returns>Card status</returns>
        public static Status GetEthCardStatus(out bool linkFail, out int linkSpeed)
        {
            Status status = Status.NotKnown;
            linkFail = false;
            linkSpeed = 0;

            NetworkInterface[] totalNetworkAdapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var netInterface in totalNetworkAdapters)
            {                
                // Contains is case-sensitive, and every adapter is checked, so when several match,
                // the last one's link state and speed are returned.
                if (netInterface.Description.Contains(CardName))
                {
                    status = Status.Valid;

                    var speedOpStatus = netInterface.OperationalStatus;
                    if (speedOpStatus == OperationalStatus.Up)
                    {
                        linkFail = false;
                    }
                    else
                    {
                        linkFail = true;
                        Log.LogDebug(LoggerSource, $"[GetEthCardStatus] Ethernet controller link down. Status: {speedOpStatus}");
                    }

                    // Speed is in bits per second, so integer division gives whole megabits; for
                    // example 1000000000 becomes 1000.
                    linkSpeed = Convert.ToInt32(netInterface.Speed / 1000000);
                }
            }

            // If no adapter matched, status stays NotKnown, with linkFail false and speed 0.
            if (status != Status.Valid)
            {
                Log.LogWarning(LoggerSource, $"[GetEthCardStatus] I210 Ethernet controller not Found! Network list: {string.Join(", ", Array.ConvertAll(totalNetworkAdapters, a => a.Description))}");
            }

            return status;
        }


        public static bool ControlNetworkCard(bool cardStatus)
        {
            var query = new SelectQuery(@"SELECT * FROM Win32_NetworkAdapter WHERE Description LIKE ""%I210%""");
            using (var search = new ManagementObjectSearcher(query))
            using (var results = search.Get())
            {
                foreach (ManagementObject nic in results)
                {
                    using (nic)
                    {
                        object result;
                        if (cardStatus)
                        {
                            result = nic.InvokeMethod("Enable", null);
                        }
                        else
                        {
                            result = nic.InvokeMethod("Disable", null);
                        }
                        // Only the first matching adapter is changed; a WMI return value of 0 is
                        // taken as success.
                        return Convert.ToUInt32(result) == 0;
                    }
                }
            }
            Log.LogWarning(LoggerSource, $"[ControlNetworkCard] I210 Ethernet controller not Found! ");
            // Reached only when the WMI query returns no matching adapter.
            return false;
        }
        #endregion
    }
}
