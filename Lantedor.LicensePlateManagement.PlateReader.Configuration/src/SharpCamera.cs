/*
 * Describes one camera by sensor, lens, purpose and focal length.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot]
    public class SharpCamera
    {
        /// <summary>
        /// In JSON the sensor type is written as its enum name, not its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public SensorType SensorType { get; set; }

        public CameraLens Lens { get; set; }

        public CameraPurpose CameraPurpose { get; set; }

        public float FocalLength { get; set; }

        /// <summary>
        /// Shows the lens by its CameraLensInfo friendly name; focal length is omitted.
        /// </summary>
        public override string ToString()
        {
            CameraLensInfo lensInfo = new CameraLensInfo(Lens);
            string lensName = lensInfo.FriendlyName;

            return $"Purpose: {CameraPurpose}, Sensor: {SensorType}, Lens: {lensName}";
        }
    }
}
