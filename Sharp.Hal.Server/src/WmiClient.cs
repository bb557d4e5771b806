/*
 * Queries WMI's root\CIMV2 namespace for signed PnP driver records and for the BIOS record, and
 * copies selected properties into DriverInfoClass objects. Both methods return an int code: a
 * positive count on success, -1 when nothing usable is found, and -2 on invalid input, an
 * unmatched BIOS version pattern or any exception. Exceptions are logged at information level and
 * not rethrown. Each out parameter is assigned a new object before any early return, so callers
 * never receive null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Class used to query WMI.
    /// </summary>
    public static class WmiClient
    {
        private const string LoggerSource = "Sharp HAL";
        private const string LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// Class to store the PCI device information.
        /// </summary>
        public class DriverInfoClass
        {
            /// <summary>
            ///  Friendly name string. It is also the device description.
            /// </summary>
            public string Name;

            /// <summary>
            ///  Hardware ID
            /// </summary>
            public string DeviceId;

            /// <summary>
            ///  Manufacturers that's describe the device.
            /// </summary>
            public string Manufacturer;


            /// <summary>
            ///  Version of the driver/BIOS.
            /// </summary>
            public Version Ver;

            /// <summary>
            ///  Date of the driver.
            /// </summary>
            public DateTime Date;

            /// <summary>
            /// True if the driver info is valid.
            /// </summary>
            public bool InfoIsValid;
        }

        /// <summary>
        /// Find all the drivers that matches the query.
        /// </summary>
        /// <param name="queryBy"></param>
        /// <param name="queryMatch"></param>
        /// <param name="driversInfo"></param>
        /// <returns>Number of drivers found, or a negative value on error</returns>
        public static Int32 WmiQueryDrivers(string queryBy, string queryMatch, out List<DriverInfoClass> driversInfo)
        {
            driversInfo = new List<DriverInfoClass>();
            int errors; 

            // The property name is concatenated unquoted into the WQL text, so it must look like
            // an identifier; null or a name such as "Device Name" returns -2 before any query
            // runs.
            if (queryBy == null || !Regex.IsMatch(queryBy, @"^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                Log.LogInformation(LoggerSource, @"Failed to execute WmiQueryDrivers: Invalid property name: " + queryBy);
                return -2;
            }

            // Null is treated as an empty pattern. Each single quote is backslash-escaped so the
            // value stays inside the quoted LIKE literal, e.g. O'Brien% becomes O\'Brien%; WQL
            // wildcards such as % still take effect.
            string escapedMatch = (queryMatch ?? "").Replace("'", "\\'");

            try
            {
                // With ReturnImmediately off and Rewindable on, the collection is fully retrieved
                // and can be walked again, which matters because Count is read before and after
                // the foreach.
                EnumerationOptions eo = new EnumerationOptions();
                eo.ReturnImmediately = false;
                eo.EnumerateDeep = false;
                eo.Rewindable = true;
                eo.DirectRead = true;

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_PnPSignedDriver WHERE " + queryBy + " LIKE '" + escapedMatch + "'", eo))
                using (ManagementObjectCollection moc = searcher.Get())
                {
                    if (moc.Count > 0)
                    {
                        foreach (ManagementObject mo in moc)
                        {
                            DriverInfoClass driverInfo = new DriverInfoClass();
                            // Null-conditional reads leave a field null when WMI returns no value
                            // for that property.
                            driverInfo.Name = mo["DeviceName"]?.ToString();
                            driverInfo.DeviceId = mo["DeviceID"]?.ToString();
                            string driverVersion = mo["DriverVersion"]?.ToString();
                            // A malformed version string makes Version.Parse throw; the outer
                            // catch then returns -2, and entries added before it stay in
                            // driversInfo.
                            if (driverVersion != null)
                                driverInfo.Ver = Version.Parse(driverVersion);
                            string driverDate = mo["DriverDate"]?.ToString();
                            // Only the first eight characters of the WMI datetime string are
                            // parsed, as yyyyMMdd; the time part is dropped, and a shorter string
                            // throws and leads to -2.
                            if (driverDate != null)
                                driverInfo.Date = DateTime.ParseExact(driverDate.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture);
                            driverInfo.Manufacturer = mo["Manufacturer"]?.ToString();
                            // Every entry that reaches this line is marked valid, even if some of
                            // its properties are null.
                            driverInfo.InfoIsValid = true;
                            mo.Dispose();

                            driversInfo.Add(driverInfo);
                        }

                        // On success the return value equals the number of entries added to
                        // driversInfo.
                        errors = moc.Count;
                    }
                    else
                    {
                        errors = -1;
                        Log.LogInformation(LoggerSource, @"Failed to execute WmiQueryDrivers: Could not find any driver with this query: " + queryBy + " = " + queryMatch);
                    }
                }
            }
            catch (Exception e)
            {
                errors = -2;
                Log.LogInformation(LoggerSource , @"Failed to execute WmiQueryDrivers: General exeption: " + e);
            }

            return errors;
        }

        /// <summary>
        /// Find all the Bios information.
        /// </summary>
        /// <param name="biosInfo"></param>
        /// <returns>1 if the BIOS information is valid, or a negative value on error</returns>
        public static Int32 WmiQueryBiosInfo(out DriverInfoClass biosInfo)
        {
            biosInfo = new DriverInfoClass();
            int errors;

            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", @"SELECT * FROM Win32_BIOS"))
                using (ManagementObjectCollection moc = searcher.Get())
                {
                    // Exactly one BIOS instance is required; zero or several returns -1 and leaves
                    // biosInfo empty.
                    if (moc.Count == 1)
                    {
                        ManagementObject mo = moc.OfType<ManagementObject>().FirstOrDefault();
                        // These reads call ToString without a null check, so a missing property
                        // throws and the method returns -2.
                        biosInfo.Name = mo["Name"].ToString();
                        string temp = mo["SMBIOSBIOSVersion"].ToString();
                        string biosDate = mo["ReleaseDate"].ToString().Substring(0, 8);
                        biosInfo.Manufacturer = mo["Manufacturer"].ToString();
                        mo.Dispose();

                        // The version is extracted only from a 32-character string with the AVU1
                        // prefix. For any other string, Ver stays null. A string shorter than four
                        // characters throws inside Substring and is reported as -2.
                        if(temp.Substring(0, 4).Equals("AVU1") && temp.Length == 32)
                        {
                            // Fixed zero-based offsets give the parts: characters 13–14 are the
                            // major, 15–16 the minor and 19–20 the build. For example "01", "23"
                            // and "05" give version 1.23.5, and any non-digit there throws.
                            int major = int.Parse(temp.Substring(13, 2));
                            int minor = int.Parse(temp.Substring(15, 2));
                            int build = int.Parse(temp.Substring(19, 2));

                            biosInfo.Ver = new Version(major, minor, build);
                            biosInfo.InfoIsValid = true;
                            errors = 1;
                        }
                        else
                        {
                            biosInfo.InfoIsValid = false;
                            Log.LogInformation(LoggerSource, @"WmiQueryBiosVersion: Returned version does not match pattern");
                            errors = -2;
                            
                        }
                    }
                    else
                    {
                        errors = -1;
                        Log.LogInformation(LoggerSource, @"Failed to execute WmiQueryBiosVersion: Could not find the Bios Info with this query ");
                    }
                }
            }
            catch (Exception e)
            {
                errors = -2;
                Log.LogInformation(LoggerSource, @"Failed to execute WmiQueryBiosVersion: General exeption: " + e);
            }

            return errors;
        }
    }
}
