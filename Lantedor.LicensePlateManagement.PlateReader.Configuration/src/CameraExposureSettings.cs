/*
 * Holds a camera's exposure settings in a form that XmlSerializer and Json.NET can store: mode,
 * gain and shutter time with their ranges, lighting, flash, iris and nested
 * reflective/non-reflective settings. The copy constructor makes an independent copy, including a
 * fresh copy of the nested settings. The typed Equals decides equality by mode and compares only
 * the values that mode uses.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot]
    public class CameraExposureSettings
    {
        #region Properties
        /// <summary>
        /// A constructor with parameters.
        /// </summary>
        /// <param name="settings"></param>
        public CameraExposureSettings(CameraExposureSettings settings)
        {
            // The source must not be null, because every value is read from it without a check.
            ExposureMode = settings.ExposureMode;
            FlashEnabled = settings.FlashEnabled;
            Lighting = settings.Lighting;
            Gain = settings.Gain;
            GainMax = settings.GainMax;
            GainMin = settings.GainMin;
            ShutterTime = settings.ShutterTime;
            ShutterTimeMax = settings.ShutterTimeMax;
            ShutterTimeMin = settings.ShutterTimeMin;
            Iris = settings.Iris;
       
            // When the source has no nested settings, this step is skipped and the property keeps
            // its initializer value, a new default instance, so a copy never ends up with null
            // here.
            if (settings.ReflectiveAndNonReflectiveSettings != null)
            {
                ReflectiveAndNonReflectiveSettings = new ReflectiveAndNonReflectiveCameraExposureSettings(settings.ReflectiveAndNonReflectiveSettings);
            }
        }

        /// <summary>
        /// StringEnumConverter makes Json.NET write the enum by its name rather than its number;
        /// the same holds for Lighting below.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ExposureMode ExposureMode { get; set; }

        /// <summary>
        /// Digital gain multiplying all pixel values: pixel * Gain
        /// </summary>
        public double Gain { get; set; }
        
        public double GainMax { get; set; }
        public double GainMin { get; set; }

        /// <summary>
        /// Shutter speed (in microseconds), this is called exposure time in the SDK
        /// </summary>
        public double ShutterTime { get; set; }
        public double ShutterTimeMax { get; set; }
        public double ShutterTimeMin { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public LightingType Lighting { get; set; } = LightingType.Sun;

        public bool FlashEnabled { get; set; } = true;

        /// <summary>
        /// Iris value is the fraction of the iris control [0,1].
        /// </summary>
        public double Iris { get; set; } = -1;

        public ReflectiveAndNonReflectiveCameraExposureSettings ReflectiveAndNonReflectiveSettings { get; set; } = new ReflectiveAndNonReflectiveCameraExposureSettings();

        #endregion

        /// <summary>
        /// Serializers create instances through this constructor, so the property initializers
        /// above supply the defaults for any value that is missing.
        /// </summary>
        public CameraExposureSettings()
        {
           
        }

        #region Public Methods
        /// <summary>
        /// A simplistic (ala value type) compare function.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool Equals(CameraExposureSettings obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ExposureMode != obj.ExposureMode)
            {
                return false;
            }

            // Each mode compares only the fields it uses. For example, two Manual settings that
            // differ only in GainMax or ShutterTimeMin are equal, and so are two Custom settings
            // that differ only in Gain.
            if (ExposureMode == ExposureMode.ReflectiveAndNonReflective)
            {
                return ReflectiveAndNonReflectiveSettings.Equals(obj.ReflectiveAndNonReflectiveSettings) && Iris == obj.Iris;
            }

            if (ExposureMode == ExposureMode.Custom)
            {
                return ShutterTimeMin == obj.ShutterTimeMin && ShutterTimeMax == obj.ShutterTimeMax
                    && GainMin == obj.GainMin && GainMax == obj.GainMax && FlashEnabled == obj.FlashEnabled
                    && Lighting == obj.Lighting && Iris == obj.Iris;
            }

            if (ExposureMode == ExposureMode.Manual)
            {
                return ShutterTime == obj.ShutterTime && Gain == obj.Gain && FlashEnabled == obj.FlashEnabled 
                    && Lighting == obj.Lighting && Iris == obj.Iris;
            }

            // Any other mode compares only flash, lighting and iris; gain and shutter values are
            // ignored.
            return FlashEnabled == obj.FlashEnabled && Lighting == obj.Lighting && Iris == obj.Iris;
        }

        public override bool Equals(object obj)
        {
            // Null or any object that is not a CameraExposureSettings is unequal; otherwise the
            // typed overload decides.
            var hal = obj as CameraExposureSettings;
            if (hal == null)
            {
                return false;
            }

            return Equals(hal);
        }

        public override int GetHashCode()
        {
            // Each double is truncated toward zero before the XOR, so 1.9 and 1.2 both contribute
            // 1; Lighting contributes its enum number and FlashEnabled contributes 1 or 0. Only the
            // values that Equals compares for the current mode are used.
            return ExposureMode == ExposureMode.ReflectiveAndNonReflective ? (int)Iris
                : (FlashEnabled ? 1 : 0) ^ (int)Lighting ^ (int)Iris
                ^ (ExposureMode == ExposureMode.Custom ? (int)GainMin ^ (int)GainMax ^ (int)ShutterTimeMin ^ (int)ShutterTimeMax
                    : ExposureMode == ExposureMode.Manual ? (int)Gain ^ (int)ShutterTime : 0);
        }
        #endregion
    }
}
