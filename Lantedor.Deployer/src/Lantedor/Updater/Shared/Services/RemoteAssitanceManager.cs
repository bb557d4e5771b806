using Lantedor.Updater.Shared.Helpers;
using Microsoft.Win32;
using System;

namespace Lantedor.Updater.Shared.Services
{
    /// <summary>
    /// Simple class that manages enabling/disabling of remote desktop access.
    /// </summary>
    public static class RemoteAssitanceManager
    {
        private const string AllowUntilValueName = "AllowUntil";
        private const string DenyConnectionValueName = "fDenyTSConnections";
        private const string TerminalServiceKeyName = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        private const string EnvironmentKeyName = "Environment";
        private const string ProductionEnvironmentKeyValue = "Production";

        private static readonly bool s_productionEnvironment;

        static RemoteAssitanceManager()
        {
            s_productionEnvironment = false;

            // Check if we are in production or not.
            using (RegistryKey terminalServiceKey = Registry.LocalMachine.OpenSubKey(TerminalServiceKeyName))
            {
                if (terminalServiceKey != null)
                {
                    var environment = (string)terminalServiceKey.GetValue(EnvironmentKeyName, "Development");
                    s_productionEnvironment = environment == ProductionEnvironmentKeyValue;
                }
            }
        }

        /// <summary>
        /// Disable remote desktop access and firewall rules.
        /// </summary>
        public static void DisableAccess()
        {
            if (!s_productionEnvironment)
            {
                // Do not enable or disable remote access if we are in test environment.
                return;
            }

            using (RegistryKey terminalServiceKey = Registry.LocalMachine.OpenSubKey(TerminalServiceKeyName, true))
            {
                if (terminalServiceKey == null)
                {
                    return;
                }
                terminalServiceKey.SetValue(DenyConnectionValueName, 1, RegistryValueKind.DWord);
                terminalServiceKey.DeleteValue(AllowUntilValueName, false);
            }

            SetFirewallRuleValue(false);
        }

        /// <summary>
        /// Enable remote desktop access and firewall rules for the activation span.
        /// </summary>
        /// <param name="activationSpan">The amount of time remote access should be enabled.</param>
        public static void EnableAccess(TimeSpan activationSpan)
        {
            if (!s_productionEnvironment)
            {
                // Do not enable or disable remote access if we are in test environment.
                return;
            }

            using (RegistryKey terminalServiceKey = Registry.LocalMachine.OpenSubKey(TerminalServiceKeyName, true))
            {
                if (terminalServiceKey == null)
                {
                    return;
                }
                object denyExecution = terminalServiceKey.GetValue(DenyConnectionValueName, 1);
                if (denyExecution == null || Convert.ToInt64(denyExecution) != 0)
                {
                    terminalServiceKey.SetValue(DenyConnectionValueName, 0, RegistryValueKind.DWord);
                }
                terminalServiceKey.SetValue(AllowUntilValueName, DateTime.UtcNow.Add(activationSpan).ToString("O"), RegistryValueKind.String);
            }

            SetFirewallRuleValue(true);
        }

        /// <summary>
        /// Modify the firewall rules to enable or disable Remote Access by default.
        /// </summary>
        /// <param name="enabled">True to enable minimum rules. False for remote access disabling.</param>
        private static void SetFirewallRuleValue(bool enabled)
        {
            if (!s_productionEnvironment)
            {
                // Do not enable or disable remote access if we are in test environment.
                return;
            }

            // Change the firewall rules for the Remote Desktop TCP and UDP
            using (ProcessExecute executer = new ProcessExecute())
            {
                executer.Execute("netsh.exe", "advfirewall firewall set rule name=\"Remote Desktop - User Mode (TCP-In)\" new action=allow enable=" + (enabled ? "yes" : "no") + " remoteip=any");
                executer.Execute("netsh.exe", "advfirewall firewall set rule name=\"Remote Desktop - User Mode (UDP-In)\" new action=allow enable=" + (enabled ? "yes" : "no") + " remoteip=any");
            }
        }
    }
}
