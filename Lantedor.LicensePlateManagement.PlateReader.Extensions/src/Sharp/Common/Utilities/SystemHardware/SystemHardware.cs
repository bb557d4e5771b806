/*
 * Facts about the machine's hardware. GetMotherboardSerialNumber asks WMI (Win32_BaseBoard); where WMI
 * does not answer (Mono; the service-manager stand-in answers only service queries), it reads the board serial the Linux kernel publishes. Empty when neither answers.
 * The patroller extension (PlateReader.Extensions) reports it as the unit's serial number.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.SystemHardware
{
    public static class SystemHardware
    {
        private const string LinuxBoardSerialPath = "/sys/class/dmi/id/board_serial";

        public static string GetMotherboardSerialNumber()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    var serial = searcher.Get().Cast<ManagementObject>().Select(o => o["SerialNumber"] as string).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                    if (serial != null)
                    {
                        return serial.Trim();
                    }
                }
            }
            catch (Exception)
            {
                try
                {
                    if (File.Exists(LinuxBoardSerialPath))
                    {
                        return File.ReadAllText(LinuxBoardSerialPath).Trim();
                    }
                }
                catch (Exception)
                {
                    // Unreadable (root only): no serial.
                }
            }

            return string.Empty;
        }
    }
}
