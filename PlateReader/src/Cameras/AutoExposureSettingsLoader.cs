using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using QualaZo.Common.Utilities.XmlSerialization;
using Lantedor.LicensePlateManagement.PlateReader.AutoExposure;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;
using Sharp.Hal.Emulator;
using System;
using QualaZo.Common.Utilities.Files;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Class to create auto-exposure setting objects from files on disk.
    /// </summary>
    internal static class AutoExposureSettingsLoader
    {
        /// <summary>
        /// Create a new set of settings for camera exposure from an (opitonal) XML file as well as some
        /// hard-coded setting in case the file is not present or is incomplete.
        /// </summary>
        /// <param name="configFilename">
        /// The XML filename containing the exposure settings in included in the repository.  This name is without
        /// extension (we will search for <c>name.xml</c>), and should be uniqe and self-explanatory as much as possible
        /// (e.g. <c>"ShortLPExposure_v2"</c>).
        /// <para>May be null, in which case only the default exposure settings (hardcoded) will be used.</para>
        /// </param>
        /// <param name="conditions">
        /// A set of conditions which are defined as key -> value.  If the key is present in the exposure settings XML,
        /// then the corresponding value must also have the same value.  Otherwise, the corresponding exposure
        /// parameters will not be considered with the settings loaded.
        /// <para/>May contain <c>null</c> values, in which case the key will be considered as found.
        /// </param>
        /// <param name="autoExposureSettings">
        /// On completion, this variable contains the auto-exposure settings.
        /// </param>
        /// <param name="cameraExposureSettings">
        /// On completion, this variable contains the camera exposure settings.
        /// </param>
        public static void FromXmlFile(string configFilename, Dictionary<string, string> conditions, out AutoExposureSettings autoExposureSettings, out CameraExposureSettings cameraExposureSettings, out QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities exposureCapabilities, out QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities exposureCapabilitiesForFocus)
        {
            //Load with default settings
            FromXmlStream(null, conditions, out autoExposureSettings, out cameraExposureSettings, out exposureCapabilities, out exposureCapabilitiesForFocus);

            if (configFilename == null)
            {
                return;
            }

            string configFilePath = "?"; // Not NULL needed in exception processing
            try
            {
                // Load XML document
                string executionDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(executionDirectory))
                {
                    throw new Exception("Cannot find directory where to load the exposure settings.");
                }
                string exposureDirectory = Path.Combine(executionDirectory, "Config", "AutoExposure");
                configFilePath = Path.Combine(exposureDirectory, configFilename + ".xml");
                if (!File.Exists(configFilePath))
                {
                    throw new FileNotFoundException("File " + configFilePath + " not found.", configFilePath);
                }

                using (Stream stream = FileStreamWithFlush.CreateForRead(configFilePath))
                {
                    AutoExposureSettings loadedAutoExposureSettings;
                    CameraExposureSettings loadedCameraExposureSettings;
                    QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities loadedExposureCapabilities;
                    QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities loadedExposureCapabilitiesForFocus;
                    FromXmlStream(stream, conditions, out loadedAutoExposureSettings, out loadedCameraExposureSettings, out loadedExposureCapabilities, out loadedExposureCapabilitiesForFocus);
                    autoExposureSettings = loadedAutoExposureSettings;
                    cameraExposureSettings = loadedCameraExposureSettings;
                    exposureCapabilities = loadedExposureCapabilities;
                    exposureCapabilitiesForFocus = loadedExposureCapabilitiesForFocus;
                }

                string logPath;
                string logDir = HardwareAbstractionFactory.Current.Directories.LogsDirectory;
                logPath = System.IO.Directory.Exists(logDir) ? logDir : executionDirectory;

                autoExposureSettings.Serialize(System.IO.Path.Combine(logPath, "Result" + configFilename + ".xml"));
            }
            catch (FileNotFoundException e)
            {
                Log.LogWarning("Plate Reader", string.Format("Cannot find file {0}: {1}", configFilename, e.Message), e);
            }
            catch (Exception e)
            {
                Log.LogWarning("Plate Reader", "Problem during reading of exposure parameters from file " + configFilePath, e);
            }
        }

        /// <summary>
        /// Load the settings for auto exposure from a given stream.  If the stream is null, default settings are
        /// assigned.
        /// <para/>
        /// The stream must contain the following structure: The root element must be named <c>AutoExposureSettings</c>,
        /// and a node with the name <c>Node</c> must be present.  Then, one can fill the individual settings
        /// (<paramref name="autoExposureSettings"/> and <paramref name="cameraExposureSettings"/>) with the following format:
        /// <code>
        /// &lt;Node&gt;
        ///     &lt;Condition Tag="cond1" Value="valueA" /&gt;
        ///     &lt;Condition Tag="cond2" Value="valueB" /&gt;
        /// 
        ///     &lt;AutoExposureSettings&gt;
        ///         &lt;!-- (blah) --&gt;
        ///     &lt;/AutoExposureSettings&gt;
        /// 
        ///     &lt;ExposureProgressionSettings&gt;
        ///         &lt;!-- (blah) --&gt;
        ///     &lt;/ExposureProgressionSettings&gt;
        /// &lt;/Node&gt;
        /// </code>
        /// </summary>
        /// <param name="stream">
        /// The stream containing the XML, with the structure specified previously.  This can be null, in which case
        /// default settings are assigned.
        /// </param>
        /// <param name="conditions">
        /// A set of conditions which are defined as key -> value.  If the key is present in the exposure settings XML,
        /// then the corresponding value must also have the same value.  Otherwise, the corresponding exposure
        /// parameters will not be considered with the settings loaded.
        /// <para/>May contain <c>null</c> values, in which case the key will be considered as found.
        /// </param>
        /// <param name="autoExposureSettings">
        /// On completion, this variable contains the settings loaded from the stream.
        /// </param>
        public static void FromXmlStream(Stream stream, Dictionary<string, string> conditions, out AutoExposureSettings autoExposureSettings, out CameraExposureSettings cameraExposureSettings, out QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities exposureCapabilities, out QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities exposureCapabilitiesForFocus)
        {
            autoExposureSettings = new AutoExposureSettings();
            var exposureInfo = new ExposureProgressionSettings();

            if (stream != null)
            {
                var doc = new XmlDocument();
                doc.Load(stream);

                XmlElement root = doc.DocumentElement;
                if (root == null)
                {
                    throw new Exception("Invalid content");
                }

                XmlNodeList nodes = doc.GetElementsByTagName("Node");

                bool nodeFound = false;
                foreach (XmlElement node in nodes)
                {
                    if (CheckConditions(conditions, node))
                    {
                        FromXmlNode(node, autoExposureSettings);
                        FromXmlNode(node, exposureInfo);
                        nodeFound = true;
                    }
                }

                if (!nodeFound)
                {
                    throw new Exception("No Node found.");
                }
            }

            cameraExposureSettings = ConvertExposureProgressionSettingsToExposureConfiguration(exposureInfo);

            if (autoExposureSettings.AutoExposureType == AutoExposureType.ReflectiveAndNonReflective.ToString())
            {
                cameraExposureSettings.ExposureMode = Configuration.ExposureMode.HdrNoFlash;
            }

            exposureCapabilities = ConvertSettingsToExposureCapabilities(exposureInfo, false);
            exposureCapabilitiesForFocus = ConvertSettingsToExposureCapabilities(exposureInfo, true);
        }

        /// <summary>
        /// Convert an <see cref="ExposureProgressionSettings"/> object into a interface-compatible exposure configuration object.
        /// </summary>
        private static CameraExposureSettings ConvertExposureProgressionSettingsToExposureConfiguration(ExposureProgressionSettings exposureInfo)
        {
            double shutterMin = exposureInfo.MinExposure;
            double shutterMax = exposureInfo.MaxExposure;
            double shutter = (exposureInfo.MinExposure + exposureInfo.MaxExposure) / 2;

            double gainMin = exposureInfo.MinGain;
            double gainMax = exposureInfo.MaxGain;
            double gain = gainMin;

            double iris = exposureInfo.Iris;

            return new CameraExposureSettings
                       {
                           ExposureMode = ExposureMode.Auto,
                           FlashEnabled = true,
                           ShutterTimeMin = shutterMin,
                           ShutterTimeMax = shutterMax,
                           GainMin = gainMin,
                           GainMax = gainMax,

                           ShutterTime = shutter,
                           Gain = gain,
                           Iris = iris
                       };
        }

        private static QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities ConvertSettingsToExposureCapabilities(ExposureProgressionSettings exposureInfo, bool forFocus)
        {
            return new QualaZo.Common.Objects.PlateReader.Interface.ExposureCapabilities(
                (forFocus) ? exposureInfo.MinExposureCapabilityForFocus : exposureInfo.MinExposureCapability,
                (forFocus) ? exposureInfo.MaxExposureCapabilityForFocus : exposureInfo.MaxExposureCapability,
                exposureInfo.MinGainCapability,
                exposureInfo.MaxGainCapability);
        }

        /// <summary>
        /// Create an object <paramref name="objectToAdjust"/> from the node <paramref name="node"/>.
        /// </summary>
        /// <param name="objectToAdjust">The object to modify.</param>
        /// <param name="node">The XML node.</param>
        private static void FromXmlNode(XmlElement node, BaseXmlSerializer objectToAdjust)
        {
            try
            {
                if (objectToAdjust is AutoExposureSettings autoExposureSettings)
                {
                    autoExposureSettings.DeserializeNode(node);
                }
                else if (objectToAdjust is ExposureProgressionSettings exposureProgressionSettings)
                {
                    exposureProgressionSettings.DeserializeNode(node);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error while deserializing node " + node, ex);
            }
        }


        private static bool CheckConditions(Dictionary<string, string> conditions, XmlElement node)
        {
            bool conditionsFullfilled = true;
            XmlNodeList conditionNodes = node.GetElementsByTagName("Condition");
            foreach (XmlElement conditionNode in conditionNodes)
            {
                XmlAttribute varNode = conditionNode.GetAttributeNode("Tag");
                XmlAttribute valNode = conditionNode.GetAttributeNode("Value");
                if (varNode == null || valNode == null)
                {
                    throw new Exception("Invalid condition " + conditionNode + " (missing Tag and/or Value).");
                }
                string tag = varNode.Value;
                string value = valNode.Value;
                if (string.IsNullOrWhiteSpace(tag) || string.IsNullOrWhiteSpace(value))
                {
                    throw new Exception("Invalid condition " + conditionNode + " (empty Tag and/or Value).");
                }

                // Verify the condition
                string condValue;
                if (conditions.TryGetValue(tag, out condValue))
                {
                    // The condition exists in the given conditions.
                    if (condValue != null && value != condValue)
                    {
                        // The value of the condition doesn't match the given one.
                        conditionsFullfilled = false;
                    }
                }
                else
                {
                    // The condition doesn't exist in the given conditions.
                    conditionsFullfilled = false;
                }
            }

            return conditionsFullfilled;
        }
    }
}
