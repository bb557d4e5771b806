using System;
using System.Management;

namespace Lantedor.Updater.Shared.Diagnostics
{
   
    /// <summary>
    /// A helper that deal with process
    /// </summary>
    public class ProcessHelper : IProcessHelper
    {
        /// <summary>
        /// Find the process ID of a Windows Service using WMI.
        /// Return 0 if <paramref name="serviceName"/> is null or not found
        /// </summary>
        /// <param name="serviceName">The name of the service to search, can be null</param>
        /// <returns>The ProcessID or 0</returns>
        public uint FindServiceProcessId(string serviceName)
        {
            string escapedServiceName = serviceName == null ? null : serviceName.Replace("\\", "\\\\").Replace("'", "\\'");
            string query = string.Format("SELECT ProcessId FROM Win32_Service WHERE Name='{0}'", escapedServiceName);
            ManagementObjectSearcher mos = new ManagementObjectSearcher(query);

            uint processId = 0;

            foreach (ManagementObject mo in mos.Get())
            {
                processId = (uint)mo["ProcessId"];
                break;
            }

            return processId;
        }
    }
}
