using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// The settings the user chooses (User.config at <see cref="DefaultFilePath"/>): reading,
    /// cameras, network, time, portal security and the current extension with the settings of each
    /// extension, kept serialized by extension Guid.
    /// </summary>
    [XmlRoot]
    public class UserConfiguration
    {
        public static string DefaultFilePath = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.UserConfigurationPath;

        public static UserConfiguration Default => new UserConfiguration();

        public bool AcceptReboot { get; set; } = true;

        public bool AssignConfidenceScore { get; set; }

        public CameraOrientation CameraOrientation { get; set; } = CameraOrientation.Straight;

        public bool CovertMode { get; set; }

        public Guid CurrentExtension { get; set; }

        public DualLaneSettings DualLaneSettings { get; set; } = new DualLaneSettings();

        public bool EstimateVehicleSpeed { get; set; }

        public CameraExposureSettings ExposureSettings { get; set; }

        public CameraExposureSettings ExposureSettingsContext { get; set; }

        [XmlIgnore]
        public Dictionary<Guid, string> Extension { get; set; } = new Dictionary<Guid, string>();

        /// <summary>
        /// <see cref="Extension"/> as User.config holds it.
        /// </summary>
        [XmlArray("Extension")]
        [XmlArrayItem("item")]
        public SerializeableKeyValue<MyKey, MyValue>[] ExtensionItems
        {
            get
            {
                return Extension.Select(e => new SerializeableKeyValue<MyKey, MyValue> { Key = new MyKey { Guid = e.Key }, Value = new MyValue { String = e.Value } }).ToArray();
            }
            set
            {
                Extension = (value ?? new SerializeableKeyValue<MyKey, MyValue>[0]).ToDictionary(e => e.Key.Guid, e => e.Value?.String);
            }
        }

        public RangeValue<int> LprCharacterHeight { get; set; } = new RangeValue<int> { Min = 14, Max = 60 };

        public string LprContextName { get; set; }

        public RangeValue<double> LprSlope { get; set; } = new RangeValue<double> { Min = -20, Max = 20 };

        public bool MakeReading { get; set; }

        public NetworkConfiguration NetworkConfiguration { get; set; } = new NetworkConfiguration();

        public bool OptimizeForCharacterHeight { get; set; }

        public PortalSecurityConfiguration PortalSecurityConfiguration { get; set; } = new PortalSecurityConfiguration();

        public PositionAndOrientation PositionAndOrientation { get; set; } = new PositionAndOrientation();

        public PowerLineFrequency PowerLineFrequency { get; set; }

        public ReadModeConfiguration ReadModeConfiguration { get; set; } = new ReadModeConfiguration();

        public string ReadStrategy { get; set; }

        public RtspEncodingType RtspEncoding { get; set; }

        public SecuritySettings SecuritySettings { get; set; } = new SecuritySettings();

        public bool StateProvinceReading { get; set; }

        public bool SubstractBackground { get; set; }

        public bool SupportWheelImaging { get; set; }

        public TimeSynchronizationSettings TimeSyncSettings { get; set; } = new TimeSynchronizationSettings();

        public bool UploadToCloudEnabled { get; set; }

        public bool UseApiStorage { get; set; }

        public bool VehicleClassReading { get; set; }

        public VehicleDetectionConfiguration VehicleDetectionConfiguration { get; set; } = new VehicleDetectionConfiguration();

        /// <summary>
        /// Reads User.config; a missing file gives the defaults.
        /// </summary>
        public static UserConfiguration Load(IFileSystem fileSystem)
        {
            if (!fileSystem.Exists(DefaultFilePath))
            {
                return Default;
            }

            return Deserialize(fileSystem.ReadAllText(DefaultFilePath));
        }

        public static UserConfiguration Deserialize(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(typeof(UserConfiguration)).Deserialize(reader) as UserConfiguration;
            }
        }

        public string Serialize()
        {
            var sb = new StringBuilder();
            using (var writer = new StringWriter(sb))
            {
                var namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty);
                new XmlSerializer(typeof(UserConfiguration)).Serialize(writer, this, namespaces);
            }

            return sb.ToString();
        }

        public void Save(IFileSystem fileSystem)
        {
            fileSystem.WriteAllText(DefaultFilePath, Serialize());
        }
    }
}
