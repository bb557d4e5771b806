using System.Linq;
using System.Net.NetworkInformation;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.UploadToCloud
{
    /// <summary>
    /// The unit's cloud device id: the MAC address of its first running network interface, as capital hex
    /// digits without separators (the subject of the upload certificate); null when there is none.
    /// </summary>
    public class DeviceIdProvider : IDeviceIdProvider
    {
        public string GetDeviceId()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .FirstOrDefault(a => !string.IsNullOrEmpty(a) && a.Trim('0').Length > 0);
            return address?.ToUpperInvariant();
        }
    }
}
