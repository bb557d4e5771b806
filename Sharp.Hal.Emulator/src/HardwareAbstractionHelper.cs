using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;

namespace Sharp.Hal.Emulator
{
    public static class HardwareAbstractionHelper
    {
        public static string Get(string name, string defaultValue)
        {
            var config = ConfigurationManager.AppSettings[name];
            return string.IsNullOrEmpty(config) ? defaultValue : config;
        }


        public static string GetFirstFixedDrive()
        {
            string drivePath = @"E:\";
            if(DriveInfo.GetDrives().Any(info => info.Name == drivePath && info.DriveType == DriveType.Fixed) == false)
            {
                drivePath = @"D:\";   //If no E drive select d drive else select default
                if (DriveInfo.GetDrives().Any(info => info.Name == drivePath && info.DriveType == DriveType.Fixed) == false)
                {
                    // C: under Windows; Mono has no drive letters, its one fixed root is "/".
                    drivePath = Path.DirectorySeparatorChar == '\\' ? @"C:\" : "/";
                }
            }

            return drivePath;
        }

        public static bool IsRunningOnWorkstation()
        {
            if (Environment.MachineName.StartsWith("SHARP"))
            {
                return false;
            }
            // Drive C: under Windows; Mono has no drive letters and throws on "C:\", its root is "/".
            var cDriveInfo = new DriveInfo(Path.DirectorySeparatorChar == '\\' ? "C:\\" : "/");
            //if we have less than 32 GB storage, we are sure that it is not a workstation.
            if (cDriveInfo.TotalSize <= 34359738368)
            {
                return false;
            }
            return true;
        }

        public static bool IsRunningOnVirtualMachine()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
                {
                    using (var items = searcher.Get())
                    {
                        foreach (var item in items)
                        {
                            string manufacturer = item["Manufacturer"].ToString().ToLower();
                            if ((manufacturer == "microsoft corporation" && item["Model"].ToString().ToUpperInvariant().Contains("VIRTUAL"))
                                || manufacturer.Contains("vmware") || item["Model"].ToString() == "VirtualBox")
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Assume we are not running on a vm
            }
            return false;
        }
    }
}
