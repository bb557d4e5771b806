/*
 * Plain settings objects for a camera channel and its image pipeline: channel start parameters
 * with an aperture table and a range-checked frame rate, settings for calibrating and removing
 * fixed pattern noise offsets, and colour pipeline settings. Beyond the constructor checks and the
 * frame-rate setter, the classes only store values and set defaults in their constructors, and the
 * colour settings can be duplicated property by property.
 */
using System;
using System.Linq;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Start-up settings for one camera channel; a valid object has an aperture table of at least
    /// five entries and a frame rate inside 12 to 50.
    /// </summary>
    public class ContextCameraChannelStartParameters
    {
        public enum SensorType
        {
            Ar0134,
            Ar0135Color
        };

        public bool AllowSoftwarePipeline { get; set; }

        /// <summary>
        /// Read from the table on every access; a 7-entry table gives 7.
        /// </summary>
        public int IrisStepCount { get { return RelativeApertureTable.Length; } }

        public float IrisMinFraction { get; set; }

        /// <summary>
        /// Get-only, so only the constructor sets it; the caller's array reference is kept, so
        /// later edits to that array show through here and in IrisStepCount.
        /// </summary>
        public float[] RelativeApertureTable { get; }

        public double FrameRate
        {
            get { return m_frameRate; }
            set
            {
                // Out-of-range values are not clamped but replaced: 12 and 50 are kept, while 10
                // or 60 both become 30.
                if ((value >= 12) && (value <= 50))
                { m_frameRate = value; }
                else
                { m_frameRate = 30; }
            }
        }

        /// <summary>
        /// Public field; unless assigned it holds the first enum member, Ar0134.
        /// </summary>
        public SensorType Sensor;

        private double m_frameRate;

        public ContextCameraChannelStartParameters(float irisMinFraction, float[] relativeApertureTable)
        {
            if (relativeApertureTable == null)
                throw new ArgumentNullException("relativeApertureTable", "relativeApertureTable cannot be null");
            // A 4-entry table throws here; 5 entries pass.
            if (relativeApertureTable.Length < 5)
                throw new ArgumentOutOfRangeException("relativeApertureTable", "relativeApertureTable must have at least 5 entries");

            RelativeApertureTable = relativeApertureTable;
            IrisMinFraction = irisMinFraction;
            // Goes through the setter, so the range rule also covers this default.
            FrameRate = 30.0;
        }
    }

    public class ContextFixedPatternNoiseCalibrationParameters
    {
        public bool EnableOffsetCalibration { get; set; }

        public int ImageCountBetweenCalibrationImages { get; set; }

        /// <summary>
        /// This is usually 4 from empirical experience.
        /// </summary>
        public int ImageCountToProcessWithClosedIris { get; set; }

        public double MinimumGainForCalibration { get; set; }

        public bool ShouldSaveForDebug { get; set; }

        /// <summary>
        /// ImageCountBetweenCalibrationImages stays 0 and ShouldSaveForDebug stays false unless
        /// set.
        /// </summary>
        public ContextFixedPatternNoiseCalibrationParameters()
        {
            this.EnableOffsetCalibration = true;
            this.ImageCountToProcessWithClosedIris = 4;
            this.MinimumGainForCalibration = 10;
        }
    }

    public class ContextFixedPatternNoiseRemovalParameters
    {
        public bool EnableOffsetCorrection { get; set; }

        public bool UseCompressedOffsets { get; set; }

        /// <summary>
        /// PipelineConfigurator creates a separate instance with only EnableOffsetCorrection turned
        /// off for frames it excludes from correction.
        /// </summary>
        public ContextFixedPatternNoiseRemovalParameters()
        {
            this.EnableOffsetCorrection = true;
            this.UseCompressedOffsets = true;
        }
    }

    public class ColorPipelineParameters
    {
        /// <summary>
        /// When true, PipelineConfigurator fills Gamma, ChromaFactor, ColorMatrixFullFactor,
        /// RawSmoothingStrength and EnhancementNoiseThreshold from the gain in the effective copy
        /// it builds, and marks that copy non-automatic.
        /// </summary>
        public bool IsAutomatic { get; set; }

        public bool ApplyDebayer { get; set; }

        public double RawSmoothingStrength { get; set; }

        public double Gamma { get; set; }

        public ColorAdaptationMatrix CustomColorMatrix { get; set; }

        public ColorAdaptationMatrixPreset ColorMatrix { get; set; }

        public double ColorMatrixFullFactor { get; set; }

        public RgbToYccParameters RgbToYccParameters { get; set; }

        /// <summary>
        /// This is enable if 1, disable if 0.
        /// </summary>
        public double ChromaFactor { get; set; }

        public bool UseXylonDeBayer { get; set; }

        public bool EnableXylonEnhancerEvenInSoftware { get; set; }

        public int EnhancementNoiseThreshold { get; set; }

        /// <summary>
        /// Properties not set here keep type defaults: RawSmoothingStrength and
        /// EnhancementNoiseThreshold are 0, and both Xylon switches are false.
        /// </summary>
        public ColorPipelineParameters()
        {
            this.IsAutomatic = true;
            this.ApplyDebayer = true;
            this.ChromaFactor = 1;
            this.Gamma = 0.5;
            this.ColorMatrix = ColorAdaptationMatrixPreset.Fluorescent;
            this.ColorMatrixFullFactor = 1;

            this.CustomColorMatrix = new ColorAdaptationMatrix();
            this.RgbToYccParameters = new RgbToYccParameters();
        }

        /// <summary>
        /// Copies each of the twelve properties from the source; a null source throws
        /// NullReferenceException on the first read.
        /// </summary>
        public ColorPipelineParameters(ColorPipelineParameters colorPipelineParameters)
        {
            this.IsAutomatic = colorPipelineParameters.IsAutomatic;
            this.CustomColorMatrix = colorPipelineParameters.CustomColorMatrix;
            this.ColorMatrix = colorPipelineParameters.ColorMatrix;
            this.ColorMatrixFullFactor = colorPipelineParameters.ColorMatrixFullFactor;
            this.RgbToYccParameters = colorPipelineParameters.RgbToYccParameters;
            this.RawSmoothingStrength = colorPipelineParameters.RawSmoothingStrength;
            this.Gamma = colorPipelineParameters.Gamma;
            this.ChromaFactor = colorPipelineParameters.ChromaFactor;
            this.EnableXylonEnhancerEvenInSoftware = colorPipelineParameters.EnableXylonEnhancerEvenInSoftware;
            this.EnhancementNoiseThreshold = colorPipelineParameters.EnhancementNoiseThreshold;
            this.UseXylonDeBayer = colorPipelineParameters.UseXylonDeBayer;
            this.ApplyDebayer = colorPipelineParameters.ApplyDebayer;
        }
    }
}
