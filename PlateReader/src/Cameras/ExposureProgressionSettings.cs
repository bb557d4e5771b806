/*
 * Holds the exposure, gain and iris limits used for the camera exposure progression and moves them
 * to and from XML through the BaseXmlSerializer helpers. Deserialize finds the "ExposureInfo"
 * element under the given root and reads its version. It then reads each value by key, passing the
 * property's current value as the fallback argument. Serialize creates that same element, stamps
 * it with the assembly version and writes every property under the same keys. The setters are
 * private, so code outside the class changes values only by deserializing, for example through
 * DeserializeNode.
 */
using System;
using System.Reflection;
using System.Xml;
using JetBrains.Annotations;
using QualaZo.Common.Objects.PlateReader.Interface;
using EvoInterfaceControl;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using QualaZo.Common.Utilities.XmlSerialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Th settings used to compute the camera exposure progression.
    /// </summary>
    internal class ExposureProgressionSettings : BaseXmlSerializer
    {
        /// <summary>
        /// Set once by the static constructor and returned by CurrentVersion. Serialize therefore
        /// stamps each written element with the version of the assembly that contains this class,
        /// not a fixed number.
        /// </summary>
        private static readonly Version s_CurrentVersion;
        private const string ClassName = "ExposureInfo";
        private const string KeyMaxExposure = "MaxExposure";
        private const string KeyMaxExposureCapability = "MaxExposureCapability";
        private const string KeyMaxExposureCapabilityForFocus = "MaxExposureCapabilityForFocus";
        private const string KeyMaxGain = "MaxGain";
        private const string KeyMaxGainCapability = "MaxGainCapability";
        private const string KeyMinExposure = "MinExposure";
        private const string KeyMinExposureCapability = "MinExposureCapability";
        private const string KeyMinExposureCapabilityForFocus = "MinExposureCapabilityForFocus";
        private const string KeyMinGain = "MinGain";
        private const string KeyMinGainCapability = "MinGainCapability";
        private const string KeyIris = "Iris";
        public const double MinIrisCapability = 0.01;
        public const double MaxIrisCapability = 1;
        /// <summary>
        /// These initializers are the values a new instance starts with. Because Deserialize passes
        /// each current value into ReadElementValue, they are also the fallbacks handed in the
        /// first time an instance is loaded. Properties without an initializer start at 0.
        /// </summary>
        public double MaxExposure { get; private set; } = 1;
        public double MaxExposureCapability { get; private set; } = 1;
        public double MaxExposureCapabilityForFocus { get; private set; } = 1;
        public double MaxGain { get; private set; }
        public double MaxGainCapability { get; private set; }
        public double MinExposure { get; private set; } = 0.01;
        public double MinExposureCapability { get; private set; }
        public double MinExposureCapabilityForFocus { get; private set; }
        public double MinGain { get; private set; }
        public double MinGainCapability { get; private set; }
        public double Iris { get; private set; } = 0.6400000000000001;
        
        protected override Version CurrentVersion
        {
            get { return s_CurrentVersion; }
        }

        static ExposureProgressionSettings()
        {
            s_CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Lets the settings loader apply one XML node to an existing instance (Deserialize is protected in the base class).
        /// </summary>
        internal void DeserializeNode(XmlElement rootElement) => Deserialize(rootElement);

        protected override void Deserialize(XmlElement rootElement)
        {
            // The element named by ClassName is looked up under rootElement. Every key below is
            // read from that child, not from rootElement itself.
            XmlElement currentElement = ReadClassXmlElement(rootElement, ClassName);

            ReadXmlVersion(currentElement);

            // ReadElementValue returns an object, so each result is cast to double. If a value
            // does not come back as a boxed double, the cast throws InvalidCastException and the
            // later properties stay unread, while those already assigned keep their new values.
            MinExposure = (double)ReadElementValue(currentElement, KeyMinExposure, MinExposure, typeof(double));
            MaxExposure = (double)ReadElementValue(currentElement, KeyMaxExposure, MaxExposure, typeof(double));

            MinExposureCapability = (double)ReadElementValue(currentElement, KeyMinExposureCapability, MinExposureCapability, typeof(double));
            MaxExposureCapability = (double)ReadElementValue(currentElement, KeyMaxExposureCapability, MaxExposureCapability, typeof(double));
            MinExposureCapabilityForFocus = (double)ReadElementValue(currentElement, KeyMinExposureCapabilityForFocus, MinExposureCapabilityForFocus, typeof(double));
            MaxExposureCapabilityForFocus = (double)ReadElementValue(currentElement, KeyMaxExposureCapabilityForFocus, MaxExposureCapabilityForFocus, typeof(double));

            MinGain = (double)ReadElementValue(currentElement, KeyMinGain, MinGain, typeof(double));
            MaxGain = (double)ReadElementValue(currentElement, KeyMaxGain, MaxGain, typeof(double));
            MinGainCapability = (double)ReadElementValue(currentElement, KeyMinGainCapability, MinGainCapability, typeof(double));
            MaxGainCapability = (double)ReadElementValue(currentElement, KeyMaxGainCapability, MaxGainCapability, typeof(double));

            Iris = (double)ReadElementValue(currentElement, KeyIris, Iris, typeof(double));
        }

        /// <summary>
        /// The JetBrains attribute tells code inspection that this override is reached in ways it
        /// cannot trace, so it is not reported as unused.
        /// </summary>
        [UsedImplicitly]
        public override void Serialize(XmlElement rootElement)
        {
            XmlElement currentElement = CreateClassXmlElement(rootElement, ClassName);

            // The version is written before any value, matching Deserialize, which reads the
            // version first.
            WriteXmlVersion(currentElement, CurrentVersion);

            WriteElementValue(currentElement, KeyMinExposure, MinExposure);
            WriteElementValue(currentElement, KeyMaxExposure, MaxExposure);

            WriteElementValue(currentElement, KeyMinExposureCapability, MinExposureCapability);
            WriteElementValue(currentElement, KeyMaxExposureCapability, MaxExposureCapability);
            WriteElementValue(currentElement, KeyMaxExposureCapabilityForFocus, MaxExposureCapabilityForFocus);
            WriteElementValue(currentElement, KeyMinExposureCapabilityForFocus, MinExposureCapabilityForFocus);

            WriteElementValue(currentElement, KeyMinGain, MinGain);
            WriteElementValue(currentElement, KeyMaxGain, MaxGain);
            WriteElementValue(currentElement, KeyMinGainCapability, MinGainCapability);
            WriteElementValue(currentElement, KeyMaxGainCapability, MaxGainCapability);

            WriteElementValue(currentElement, KeyIris, Iris);
        }
    }
}
