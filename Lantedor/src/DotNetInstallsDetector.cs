using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Lantedor
{
    /// <summary>
    /// Contains information about a installed version of the .NET Framework.
    /// </summary>
    public class DotNetVersion
    {
        /// <summary>
        /// Gets the installation profile: Client, Full or base .NET Framework version.
        /// </summary>
        public string Profile { get; private set; }

        /// <summary>
        /// Gets the service pack of this .NET Framework.
        /// </summary>
        public int ServicePack { get; private set; }

        /// <summary>
        /// Gets the version information.
        /// </summary>
        public Version Version { get; private set; }

        internal DotNetVersion(Version version, int servicePack, string profile)
        {
            Version = version;
            ServicePack = servicePack;
            Profile = profile;
        }

        /// <summary>
        /// Returns a String that represents the current version.
        /// </summary>
        public override string ToString()
        {
            var result = Version.ToString();
            if (ServicePack > 0)
            {
                result += ", SP" + ServicePack;
            }
            if (!string.IsNullOrEmpty(Profile))
            {
                result += ", Profile: " + Profile;
            }
            return result;
        }
    }

    /// <summary>
    /// Provides methods that detects and obtain information about the .NET versions installed on
    /// the system.
    /// </summary>
    public class DotNetInstallsDetector
    {
        /// <summary>
        /// Detects and returns all .NET installs found on the system.
        /// </summary>
        public static List<DotNetVersion> GetInstalledDotNetVersions()
        {
            var versions = new List<DotNetVersion>();
            using (var ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
            if (ndpKey != null)
            {
                var subKeyNames = ndpKey.GetSubKeyNames(); 
                foreach (var subKeyName in subKeyNames)
                {
                    using (var subKey = ndpKey.OpenSubKey(subKeyName))
                    {
                        GetDotNetVersion(subKey, subKeyName, versions, string.Empty);
                        GetDotNetVersion(subKey, subKeyName, versions, "Client");
                        GetDotNetVersion(subKey, subKeyName, versions, "Full");
                    }
                }
            }
            return versions;
        }

        private static void GetDotNetVersion(RegistryKey parentKey, string subVersionName, List<DotNetVersion> versions, string profile)
        {
            if(parentKey == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(profile))
            {
                parentKey = parentKey.OpenSubKey(profile);
                if (parentKey == null)
                {
                    return;
                }
            }
            try
            {
                var version = Convert.ToString(parentKey.GetValue("Install"));
                if (version != "1")
                {
                    return;
                }
                version = Convert.ToString(parentKey.GetValue("Version"));
                if (string.IsNullOrEmpty(version))
                {
                    version = subVersionName.StartsWith("v") ? subVersionName.Substring(1) : subVersionName;
                } 
                var servicePack = Convert.ToInt32(parentKey.GetValue("SP", 0));
                var versionInfo = new Version(version);
                var dotNetVersion = new DotNetVersion(versionInfo, servicePack, profile);
                versions.Add(dotNetVersion);
            }
            finally
            {
                if (!string.IsNullOrEmpty(profile))
                {
                    parentKey.Close();
                }
            }
        }
    }
}
