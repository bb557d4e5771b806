/*
 * Describes the unit's hardware (SharpType, cameras with their purpose, sensor and lens, I/O,
 * illuminator, serial number, colour, GPS port) and converts it to and from XML. Load reads the
 * file at DefaultFilePath, through the IFileSystem when one is given, and passes the text to
 * Deserialize, which skips unknown XML content. Serialize writes the object back without namespace
 * declarations. Derived values come from SharpType or IlluminatorType on each read, and the lens
 * and sensor queries report one value only when all cameras of a purpose agree.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Hardware configuration.
    /// </summary>
    [XmlRoot]
    public class HardwareConfiguration : IHardwareConfiguration
    {
        public static string CameraLprName1 = "Lpr Camera";
        public static string CameraContextName1 = "Context Camera";
        public static string CameraAuxName1 = "Tire Camera";

        #region Fields
        /// <summary>
        /// Read once, when the type is first used, from the hardware abstraction factory's current
        /// file settings; Load always reads this path.
        /// </summary>
        public static string DefaultFilePath = global::Sharp.Hal.Emulator.HardwareAbstractionFactory.Current.Files.HardwareConfigurationPath;
        #endregion

        #region Properties

        /// <summary>Gets or sets the color.</summary>
        /// <value>The color.</value>
        public SharpColor Color { get; set; }

        /// <summary>Gets or sets the GPS port.</summary>
        /// <value>The GPS port.</value>
        public int GpsPort { get; set; }

        /// <summary>Gets the name of the hardware.</summary>
        /// <value>
        /// The name of the hardware.
        /// </value>
        public string HardwareName
        {
            get
            {
                var sharpType = SharpType;

                // Only SharpV has a name; every other type, including None, gives an empty string.
                if (sharpType == SharpType.SharpV)
                {
                    return "SharpV";
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a single camera stack configuration.
        /// </summary>
        public bool SingleCameraStack
        {
            get
            {
                var sharpType = SharpType;

                // None is treated like SharpV and counts as a single camera stack. Any other type
                // reports false here and 0 from NumberOfStacks and NumberOfLprCamerasPerStack.
                if (sharpType == SharpType.None ||
                    sharpType == SharpType.SharpV)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Sharp has GPS or not.
        /// </summary>
        public bool HasGps
        {
            get
            {
                // Always false, whatever the configuration holds; GpsPort is not consulted.
                return false;
            }
        }

        /// <summary>Gets or sets the illuminator wavelength.</summary>
        /// <value>The illuminator wavelength.</value>
        [XmlElement("Illuminator")]
        public int IlluminatorWavelength { get; set; }

        /// <summary>
        /// This enum is stored by name in JSON. The wavelength above is written to XML as an
        /// element named Illuminator, not IlluminatorWavelength.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public IlluminatorModel IlluminatorModel { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public IlluminatorType IlluminatorType { get; set; }

        /// <summary>Gets or sets the serial number.</summary>
        /// <value>The serial number.</value>
        public string SerialNumber { get; set; }

        /// <summary>Gets or sets the sharp cameras.</summary>
        /// <value>The sharp cameras.</value>
        public SharpCamera[] SharpCameras { get; set; }

        /// <summary>Gets or sets the sharp io.</summary>
        /// <value>The sharp io.</value>
        public SharpIO SharpIO { get; set; }

        /// <summary>Gets or sets the type of the sharp.</summary>
        /// <value>The type of the sharp.</value>
        [JsonConverter(typeof(StringEnumConverter))]
        public SharpType SharpType { get; set; }

        /// <summary>
        /// Type of the LPR camera sensor.
        /// </summary>
        public SensorType LprSensorType { get { return GetSensorType(CameraPurpose.Lpr); } }

        /// <summary>
        /// Type of the context camera sensor.
        /// </summary>
        public SensorType ContextSensorType { get { return GetSensorType(CameraPurpose.Context); } }

        /// <summary>
        /// Gets or sets a value indicating whether images from cameras are simulated.
        /// </summary>
        public bool UseSimulatedCameraImages { get; set; }

        public int NumberOfStacks
        {
            get
            {
                var sharpType = SharpType;

                if (sharpType == SharpType.None ||
                    sharpType == SharpType.SharpV)
                {
                    return 1;
                }

                return 0;
            }
        }

        public int NumberOfLprCamerasPerStack
        {
            get
            {
                var sharpType = SharpType;

                if (sharpType == SharpType.None ||
                    sharpType == SharpType.SharpV)
                {
                    return 1;
                }

                return 0;
            }
        }

        public string Range
        {
            get
            {
                // Only LongRange maps to "Long"; StandardRange and any other value map to
                // "Standard".
                switch (IlluminatorType)
                {
                    case IlluminatorType.StandardRange:
                        return "Standard";
                    case IlluminatorType.LongRange:
                        return "Long";
                    default:
                        return "Standard";
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public HardwareConfiguration()
        {
            // SharpIO starts as an empty object rather than null. SharpCameras stays null until it
            // is set or deserialized, which is why GetLens and GetSensorType check for null.
            SharpIO = new SharpIO();
        }
        #endregion

        #region Event handlers

        /// <summary>Called when an unknown attribute is found during deserialization.</summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnUnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
 
        }

        /// <summary>Called when an unknown element is found during deserialization.</summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnUnknownElement(object sender, XmlElementEventArgs e)
        {

        }

        /// <summary>Called when an unknown node is found during deserialization.</summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private static void OnUnknownNode(object sender, XmlNodeEventArgs e)
        {

        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns the lens shared by every camera with the given purpose. With cameras A (Lpr,
        /// lens X) and B (Lpr, X) the result is X. If B had lens Y the result is UnknownLens, and
        /// it is also UnknownLens when there is no Lpr camera or the array is null.
        /// </summary>
        public CameraLens GetLens(CameraPurpose cameraPurpose)
        {
            CameraLens? result = null;

            if (SharpCameras == null) { return CameraLens.UnknownLens; }

            foreach (var camera in SharpCameras)
            {
                if (camera.CameraPurpose == cameraPurpose)
                {
                    if (!result.HasValue)
                    {
                        result = camera.Lens;
                    }
                    else
                    {
                        // The first disagreement ends the search; later cameras are not examined.
                        if (result != camera.Lens)
                        {
                            return CameraLens.UnknownLens;
                        }
                    }
                }
            }

            return result ?? CameraLens.UnknownLens;
        }

        /// <summary>
        /// Walks the cameras like GetLens, but the two failure cases differ: no matching camera
        /// gives SensorType.None, while cameras that disagree give SensorType.Unknown. IsIts relies
        /// on that difference.
        /// </summary>
        private SensorType GetSensorType(CameraPurpose cameraPurpose)
        {
            SensorType? result = null;

            if (SharpCameras == null) { return SensorType.None; }

            foreach (var camera in SharpCameras)
            {
                if (camera.CameraPurpose == cameraPurpose)
                {
                    if (!result.HasValue)
                    {
                        result = camera.SensorType;
                    }
                    else
                    {
                        if (result != camera.SensorType)
                        {
                            return SensorType.Unknown;
                        }
                    }
                }
            }

            return result ?? SensorType.None;
        }

        /// <summary>Loads the hardware configuration file.</summary>
        public static HardwareConfiguration Load(IFileSystem fileSystem)
        {
            string path = DefaultFilePath;

            // A missing file throws FileNotFoundException naming the path, before any read is
            // tried.
            if (!(fileSystem?.Exists(path) ?? File.Exists(path)))
            {
                throw new FileNotFoundException(string.Format("Could not find configuration file '{0}'.", path));
            }

            try
            {
                string content;
                // With an IFileSystem the text comes from it; otherwise it is read from disk
                // through File.ReadAllText. Both paths deserialize the same way.
                if (fileSystem != null)
                {
                    content = fileSystem.ReadAllText(path);
                    return Deserialize(content);
                }
                else
                {
                    content = File.ReadAllText(path);
                    return Deserialize(content);
                }
                
            }
            catch (Exception ex)
            {
                // Any read or parse failure, including the serializer's InvalidOperationException,
                // is rethrown as FileNotFoundException with the original kept as InnerException.
                // Callers therefore see one exception type for both missing and unreadable files.
                throw new FileNotFoundException(string.Format("Hardware config file '{0}' is not in the expected format.", path), ex);
            }
        }

        /// <summary>Returns a string that represents the current object.</summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Builds one line per field, then one line per camera with its sensor and lens;
            // cameras are listed only when the array is non-empty.
            var info = new StringBuilder();

            info.AppendFormat("Serial number: {0}", SerialNumber);
            info.AppendLine();
            info.AppendFormat("Sharp type: {0}", SharpType);
            info.AppendLine();
            info.AppendFormat("Sharp color: {0}", Color);
            info.AppendLine();
            info.AppendFormat("GPS port: {0}", GpsPort);
            info.AppendLine();
            info.AppendFormat("Illuminator: {0} nm, {1}", IlluminatorWavelength, IlluminatorType);
            info.AppendLine();
            info.AppendFormat("IOs: {0}", SharpIO);
            info.AppendLine();

            if (SharpCameras != null && SharpCameras.Length > 0)
            {
                foreach (var camera in SharpCameras)
                {
                    info.AppendFormat("Sensor: {0} Lens: {1}", camera.SensorType, camera.Lens);
                    info.AppendLine();
                }
            }

            return info.ToString();
        }


        /// <summary>Deserializes the specified XML.</summary>
        /// <param name="xml">The XML.</param>
        /// <returns></returns>
        public static HardwareConfiguration Deserialize(string xml)
        {
            using (var stringreader = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(HardwareConfiguration));
                try
                {
                    // The handlers do nothing, so unknown attributes, elements and nodes are
                    // skipped rather than reported. They are detached in finally, whether or not
                    // deserialization succeeds.
                    serializer.UnknownAttribute += OnUnknownAttribute;
                    serializer.UnknownElement += OnUnknownElement;
                    serializer.UnknownNode += OnUnknownNode;

                    // Malformed XML throws InvalidOperationException, which Load turns into
                    // FileNotFoundException.
                    return serializer.Deserialize(stringreader) as HardwareConfiguration;
                }
                finally
                {
                    serializer.UnknownAttribute -= OnUnknownAttribute;
                    serializer.UnknownElement -= OnUnknownElement;
                    serializer.UnknownNode -= OnUnknownNode;
                }
            }
        }

        /// <summary>Determines whether this instance is one of the given types.</summary>
        /// <param name="types">a vararg of Sharp types.</param>
        public bool IsType(params SharpType[] types)
        {
            // A null or empty argument list gives false. Otherwise the result is true as soon as
            // SharpType matches one entry, so IsType(SharpType.None, SharpType.SharpV) is true for
            // either type.
            if (types != null)
            {
                foreach (var type in types)
                {
                    if (SharpType == type)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>Serializes this instance.</summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            using (var stringWriter = new StringWriter(sb))
            {
                // Mapping an empty prefix to an empty namespace stops XmlSerializer from adding
                // xsi and xsd declarations to the root element.
                var serializerNamespace = new XmlSerializerNamespaces();
                serializerNamespace.Add(string.Empty, string.Empty);
                var xmlSerializer = new XmlSerializer(typeof(HardwareConfiguration));
                xmlSerializer.Serialize(stringWriter, this, serializerNamespace);
            }

            return sb.ToString();
        }

        /// <summary>
        /// True when no camera has the Context purpose or SharpCameras is null. If context cameras
        /// exist but report different sensors, the sensor type is Unknown and this returns false.
        /// </summary>
        public bool IsIts()
        {
            // no context camera - purpose unknown simulates an its type
            return GetSensorType(CameraPurpose.Context) == SensorType.None;
        }
        #endregion
    }
}
