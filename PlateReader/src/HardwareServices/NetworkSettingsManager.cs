/*
 * Reads the stored network settings and applies them to the operating system through the Network
 * helpers. GetNetworkSettings loads the user configuration on each call and converts its network
 * section. ApplyNetworkSettings runs only when the hardware abstraction reports that network
 * updates are possible. It logs the IP configuration before and after applying the settings, and
 * reports success as a boolean instead of throwing.
 */
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking;
using Lantedor.LicensePlateManagement.Logger;
using System;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    // Lantedor's namespace Lantedor.Network hides a Network class imported at file level: name the class here.
    using Network = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Networking.Network;

    internal class NetworkSettingsManager : INetworkSettingsManager
    {
        private const string ModuleName = "Plate Reader";

        public NetworkSettings GetNetworkSettings()
        {
            // No caching: the configuration is loaded anew on every call.
            var userConfiguration = UserConfiguration.Load(new FileSystem());
            var settings = NetworkSettings.ConvertToNetworkSettings(userConfiguration.NetworkConfiguration);

            return settings;
        }

        /// <summary>
        /// Apply network settings and check if configuration is applied correctly.
        /// </summary>
        /// <param name="settings">Network settings to apply</param>
        /// <param name="allowNone">True to allow network type 'None' (default = false).</param>
        public bool ApplyNetworkSettings(NetworkSettings settings, bool allowNone = false)
        {
            // On a platform that cannot change settings, nothing is applied, nothing is logged as
            // before or after, and the call reports failure.
            if (!global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.CanUpdateNetworkSettings)
            {
                Log.LogWarning(ModuleName, "Cannot update network settings when running under this platform.");
                return false;
            }
            bool succeeded = true;

            // Keep the 'None' network type always to DHCP
            if (settings.NetworkType == NetworkType.None && !allowNone)
            {
                // Unless allowNone is set, the None type is applied as DHCP.
                settings.NetworkType = NetworkType.DHCP;
            }

            bool isDhcp;
            string ip, subnetMask, dnsServer, defaultGateway, dhcpServer;

            Network.GetIpConfigInfo(out isDhcp, out ip, out subnetMask, out dnsServer, out defaultGateway, out dhcpServer);
            Log.LogInformation(ModuleName, $"Before applying IP configuration, configuration was:\n{(isDhcp ? "DHCP" : "STATIC")} ip={ip} mask={subnetMask} gateway={defaultGateway} dns={dnsServer}, dhcpServer={dhcpServer}");

            // Built once so every failure message shows the requested type, address, mask, gateway
            // and DNS.
            var targetIpConfiguration = $"{settings.NetworkType} {settings.IpAddress} {settings.SubnetMask} {settings.Gateway} {settings.Dns}";

            Log.LogInformation(ModuleName, "Applying user configuration network type: " + settings.NetworkType.ToString());
            switch (settings.NetworkType)
            {
                case NetworkType.DHCP:
                    {
                        try
                        {
                            Network.SetDHCP();
                        }
                        catch (Exception exception)
                        {
                            Log.LogError(ModuleName, "Could not apply IP configuration to: " + targetIpConfiguration, exception);
                            succeeded = false;
                        }
                        break;
                    }
                case NetworkType.Static:
                    {
                        try
                        {
                            // The address and mask are rewritten only when this check reports that
                            // the current configuration is not valid for them; the gateway and DNS
                            // are set in either case.
                            if (!Network.IsStaticConfigValid(settings.IpAddress, settings.SubnetMask))
                            {
                                Network.SetStaticIP(settings.IpAddress, settings.SubnetMask);
                            }
                            else
                            {
                                Log.LogInformation(ModuleName, "Static IP configuration is already valid, no need to change it.");
                            }
                            Network.SetGateway(settings.Gateway);
                            Network.SetDNS(settings.Dns);
                            var sb = settings.IpAddress;

                            // Success is judged by whether the address is in use afterwards; a
                            // false result fails the call even though nothing threw.
                            if (Network.IsIpInUse(sb))
                            {
                                Log.LogInformation(ModuleName, $"Changed static IP configuration successfully to address: {sb}");
                            }
                            else
                            {
                                Log.LogError(ModuleName, $"Changing static IP configuration to '{sb}' was unsuccessful.");
                                succeeded = false;
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.LogError(ModuleName, "Could not apply IP configuration to: " + targetIpConfiguration, exception);
                            succeeded = false;
                        }
                        break;
                    }
                // Leaves the system untouched and counts as success; this case is reached only
                // when allowNone is true.
                case NetworkType.None:
                    {
                        Log.LogInformation(ModuleName, "OS network settings are left unchanged (type is 'None'). This is ONLY a debugging feature.");
                        break;
                    }
                default:
                    {
                        // Any other value fails without touching the system.
                        Log.LogError(ModuleName, "Invalid (not DHCP nor STATIC) network settings type: " + targetIpConfiguration);
                        succeeded = false;
                        break;
                    }
            }

            // Read again after every branch, including failures, so the log shows the resulting
            // state.
            Network.GetIpConfigInfo(out isDhcp, out ip, out subnetMask, out dnsServer, out defaultGateway, out dhcpServer);
            Log.LogInformation(ModuleName, $"IP configuration is now:\n{(isDhcp ? "DHCP" : "STATIC")} ip={ip} mask={subnetMask} gateway={defaultGateway} dns={dnsServer}, dhcpServer={dhcpServer}.");

            // False on an unsupported platform, on any caught exception, on an unknown type, or
            // when a static address is not in use afterwards.
            return succeeded;
        }
    }
}
