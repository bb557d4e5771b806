/*
 * Opens and closes Windows Firewall inbound rules for the plate reader through firewall COM
 * objects created by ProgID. ApplyConfiguration always opens the RTSP port, then reads the current
 * extension's type and its stored settings string from the user configuration, and opens or
 * removes the Patroller and Security Center rules to match. Each opened port becomes a TCP rule
 * and a UDP rule under one name, and rules with that name are removed first so repeated calls do
 * not stack copies. EnableRules and DisableRules switch existing rules by name, and
 * IsFireWallEnabled reads the current profile.
 */
using System;
using Lantedor.LicensePlateManagement.Logger;
using NetFwTypeLib;
using System.Globalization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Helper class to configure the firewall using NetFwTypeLib.
    /// </summary>
    public class FirewallHelper
    {
        /// <summary>
        /// Standard Windows firewall ProgIDs: the manager is used only to read the firewall state,
        /// the policy holds the rule collection, and the rule object is created once per new rule.
        /// </summary>
        private const string interfaceManagerName = "HNetCfg.FwMgr";
        private const string interfacePolicyName = "HNetCfg.FwPolicy2";
        private const string interfaceRuleName = "HNetCfg.FWRule";

        /// <summary>
        /// These strings are the rule names themselves, and rules are found and removed by name, so
        /// renaming one leaves rules created under the old name in the firewall.
        /// </summary>
        private static string PlateReader_H264_RtspPort = "Lantedor PlateReader H264 RTSP port";
        private static string PlateReader_Patroller_extension_DiscoveryPort = "Lantedor PlateReader Patroller Discovery port";
        private static string PlateReader_Patroller_extension_ControlPort = "Lantedor PlateReader Patroller Control port";
        private static string PlateReader_Patroller_extension_VersionPort = "Lantedor PlateReader Patroller Version port";

        private static string PlateReader_SC_extension_ControlPort = "Lantedor PlateReader SC Control port";
        private static string PlateReader_SC_extension_DiscoveryPort = "Lantedor PlateReader SC Discovery port";
        private static string PlateReader_SC_extension_UpdaterPort = "Lantedor PlateReader SC Updater port";
        /// <summary>
        /// The Patroller control and version ports are fixed, while the Patroller discovery port
        /// comes from the deserialized extension settings.
        /// </summary>
        private const int PatrollerConfigPort = 4545;

        private const int PatrollerVersionPort = 2323;

        /// <summary>
        /// Apply the firewall configuration.
        /// </summary>
        public static void ApplyConfiguration(UserConfiguration userConfig)
        {
            // Any exception here, from COM activation or deserialization, skips the remaining
            // steps and is only logged; changes already made stay in place.
            try
            {
                // 554 is the standard RTSP port and is opened whatever extension is active.
                EnableInboundPort(PlateReader_H264_RtspPort, 554);

                var isPatroller = false;
                var isSecurityCenter = false;

                // When no extension info is found, both flags stay false and every extension rule
                // below is removed.
                var extensionInfo = SharpExtensions.GetExtension(userConfig.CurrentExtension);
                if (extensionInfo != null)
                {
                    isPatroller = extensionInfo.Type == ExtensionType.Patroller;
                    isSecurityCenter = extensionInfo.Type == ExtensionType.SecurityCenter;
                }

                PatrollerExtensionSettings patroller = null;
                if (isPatroller)
                {
                    var settings = GetCurrentExtensionSettings(userConfig);
                    // A missing or empty settings string leaves patroller null, which takes the
                    // same path as a non-Patroller extension.
                    patroller = settings != null ? PatrollerExtensionSettings.Deserialize(settings) : null;
                }

                if (isPatroller && patroller != null)
                {
                    EnableInboundPort(PlateReader_Patroller_extension_DiscoveryPort, patroller.DiscoveryPort);
                    EnableInboundPort(PlateReader_Patroller_extension_ControlPort, PatrollerConfigPort);
                    EnableInboundPort(PlateReader_Patroller_extension_VersionPort, PatrollerVersionPort);
                }
                else
                {
                    // Removing rather than skipping clears rules left by a Patroller extension
                    // that is no longer active or has no settings.
                    RemoveRules(PlateReader_Patroller_extension_DiscoveryPort);
                    RemoveRules(PlateReader_Patroller_extension_ControlPort);
                    RemoveRules(PlateReader_Patroller_extension_VersionPort);
                }

                SecurityCenterExtensionSettings securitycenter = null;
                if (isSecurityCenter)
                {
                    var settings = GetCurrentExtensionSettings(userConfig);
                    securitycenter = settings != null ? SecurityCenterExtensionSettings.Deserialize(settings) : null;

                    // The updater rule is removed on the Security Center path, before the settings
                    // are checked.
                    RemoveRules(PlateReader_SC_extension_UpdaterPort);
                }

                if (isSecurityCenter && securitycenter != null)
                {
                    EnableInboundPort(PlateReader_SC_extension_DiscoveryPort, securitycenter.DiscoveryPort);
                    EnableInboundPort(PlateReader_SC_extension_ControlPort, securitycenter.ControlPort);
                }
                else
                {
                    RemoveRules(PlateReader_SC_extension_DiscoveryPort);
                    RemoveRules(PlateReader_SC_extension_ControlPort);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ConfigurationHelper.SourceName, "Exception while enabling firewall ports.", ex);
            }
        }

        /// <summary>
        /// Disables firewall rules for the specified filter
        /// </summary>
        public static void DisableRules(string ruleName)
        {
            // Every rule whose trimmed name matches case-insensitively is changed, so both the TCP
            // and UDP rules of a name are disabled together.
            SetRuleEnabledStatus(ruleName, false);
        }

        /// <summary>
        /// Enables firewall rules for the specified filter
        /// </summary>
        public static void EnableRules(string ruleName)
        {
            SetRuleEnabledStatus(ruleName, true);
        }

        /// <summary>
        /// Determines whether the firewall is enabled.
        /// </summary>
        /// <returns>true if the firewall is enabled.</returns>
        public static bool IsFireWallEnabled()
        {
            // With throwOnError false, an unregistered ProgID gives a null type and CreateInstance
            // then throws, which this method does not catch.
            Type interfaceType = Type.GetTypeFromProgID(interfaceManagerName, false);
            INetFwMgr mgr = (INetFwMgr)Activator.CreateInstance(interfaceType);

            bool isEnabled = mgr.LocalPolicy.CurrentProfile.FirewallEnabled;
            return isEnabled;
        }

        /// <summary>
        /// Adds a New inbound rule.
        /// </summary>
        /// <param name="ruleName">The name given to the new rule.</param>
        /// <param name="port">The port to use for this rule.</param>
        private static void EnableInboundPort(string ruleName, int port)
        {
            // Ports must be 1 to 65535; a deserialized port of 0, for example, is logged and
            // returns before the removal below, so any existing rule of that name is kept.
            if (1 > port || port > 65535)
            {
                Log.LogError(ConfigurationHelper.SourceName, string.Format("Invalid firewall port for '{0}': {1}.", ruleName, port), null);
                return;
            }
            // Invariant culture keeps the port as plain digits, for example 4545 becomes "4545",
            // the form LocalPorts takes.
            String strPort = port.ToString(CultureInfo.InvariantCulture);

            // Remove the existing rule if it already exists.
            RemoveRules(ruleName);

            const string grouping = "Lantedor PlateReader";
            const string description = "Allow inbound traffic for Lantedor services configured port";

            // INetFwPolicy2 allows you to create a new rule
            INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(interfacePolicyName));

            // Configure a rule for TCP.
            var tcpRule = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID(interfaceRuleName));
            // A rule covers a single protocol, so the same name, group and port are registered
            // twice, first for TCP and then for UDP.
            tcpRule.Enabled = true;
            tcpRule.Grouping = grouping;
            tcpRule.Name = ruleName;
            tcpRule.Description = description;
            tcpRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            tcpRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            tcpRule.LocalPorts = strPort;
            tcpRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            // "All" applies the rule to every interface type rather than only LAN, wireless or
            // remote access.
            tcpRule.InterfaceTypes = "All";
            firewallPolicy.Rules.Add(tcpRule);

            // Configure a rule for UDP.
            var udpRule = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID(interfaceRuleName));
            udpRule.Enabled = true;
            udpRule.Grouping = grouping;
            udpRule.Name = ruleName;
            udpRule.Description = description;
            udpRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            udpRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
            udpRule.LocalPorts = strPort;
            udpRule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
            udpRule.InterfaceTypes = "All";
            firewallPolicy.Rules.Add(udpRule);
        }

        /// <summary>
        /// Returns the filter corresponding to the current extension.
        /// Empty or null if the extension is not one of Patroller or SC.
        /// </summary>
        /// <returns>The current extension if it is one of Patroller or SC, empty or null if not.</returns>
        private static string GetCurrentExtensionSettings(UserConfiguration userConfig)
        {
            var guid = userConfig.CurrentExtension;

            // A GUID with no entry and an empty settings string both return null, which
            // ApplyConfiguration treats as having no settings.
            if (!userConfig.Extension.ContainsKey(guid))
            {
                return null;
            }

            var filter = userConfig.Extension[guid];
            if (string.IsNullOrEmpty(filter))
            {
                return null;
            }
            return filter;
        }

        /// <summary>
        /// Removes all the firewall rules that match the given name.
        /// </summary>
        private static void RemoveRules(string ruleName)
        {
            // A failure to create the policy object is logged rather than thrown, so
            // EnableInboundPort goes on to add its rules.
            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(interfacePolicyName));

                // Each pass removes one rule of that name and then looks the name up; any
                // exception ends the loop, so after a TCP and UDP pair the third lookup throws and
                // stops it.
                bool retry = true;
                while (retry)
                {
                    try
                    {
                        firewallPolicy.Rules.Remove(ruleName);

                                 //Will throw if it no longer exists
                        firewallPolicy.Rules.Item(ruleName);
                    } 
                    catch (Exception)
                    {
                        retry = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ConfigurationHelper.SourceName, string.Format("Exception while removing rule '{0}'", ruleName), ex);
            }
        }

        /// <summary>Sets whether the rule is enabled or not.</summary>
        private static void SetRuleEnabledStatus(string ruleName, bool enabling)
        {
            // Debug trace written before the attempt, so it appears even when the lookup below
            // fails.
            Log.LogDebug(ConfigurationHelper.SourceName, $"Trying to set '{ruleName}' to {enabling}", null);

            try
            {
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(interfacePolicyName));

                // The whole rule collection is scanned because several rules can share one name.
                foreach (var item in firewallPolicy.Rules)
                {
                    var rule = item as INetFwRule;
                    // The stored name is trimmed and the comparison ignores case, so a rule named
                    // "Rule A " matches "rule a".
                    if (rule != null && 0 == string.Compare(rule.Name.Trim(), ruleName, true))
                    {
                        // If settings need to be applied, apply them here.
                        if (rule.Enabled != enabling)
                        {
                            Log.LogInformation(ConfigurationHelper.SourceName, (enabling ? "Enabling" : "Disabling") + string.Format(" Firewall rule '{0}'.", ruleName));
                            // Only rules whose state differs are written; rules already in the
                            // requested state get a debug entry instead.
                            rule.Enabled = enabling;
                        }
                        else
                        {
                            Log.LogDebug(ConfigurationHelper.SourceName,
                                string.Format("Firewall rule '{0}' already ", ruleName) + (enabling ? "enabled" : "disabled"),
                                null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers of EnableRules and DisableRules
                // receive no failure signal.
                Log.LogError(ConfigurationHelper.SourceName,
                    "Exception while " + (enabling ? "enabling" : "disabling") + string.Format(" Firewall rule '{0}'.", ruleName),
                    ex);
            }
        }
    }
}
