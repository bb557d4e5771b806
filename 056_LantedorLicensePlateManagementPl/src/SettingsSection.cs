using System.Linq;
using System.Reflection;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// A section of User.config compared and copied property by property.
    /// </summary>
    public abstract class SettingsSection<T> where T : SettingsSection<T>
    {
        private static PropertyInfo[] Properties => typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();

        public void CopyTo(T target)
        {
            foreach (var property in Properties)
            {
                property.SetValue(target, property.GetValue(this));
            }
        }

        public override bool Equals(object obj)
        {
            return obj is T other && Properties.All(p => Equals(p.GetValue(this), p.GetValue(other)));
        }

        public override int GetHashCode()
        {
            return Properties.Aggregate(17, (hash, p) => hash * 31 + (p.GetValue(this)?.GetHashCode() ?? 0));
        }
    }

    public class NetworkConfiguration : SettingsSection<NetworkConfiguration>
    {
        public NetworkType NetworkType { get; set; } = NetworkType.DHCP;

        public string IpAddress { get; set; }

        public string SubnetMask { get; set; }

        public string Gateway { get; set; }

        public string Dns { get; set; }
    }

    public class PortalSecurityConfiguration : SettingsSection<PortalSecurityConfiguration>
    {
        public bool UseHttps { get; set; }

        public CertificateType CertificateType { get; set; }

        public string ActiveCertificateThumbprint { get; set; }
    }

    public class ReadModeConfiguration : SettingsSection<ReadModeConfiguration>
    {
        public ReadingMode ReadingMode { get; set; }
    }

    public class TimeSynchronizationSettings : SettingsSection<TimeSynchronizationSettings>
    {
        public TimeSyncMode TimeSyncMode { get; set; } = TimeSyncMode.Auto;

        public string TimeServer { get; set; }
    }

    /// <summary>
    /// Where the LPR camera's field of view lies in the context image, for vehicle detection.
    /// </summary>
    public class VehicleDetectionConfiguration : SettingsSection<VehicleDetectionConfiguration>
    {
        public System.Guid CalibrationGuid { get; set; }

        public System.Drawing.Point LprImagePointA { get; set; }

        public System.Drawing.Point LprImagePointB { get; set; }

        public System.Drawing.Point ContextImagePointA { get; set; }

        public System.Drawing.Point ContextImagePointB { get; set; }

        public System.Drawing.Rectangle LprFovInContextImage { get; set; }

        public QualaZo.LPR.VehicleDetection.ValidationRegion ValidationRegion { get; set; } = new QualaZo.LPR.VehicleDetection.ValidationRegion();
    }
}
