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

        /// <summary>
        /// The triggers of a single read (ReadingMode.Single), one per source and LPR camera.
        /// </summary>
        public System.Collections.Generic.List<SingleReadTriggerConfiguration> SingleReadTriggers { get; set; } = new System.Collections.Generic.List<SingleReadTriggerConfiguration>();

        /// <summary>
        /// The input that activates the read in ReadingMode.Conditional.
        /// </summary>
        public ConditionalReadConfiguration ConditionalReadConfiguration { get; set; } = new ConditionalReadConfiguration();
    }

    /// <summary>
    /// Where a single read is triggered from.
    /// </summary>
    public enum TriggerSourceType
    {
        Input,
        External
    }

    /// <summary>
    /// A single read: what triggers it (an input in a given state, or an external call) and on which LPR camera.
    /// </summary>
    public class SingleReadTriggerConfiguration : SettingsSection<SingleReadTriggerConfiguration>
    {
        public TriggerSourceType SourceType { get; set; }

        public string SourceName { get; set; }

        public bool? InputState { get; set; }

        public string LprCameraName { get; set; }

        public int CaptureStartOffset { get; set; } = -500;

        public int CaptureDuration { get; set; } = 1000;

        public int NoPlateFrameTime { get; set; }

        public bool UseLprImageAsContextImage { get; set; }
    }

    /// <summary>
    /// The read is active while the named input is in the given state.
    /// </summary>
    public class ConditionalReadConfiguration : SettingsSection<ConditionalReadConfiguration>
    {
        public string InputName { get; set; }

        public bool InputState { get; set; } = true;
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
