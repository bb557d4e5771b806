/*
 * Holds the auto-exposure, gain and iris tuning values for a camera as properties with defaults,
 * clamps the range of many of them in their setters, and round-trips them through XML with the
 * base serializer's helpers. A new instance starts from the field initializers plus five values
 * set in the default constructor, and the copy constructor reassigns every property from
 * another instance. Deserialize finds a child element named by ClassName, reads its version, then
 * overwrites each property from its key. Serialize writes the same keys in the same order after
 * stamping CurrentVersion. Loaded values pass through the same setters as code assignments, so
 * every clamp also applies to data read from XML.
 */
using QualaZo.Common.Utilities.XmlSerialization;
using System;
using System.Reflection;
using System.Xml;

namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    /// <summary>
    /// Contains firmware-level exposure information used to auto-adjust exposure
    /// </summary>
    [Serializable]
    public class AutoExposureSettings : BaseXmlSerializer
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public AutoExposureSettings()
        {
            // Field initializers have already run by this point, so only these five values come
            // from the constructor body. Properties with neither an initializer nor an assignment
            // here start at zero: AutoExposureNumFrames, GlobalBrightThreshold,
            // GlobalDarkThreshold, MinGoodContrastRatio, GainOverWhichWeOpenIris and
            // GainMinForReflectiveAndNonReflectivePlates are examples. UseAutoIris starts at
            // false, and AutoExposureType and FixedSequenceExposures start at null. They keep
            // those values until a caller, the copy constructor or Deserialize assigns them.
            AutoExposureFramesForPlateMedian = 3;
            AutoExposureFramesForImageMedian = 7;
            AutoExposureFramesForSunnyConditions = 3;
            // ExposureStepFactor has no field initializer, so 1.15 is its starting value only in
            // instances built by this constructor. The copy constructor takes whatever the source
            // instance holds.
            ExposureStepFactor = 1.15;
            // NumFramesWithoutRead has a private setter, so after construction only this class can
            // change it: through the copy constructor or through Deserialize.
            NumFramesWithoutRead = 20;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="exposureInfo">Another instance copy</param>
        public AutoExposureSettings(AutoExposureSettings exposureInfo)
        {
            // Reading the first property of exposureInfo throws NullReferenceException when the
            // argument is null, so a source instance is required. Field initializers run before
            // this body, and each assignment below then overwrites its default. The private
            // setters are reachable because both objects are of this class. Assignments go through
            // the setters, so clamped properties pass through their Math.Max/Math.Min rules again.
            // Values the source already holds were clamped when they were stored, so they arrive
            // unchanged.
            UseAutoIris = exposureInfo.UseAutoIris;
            AutoExposureType = exposureInfo.AutoExposureType;
            AutoExposureNumFrames = exposureInfo.AutoExposureNumFrames;
            ExposureStepFactor = exposureInfo.ExposureStepFactor;
            ExposureStepFactorForReflectiveAndNonReflective = exposureInfo.ExposureStepFactorForReflectiveAndNonReflective;
            // Only the array reference is assigned, so both instances share one Double[]. Changing
            // an element through either instance changes what the other sees. Assigning a new
            // array to one of them leaves the other untouched.
            FixedSequenceExposures = exposureInfo.FixedSequenceExposures;
            // The minimum and maximum thresholds are copied separately. Nothing here or in their
            // auto-property setters checks that the minimum stays below the maximum.
            MinAutoExposureThreshold = exposureInfo.MinAutoExposureThreshold;
            MaxAutoExposureThreshold = exposureInfo.MaxAutoExposureThreshold;
            GlobalBrightThreshold = exposureInfo.GlobalBrightThreshold;
            GlobalDarkThreshold = exposureInfo.GlobalDarkThreshold;
            NumFramesWithoutRead = exposureInfo.NumFramesWithoutRead;
            MinPlateBackgroundThreshold = exposureInfo.MinPlateBackgroundThreshold;
            MaxBadContrast = exposureInfo.MaxBadContrast;
            MinGoodContrastRatio = exposureInfo.MinGoodContrastRatio;
            BrightBadForegroundThreshold = exposureInfo.BrightBadForegroundThreshold;
            BrightBadBackgroundThreshold = exposureInfo.BrightBadBackgroundThreshold;
            MaxGoodForegroundThreshold = exposureInfo.MaxGoodForegroundThreshold;
            MinGoodBackgroundThreshold = exposureInfo.MinGoodBackgroundThreshold;
            // These two median frame counts have no clamp, so a zero or negative source value is
            // copied as it is.
            AutoExposureFramesForPlateMedian = exposureInfo.AutoExposureFramesForPlateMedian;
            AutoExposureFramesForImageMedian = exposureInfo.AutoExposureFramesForImageMedian;
            // The two large quality thresholds have setters without clamps, while the two small
            // ones reclamp to [-1, 0] and [0, 1]. Every value copied from another instance already
            // satisfies those ranges, so nothing changes on the way through.
            QualityThresholdForLargeIncrement = exposureInfo.QualityThresholdForLargeIncrement;
            QualityThresholdForSmallIncrement = exposureInfo.QualityThresholdForSmallIncrement;
            QualityThresholdForLargeDecrement = exposureInfo.QualityThresholdForLargeDecrement;
            QualityThresholdForSmallDecrement = exposureInfo.QualityThresholdForSmallDecrement;
            // Each of the three deltas is floored at 1 by its setter on its own. The copy keeps
            // whatever order the source had.
            LargeDelta = exposureInfo.LargeDelta;
            MediumDelta = exposureInfo.MediumDelta;
            SmallDelta = exposureInfo.SmallDelta;
            // ImageMemoryFrames and both plate memory counts floor at 0, so a copied 0 stays 0.
            ImageMemoryFrames = exposureInfo.ImageMemoryFrames;
            PlateMemoryFramesSunnyConditions = exposureInfo.PlateMemoryFramesSunnyConditions;
            PlateMemoryFramesDarkConditions = exposureInfo.PlateMemoryFramesDarkConditions;
            NoLargeIncrementsFramesWhenNoRead = exposureInfo.NoLargeIncrementsFramesWhenNoRead;
            LoggerMaximumEntries = exposureInfo.LoggerMaximumEntries;
            // The sunny-condition level reclamps to [0, 1], the polling interval to at least 1,
            // and both grey values to 0..255. All copied values are already inside those ranges.
            SunnyConditionsEvaluationRelativeLevel = exposureInfo.SunnyConditionsEvaluationRelativeLevel;
            SunnyConditionsPollingIntervalFrames = exposureInfo.SunnyConditionsPollingIntervalFrames;
            SunnyConditionsBottom1PercentGrey = exposureInfo.SunnyConditionsBottom1PercentGrey;
            SunnyConditionsTop1PercentGrey = exposureInfo.SunnyConditionsTop1PercentGrey;
            AutoExposureFramesForSunnyConditions = exposureInfo.AutoExposureFramesForSunnyConditions;
            // The two iris quality thresholds reclamp to [-1, 1], and FrameCountBeforeChangingIris
            // reclamps to at least 1.
            ImageExposureQualityUnderWhichWeOpenIris = exposureInfo.ImageExposureQualityUnderWhichWeOpenIris;
            ImageExposureQualityOverWhichWeCloseIris = exposureInfo.ImageExposureQualityOverWhichWeCloseIris;
            FrameCountBeforeChangingIris = exposureInfo.FrameCountBeforeChangingIris;
            GainOverWhichWeOpenIris = exposureInfo.GainOverWhichWeOpenIris;
            ExposureTimeUnderWhichWeCloseIris = exposureInfo.ExposureTimeUnderWhichWeCloseIris;
            FlashHighGainThreshold = exposureInfo.FlashHighGainThreshold;
            FlashLowGainThreshold = exposureInfo.FlashLowGainThreshold;
            BlackOffset = exposureInfo.BlackOffset;
            ExposureStepFactorLimit = exposureInfo.ExposureStepFactorLimit;
            KFactorIntegral = exposureInfo.KFactorIntegral;
            // The defaults for this pair are reciprocals: 3.0 for the increase and 0.3333… for the
            // decrease, whose product is about 1. The copy preserves whatever pair the source
            // holds, reciprocal or not.
            RelativeChangeThatCausesImmediateLargeDecrease = exposureInfo.RelativeChangeThatCausesImmediateLargeDecrease;
            RelativeChangeThatCausesImmediateLargeIncrease = exposureInfo.RelativeChangeThatCausesImmediateLargeIncrease;
            TargetMeanLuma = exposureInfo.TargetMeanLuma;
            // The exposure-time and gain limits are plain auto-properties. They are copied as they
            // are, with no check that each minimum is at or below its maximum.
            ExposureTimeMaxForReflectiveAndNonReflectivePlates = exposureInfo.ExposureTimeMaxForReflectiveAndNonReflectivePlates;
            ExposureTimeMinForReflectiveAndNonReflectivePlates = exposureInfo.ExposureTimeMinForReflectiveAndNonReflectivePlates;
            GainMaxForReflectiveAndNonReflectivePlates = exposureInfo.GainMaxForReflectiveAndNonReflectivePlates;
            GainMinForReflectiveAndNonReflectivePlates = exposureInfo.GainMinForReflectiveAndNonReflectivePlates;
            SunEstimationAveragerEquivalentFrameCount = exposureInfo.SunEstimationAveragerEquivalentFrameCount;
            // This is the last property copied, and it is also the last key in Deserialize and
            // Serialize. When adding a property, add it here and in both XML methods so that
            // copies and files carry it.
            ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates = exposureInfo.ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates;
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Get current version
        /// </summary>
        protected override Version CurrentVersion
        {
            // Returns the version cached in s_CurrentVersion. Every instance reports the same
            // value, and no reflection runs on each call. Serialize hands this value to
            // WriteXmlVersion.
            get { return s_CurrentVersion; }
        }
        /// <summary>
        /// Assembly.GetExecutingAssembly returns the assembly that contains this code, so the value
        /// is that assembly's version. It is read once when the type initializes and shared by all
        /// instances for the lifetime of the AppDomain. Building the assembly with a new version
        /// changes what Serialize stamps into files written afterwards.
        /// </summary>
        private static readonly Version s_CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the black offset.
        /// </summary>
        /// <value>
        /// The black offset.
        /// </value>
        public double BlackOffset { get; private set; } = 165;
        /// <summary>
        /// Gets or sets the automatic exposure frames for image median
        /// </summary>
        public Int32 AutoExposureFramesForImageMedian { get; private set; }

        /// <summary>
        /// Gets or sets the automatic exposure frames for plate median
        /// </summary>
        public Int32 AutoExposureFramesForPlateMedian { get; private set; }

        /// <summary>
        /// Gets or sets the automatic image exposure frames for image sunny conditions
        /// </summary>
        public Int32 AutoExposureFramesForSunnyConditions { get; private set; }

        /// <summary>
        /// Gets or sets the automatic exposure number of frames
        /// </summary>
        public Int32 AutoExposureNumFrames { get; private set; }

        /// <summary>
        /// Gets or sets the automatic exposure type
        /// </summary>
        public String AutoExposureType { get; set; }

        /// <summary>
        /// Gets or sets the bright bad background threshold
        /// </summary>
        public Int32 BrightBadBackgroundThreshold { get; private set; }

        /// <summary>
        /// Gets or sets the bright bad foreground threshold
        /// </summary>
        public Int32 BrightBadForegroundThreshold { get; private set; }

        /// <summary>
        /// Gets or sets the exposure step factor
        /// </summary>
        public Double ExposureStepFactor { get; set; }

        /// <summary>
        /// Gets or sets the exposure step factor for reflective and non-reflective
        /// <para> Default value is 1.05 </para>
        /// </summary>
        public Double ExposureStepFactorForReflectiveAndNonReflective { get; set; } = 1.05;

        /// <summary>
        /// Gets the exposure step factor limit
        /// </summary>
        public Double ExposureStepFactorLimit { get; private set; } = 10.0;

        /// <summary>
        /// Gets the exposure time max for reflective and non-reflective plates
        /// <para> Default value is 2.0 </para> 
        /// </summary>
        public Double ExposureTimeMaxForReflectiveAndNonReflectivePlates { get; set; } = 2.0;

        /// <summary>
        /// Gets the exposure time minimum for reflective and non-reflective plates
        /// <para> Default value is 0.038 </para> 
        /// </summary>
        public Double ExposureTimeMinForReflectiveAndNonReflectivePlates { get; set; } = 0.038;

        /// <summary>
        /// Gets the exposure fraction of sum of consecutive pulses for non-reflective plates
        /// <para> Default value is 0.95. (95 %) of the sum is used for non-reflective plates </para>
        /// </summary>
        public Double ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates { get; set; } = 0.95;

        /// <summary>
        /// Gets the exposure time under which we close the iris 
        /// </summary>
        public Double ExposureTimeUnderWhichWeCloseIris { get; private set; } = 2.0;

        /// <summary>
        /// Gets or sets the fixed sequence exposures
        /// </summary>
        public Double[] FixedSequenceExposures { get; set; }

        /// <summary>
        /// Gets the flash high gain threshold
        /// </summary>
        public Double FlashHighGainThreshold { get; private set; } = 18;

        /// <summary>
        /// Gets the low flash gain threshold
        /// </summary>
        public Double FlashLowGainThreshold { get; private set; } = 15.6;

        /// <summary>
        /// Gets or sets the frame count before changing iris
        /// </summary>
        /// <value>
        /// The frame count before changing iris.
        /// </value>
        public Int32 FrameCountBeforeChangingIris
        {
            get
            {
                return m_frameCountBeforeChangingIris;
            }
            set
            {
                // Values below 1 become 1, so 0 and -5 both store 1. There is no upper bound apart
                // from Int32.MaxValue.
                m_frameCountBeforeChangingIris = Math.Max(1, value);
            }
        }
        /// <summary>
        /// The default of 10 is assigned directly to the field and does not go through the setter.
        /// This is consistent because 10 already satisfies the setter's floor of 1.
        /// </summary>
        private Int32 m_frameCountBeforeChangingIris = 10;

        /// <summary>
        /// Gets or sets the gain minimum for reflective and non-reflective plates
        /// </summary>
        /// <value>
        /// The gain minimum for reflective and non-reflective plates.
        /// </value>
        public Double GainMinForReflectiveAndNonReflectivePlates { get; set; }

        /// <summary>
        /// Gets or sets the gain maximum for reflective and non-reflective plates.
        /// <para> Default value is 36 </para>
        /// </summary>
        public Double GainMaxForReflectiveAndNonReflectivePlates { get; set; } = 36;

        /// <summary>
        /// Gets the gain over which we open the iris
        /// </summary>
        /// <value>
        /// The gain over which weOpen iris.
        /// </value>
        public Double GainOverWhichWeOpenIris { get; private set; }

        /// <summary>
        /// Gets the global bright threshold.
        /// </summary>
        /// <value>
        /// The global bright threshold.
        /// </value>
        public Int32 GlobalBrightThreshold { get; private set; }

        /// <summary>
        /// Gets the global dark threshold.
        /// </summary>
        /// <value>
        /// The global dark threshold.
        /// </value>
        public Int32 GlobalDarkThreshold { get; private set; }

        /// <summary>
        /// Gets or sets the image exposure quality over which we close iris.
        /// <para> Default value is -0.5</para>
        /// </summary>
        public Single ImageExposureQualityOverWhichWeCloseIris
        {
            get
            {
                return m_imageExposureQualityOverWhichWeCloseIris;
            }
            set
            {
                // Clamps to the closed range [-1, 1]. Math.Min caps the top first, then Math.Max
                // lifts the bottom, so 1.7f stores 1 and -3f stores -1. The integer literals
                // convert to Single, which selects the float overloads. A NaN input passes through
                // both calls unchanged, because Math.Min and Math.Max return NaN when either
                // argument is NaN.
                m_imageExposureQualityOverWhichWeCloseIris = Math.Max(-1, Math.Min(1, value));
            }
        }
        /// <summary>
        /// The default of -0.5f lies inside the setter's range. Nothing ties it to
        /// ImageExposureQualityUnderWhichWeOpenIris, whose default is 0.5f, because each threshold
        /// is clamped only against [-1, 1] and never against the other.
        /// </summary>
        private Single m_imageExposureQualityOverWhichWeCloseIris = -0.5f;

        /// <summary>
        /// Gets or sets the image exposure quality under which we open iris.
        /// <para> Default value is 0.5</para>
        /// </summary>
        public Single ImageExposureQualityUnderWhichWeOpenIris
        {
            get
            {
                return m_imageExposureQualityUnderWhichWeOpenIris;
            }
            set
            {
                // Uses the same [-1, 1] clamp as the close-iris threshold: 0.5f is kept as it is
                // and -2f becomes -1.
                m_imageExposureQualityUnderWhichWeOpenIris = Math.Max(-1, Math.Min(1, value));
            }
        }
        private Single m_imageExposureQualityUnderWhichWeOpenIris = 0.5f;

        /// <summary>
        /// Gets or sets the image memory frames.
        /// <para> Default value is 30 </para>
        /// </summary>
        public Int32 ImageMemoryFrames
        {
            get
            {
                return m_imageMemoryFrames;
            }
            set
            {
                // Negative values become 0, so -3 stores 0. Zero is allowed here, unlike the
                // deltas and FrameCountBeforeChangingIris, which floor at 1.
                m_imageMemoryFrames = Math.Max(0, value);
            }
        }
        /// <summary>
        /// The default of 30 frames already satisfies the floor of 0, so setting the field directly
        /// needs no clamp.
        /// </summary>
        private Int32 m_imageMemoryFrames = 30;

        /// <summary>
        /// Gets or sets the large delta.
        /// <para> Default value is 10</para>
        /// </summary>
        public Int32 LargeDelta
        {
            get
            {
                return m_largeDelta;
            }
            set
            {
                // The floor of 1 means that 0 or any negative input stores 1. LargeDelta,
                // MediumDelta and SmallDelta are clamped independently, so the default order of
                // 10, 5 and 2 is not enforced once callers or XML assign other values.
                m_largeDelta = Math.Max(1, value);
            }
        }
        private Int32 m_largeDelta = 10;

        /// <summary>
        /// Gets or sets the logger maximum entries.
        /// </summary>
        /// <value>
        /// The logger maximum entries.
        /// </value>
        public Int32 LoggerMaximumEntries
        {
            get
            {
                return m_loggerMaximumEntries;
            }
            set
            {
                // The floor of 0 has no upper bound, so -1 stores 0 and any non-negative count is
                // kept.
                m_loggerMaximumEntries = Math.Max(0, value);
            }
        }
        /// <summary>
        /// Defaults to 10000. Serialize and Deserialize both handle this value under
        /// KeyLoggerMaximumEntries, so it persists through XML.
        /// </summary>
        private Int32 m_loggerMaximumEntries = 10000;

        /// <summary>
        /// Gets the maximum automatic exposure threshold based on image median
        /// </summary>
        public Int32 MaxAutoExposureThreshold { get; private set; }

        /// <summary>
        /// Gets the maximum bad contrast.
        /// </summary>
        public Int32 MaxBadContrast { get; private set; }

        /// <summary>
        /// Gets the maximum good foreground threshold.
        /// </summary>
        public Int32 MaxGoodForegroundThreshold { get; private set; }

        /// <summary>
        /// Gets or sets the medium delta.
        /// <para> Default value is 5</para>
        /// </summary>
        public Int32 MediumDelta
        {
            get
            {
                return m_mediumDelta;
            }
            set
            {
                // Uses the same floor of 1 as LargeDelta and SmallDelta, so -2 stores 1.
                m_mediumDelta = Math.Max(1, value);
            }
        }
        private Int32 m_mediumDelta = 5;

        /// <summary>
        /// Gets the minimum automatic exposure threshold based on image median
        /// </summary>
        public Int32 MinAutoExposureThreshold { get; private set; }

        /// <summary>
        /// Gets the minimum good background threshold.
        /// </summary>
        public Int32 MinGoodBackgroundThreshold { get; private set; }

        /// <summary>
        /// Gets the minimum good contrast ratio.
        /// </summary>
        public Double MinGoodContrastRatio { get; private set; }

        /// <summary>
        /// Gets the minimum plate background threshold.
        /// </summary>
        public Int32 MinPlateBackgroundThreshold { get; private set; }

        /// <summary>
        /// Gets or sets the no large increments frames when there is no read.
        /// </summary>
        /// <value>
        /// The no large increments frames when there is no read.
        /// </value>
        public Int32 NoLargeIncrementsFramesWhenNoRead
        {
            get
            {
                return m_noLargeIncrementsFramesWhenNoRead;
            }
            set
            {
                // Negative values clamp to 0, and 0 itself is kept.
                m_noLargeIncrementsFramesWhenNoRead = Math.Max(0, value);
            }
        }
        /// <summary>
        /// The default of 60 already satisfies the setter's floor of 0.
        /// </summary>
        private Int32 m_noLargeIncrementsFramesWhenNoRead = 60;

        /// <summary>
        /// Gets or sets the number frames without read.
        /// </summary>
        /// <value>
        /// The number frames without read.
        /// </value>
        public Int32 NumFramesWithoutRead { get; private set; }

        /// <summary>
        /// Gets or sets the plate memory frames dark conditions.
        /// </summary>
        /// <value>
        /// The plate memory frames dark conditions.
        /// </value>
        public Int32 PlateMemoryFramesDarkConditions
        {
            get
            {
                return m_plateMemoryFramesDarkConditions;
            }
            set
            {
                // Negative values clamp to 0, so -7 stores 0.
                m_plateMemoryFramesDarkConditions = Math.Max(0, value);
            }
        }
        /// <summary>
        /// The dark-conditions default is 2, against 90 for sunny conditions. The two use the same
        /// floor but are never compared with each other.
        /// </summary>
        private Int32 m_plateMemoryFramesDarkConditions = 2;

        /// <summary>
        /// Gets or sets the plate memory frames sunny conditions.
        /// </summary>
        public Int32 PlateMemoryFramesSunnyConditions
        {
            get
            {
                return m_plateMemoryFramesSunnyConditions;
            }
            set
            {
                // Uses the same floor of 0 as the dark-conditions count, so a negative file value
                // loads as 0.
                m_plateMemoryFramesSunnyConditions = Math.Max(0, value);
            }
        }
        /// <summary>
        /// The default of 90 is assigned directly to the field and already satisfies the floor.
        /// </summary>
        private Int32 m_plateMemoryFramesSunnyConditions = 90;

        /// <summary>
        /// Gets or sets the quality threshold for large decrement.
        /// <para> Default value is 0.8 </para>
        /// </summary>
        public Double QualityThresholdForLargeDecrement
        {
            get
            {
                return m_qualityThresholdForLargeDecrement;
            }
            set
            {
                // Unlike the small-decrement threshold, this setter stores any value as it is,
                // including values outside [-1, 1] and NaN. A value read from XML is therefore
                // used exactly as written.
                m_qualityThresholdForLargeDecrement = value;
            }
        }
        /// <summary>
        /// The default of 0.8 is above the small-decrement default of 0.1, but neither setter
        /// checks that ordering.
        /// </summary>
        private Double m_qualityThresholdForLargeDecrement = 0.8;

        /// <summary>
        /// Gets or sets the quality threshold for large increment.
        /// Default value is -0.8.
        /// </summary>
        public Double QualityThresholdForLargeIncrement
        {
            get
            {
                return m_qualityThresholdForLargeIncrement;
            }
            set
            {
                // Stores any value without clamping, the same as the large-decrement setter.
                m_qualityThresholdForLargeIncrement = value;
            }
        }
        /// <summary>
        /// The default of -0.8 is the negation of the large-decrement default of 0.8.
        /// </summary>
        private Double m_qualityThresholdForLargeIncrement = -0.8;

        /// <summary>
        /// Gets or sets the quality threshold for small decrement.
        /// <para> Default value is 0.1</para>
        /// </summary>
        public Double QualityThresholdForSmallDecrement
        {
            get
            {
                return m_qualityThresholdForSmallDecrement;
            }
            set
            {
                // Clamps to [0, 1]. Math.Max raises negatives to 0, then Math.Min caps at 1, so
                // -0.2 stores 0 and 1.4 stores 1. The threshold can never be negative, which
                // mirrors the small-increment setter's non-positive range.
                m_qualityThresholdForSmallDecrement = Math.Min(1, Math.Max(0, value));
            }
        }
        /// <summary>
        /// The default of 0.1 lies inside [0, 1] and needs no clamp.
        /// </summary>
        private Double m_qualityThresholdForSmallDecrement = 0.1;

        /// <summary>
        /// Gets or sets the quality threshold for small increment.
        /// <para> Default value is -0.1</para>
        /// </summary>
        public Double QualityThresholdForSmallIncrement
        {
            get
            {
                return m_qualityThresholdForSmallIncrement;
            }
            set
            {
                // Clamps to [-1, 0], the mirror of the small-decrement range: 0.3 stores 0 and
                // -1.5 stores -1. A positive value can never be held here, whatever Deserialize
                // reads.
                m_qualityThresholdForSmallIncrement = Math.Min(0, Math.Max(-1, value));
            }
        }
        /// <summary>
        /// The default of -0.1 is the negation of the small-decrement default and lies inside [-1,
        /// 0].
        /// </summary>
        private Double m_qualityThresholdForSmallIncrement = -0.1;

        /// <summary>
        /// Gets or sets the small delta.
        /// <para> Default value is 2</para>
        /// </summary>
        public Int32 SmallDelta
        {
            get
            {
                return m_smallDelta;
            }
            set
            {
                // Uses the same floor of 1 as the other deltas, so 0 stores 1.
                m_smallDelta = Math.Max(1, value);
            }
        }
        /// <summary>
        /// The default of 2 is the smallest of the three delta defaults.
        /// </summary>
        private Int32 m_smallDelta = 2;

        /// <summary>
        /// Gets or sets the sun estimation averager equivalent frame count
        /// </summary>
        public Double SunEstimationAveragerEquivalentFrameCount { get; private set; } = 3.0;

        /// <summary>
        /// Gets or sets the sunny conditions bottom1 percent grey.
        /// <para> Default value is 1 </para>
        /// </summary>
        public Int32 SunnyConditionsBottom1PercentGrey
        {
            get
            {
                return m_sunnyConditionsBottom1PercentGrey;
            }
            set
            {
                // Clamps to 0..255: 300 stores 255 and -4 stores 0. The bottom and top grey values
                // are clamped separately, so nothing keeps the bottom value below the top one.
                m_sunnyConditionsBottom1PercentGrey = Math.Max(0, Math.Min(255, value));
            }
        }
        /// <summary>
        /// The default of 1 sits near the low end of the 0..255 range, against a default of 223 for
        /// the top value.
        /// </summary>
        private Int32 m_sunnyConditionsBottom1PercentGrey = 1;

        /// <summary>
        /// Gets or sets the sunny conditions evaluation relative level.
        /// <para> Default value is 0.65 </para>
        /// </summary>
        public Double SunnyConditionsEvaluationRelativeLevel
        {
            get
            {
                return m_sunnyConditionsEvaluationRelativeLevel;
            }
            set
            {
                // Clamps to [0, 1]: 1.2 stores 1, -0.1 stores 0, and the default 0.65 is kept.
                m_sunnyConditionsEvaluationRelativeLevel = Math.Max(0, Math.Min(1, value));
            }
        }
        private Double m_sunnyConditionsEvaluationRelativeLevel = 0.65;

        /// <summary>
        /// Gets or sets the sunny conditions polling interval frames.
        /// <para> Default value is 150 </para>
        /// </summary>
        public Int32 SunnyConditionsPollingIntervalFrames
        {
            get
            {
                return m_sunnyConditionsPollingIntervalFrames;
            }
            set
            {
                // The floor of 1 keeps the interval at least one frame, so 0 or a negative value
                // stores 1.
                m_sunnyConditionsPollingIntervalFrames = Math.Max(1, value);
            }
        }
        /// <summary>
        /// The default of 150 frames is assigned directly to the field and already satisfies the
        /// floor.
        /// </summary>
        private Int32 m_sunnyConditionsPollingIntervalFrames = 150;

        /// <summary>
        /// Gets or sets the sunny conditions top1 percent grey.
        /// <para> Defaulted to 223 </para>
        /// </summary>
        public Int32 SunnyConditionsTop1PercentGrey
        {
            get
            {
                return m_sunnyConditionsTop1PercentGrey;
            }
            set
            {
                // Uses the same 0..255 clamp as the bottom grey value, so 256 stores 255.
                m_sunnyConditionsTop1PercentGrey = Math.Max(0, Math.Min(255, value));
            }
        }
        /// <summary>
        /// The default of 223 lies inside 0..255, above the bottom value's default of 1.
        /// </summary>
        private Int32 m_sunnyConditionsTop1PercentGrey = 223;

        /// <summary>
        /// Gets the target mean luma
        /// </summary>
        public Int32 TargetMeanLuma { get; set; } = 750;

        /// <summary>
        /// Use auto iris
        /// </summary>
        public Boolean UseAutoIris { get; private set; }

        /// <summary>
        /// Gets the K factor integral
        /// </summary>
        public Double KFactorIntegral { get; private set; } = 0.005;

        /// <summary>
        /// Gets the relative change that causes immediate large decrease
        /// </summary>
        public Double RelativeChangeThatCausesImmediateLargeDecrease { get; private set; } = 0.3333333333333333;

        /// <summary>
        /// Gets the relative change that causes immediate large increase
        /// </summary>
        public Double RelativeChangeThatCausesImmediateLargeIncrease { get; private set; } = 3.0;

        #endregion

        #region Private Fields

        /// <summary>
        /// Class element name
        /// </summary>
        private const String ClassName = "ExposureInfo";

        /// <summary>
        /// Automatic exposure frames for image median key
        /// </summary>
        private const String KeyAutoExposureFramesForImageMedian = "AutoExposureFramesForImageMedian";

        /// <summary>
        /// Automatic exposure frames for plate median key
        /// </summary>
        private const String KeyAutoExposureFramesForPlateMedian = "AutoExposureFramesForPlateMedian";

        /// <summary>
        /// Automatic exposure frames for image sunny conditions key
        /// </summary>
        private const String KeyAutoExposureFramesForSunnyConditions = "AutoExposureFramesForSunnyConditions";

        /// <summary>
        /// Automatic exposure number of frames key
        /// </summary>
        private const String KeyAutoExposureNumFrames = "AutoExposureNumFrames";

        /// <summary>
        /// Automatic exposure types key
        /// </summary>
        private const String KeyAutoExposureType = "AutoExposureType";

        /// <summary>
        /// Bright bad background threshold key
        /// </summary>
        private const String KeyBrightBadBackgroundThreshold = "BrightBadBackgroundThreshold";

        /// <summary>
        /// Bright bad foreground threshold key
        /// </summary>
        private const String KeyBrightBadForegroundThreshold = "BrightBadForegroundThreshold";

        /// <summary>
        /// Exposure step factor key
        /// </summary>
        private const String KeyExposureStepFactor = "ExposureStepFactor";

        /// <summary>
        /// Exposure time under which we close iris key
        /// </summary>
        private const String KeyExposureTimeUnderWhichWeCloseIris = "ExposureTimeUnderWhichWeCloseIris";

        /// <summary>
        /// Fixed sequence exposures key
        /// </summary>
        private const String KeyFixedSequenceExposures = "FixedSequenceExposures";

        /// <summary>
        /// Flash high gain threshold key
        /// </summary>
        private const String KeyFlashHighGainThreshold = "FlashHighGainThreshold";

        /// <summary>
        /// Flash low gain threshold key
        /// </summary>
        private const String KeyFlashLowGainThreshold = "FlashLowGainThreshold";

        /// <summary>
        /// Frame count before changing iris key
        /// </summary>
        private const String KeyFrameCountBeforeChangingIris = "FrameCountBeforeChangingIris";

        /// <summary>
        /// Gain over which we open the iris key.
        /// </summary>
        private const String KeyGainOverWhichWeOpenIris = "GainOverWhichWeOpenIris";

        /// <summary>
        /// Global bright threshold key
        /// </summary>
        private const String KeyGlobalBrightThreshold = "GlobalBrightThreshold";

        /// <summary>
        /// Global dark threshold key
        /// </summary>
        private const String KeyGlobalDarkThreshold = "GlobalDarkThreshold";

        /// <summary>
        /// Image exposure quality over which we close iris key
        /// </summary>
        private const String KeyImageExposureQualityOverWhichWeCloseIris = "ImageExposureQualityOverWhichWeCloseIris";

        /// <summary>
        /// Image exposure quality under which we open iris key
        /// </summary>
        private const String KeyImageExposureQualityUnderWhichWeOpenIris = "ImageExposureQualityUnderWhichWeOpenIris";

        /// <summary>
        /// image memory frames
        /// </summary>
        private const String KeyImageMemoryFrames = "ImageMemoryFrames";

        /// <summary>
        /// Large delta key
        /// </summary>
        private const String KeyLargeDelta = "LargeDelta";

        /// <summary>
        /// Logger maximum entries key
        /// </summary>
        private const String KeyLoggerMaximumEntries = "LoggerMaximumEntries";

        /// <summary>
        /// Max automatic exposure threshold base on image median
        /// </summary>
        private const String KeyMaxAutoExposureThreshold = "MaxAutoExposureThreshold";

        /// <summary>
        /// Maximum bad contrast
        /// </summary>
        private const String KeyMaxBadContrast = "MaxBadContrast";

        /// <summary>
        /// Maximum good forground threshold
        /// </summary>
        private const String KeyMaxGoodForegroundThreshold = "MaxGoodForegroundThreshold";

        /// <summary>
        /// Medium delta key
        /// </summary>
        private const String KeyMediumDelta = "MediumDelta";

        /// <summary>
        /// Minimum automatic exposure threshold base on image median
        /// </summary>
        private const String KeyMinAutoExposureThreshold = "MinAutoExposureThreshold";

        /// <summary>
        /// Minimum good background threshold key
        /// </summary>
        private const String KeyMinGoodBackgroundThreshold = "MinGoodBackgroundThreshold";

        /// <summary>
        /// Minimum good contrast ratio threshold key
        /// </summary>
        private const String KeyMinGoodContrastRatio = "MinGoodContrastRatio";

        /// <summary>
        /// Minimum plate background threshold
        /// </summary>
        private const String KeyMinPlateBackgroundThreshold = "MinPlateBackgroundThreshold";

        /// <summary>
        /// No large increments frames when no read
        /// </summary>
        private const String KeyNoLargeIncrementsFramesWhenNoRead = "NoLargeIncrementsFramesWhenNoRead";

        /// <summary>
        /// Number frames without read key
        /// </summary>
        private const String KeyNumFramesWithoutRead = "NumFramesWithoutRead";

        /// <summary>
        /// Plate Memory Frames
        /// </summary>
        private const String KeyPlateMemoryFramesDarkConditions = "PlateMemoryFramesDarkConditions";

        /// <summary>
        /// Plate memory frames sunny conditions key
        /// </summary>
        private const String KeyPlateMemoryFramesSunnyConditions = "PlateMemoryFramesSunnyConditions";

        /// <summary>
        /// Quality threshold for large decrement key
        /// </summary>
        private const String KeyQualityThresholdForLargeDecrement = "QualityThresholdForLargeDecrement";

        /// <summary>
        /// Quality threshold for large increment key
        /// </summary>
        private const String KeyQualityThresholdForLargeIncrement = "QualityThresholdForLargeIncrement";

        /// <summary>
        /// Quality threshold for small decrement key
        /// </summary>
        private const String KeyQualityThresholdForSmallDecrement = "QualityThresholdForSmallDecrement";

        /// <summary>
        /// Quality threshold for small increment key
        /// </summary>
        private const String KeyQualityThresholdForSmallIncrement = "QualityThresholdForSmallIncrement";

        /// <summary>
        /// Small delta key
        /// </summary>
        private const String KeySmallDelta = "SmallDelta";

        /// <summary>
        /// Sunny conditions bottom 1 percent grey key
        /// </summary>
        private const String KeySunnyConditionsBottom1PercentGrey = "SunnyConditionsBottom1PercentGrey";

        /// <summary>
        /// Sunny conditions evaluation relative level key
        /// </summary>
        private const String KeySunnyConditionsEvaluationRelativeLevel = "SunnyConditionsEvaluationRelativeLevel";

        /// <summary>
        /// Sunny conditions polling interval frames key
        /// </summary>
        private const String KeySunnyConditionsPollingIntervalFrames = "SunnyConditionsPollingIntervalFrames";

        /// <summary>
        /// Sunny condition top 1 percent grey key
        /// </summary>
        private const String KeySunnyConditionsTop1PercentGrey = "SunnyConditionsTop1PercentGrey";

        /// <summary>
        /// Target mean luma key
        /// </summary>
        private const String KeyTargetMeanLuma = "TargetMeanLuma";

        /// <summary>
        /// Use auto iris
        /// </summary>
        private const String KeyUseAutoIris = "UseAutoIris";

        #endregion

        #region Private Methods

        /// <summary>
        /// Typed forms of the base class readers (value type given by the current value).
        /// </summary>
        private static T ReadElementValue<T>(XmlNode node, string key, T defaultValue) => (T)ReadElementValue(node, key, defaultValue, typeof(T));

        private static T[] ReadElementArray<T>(XmlNode node, string key, T[] value) => (T[])ReadElementArray(node, key, value, typeof(T[]));

        /// <summary>
        /// Lets the settings loader apply one XML node to an existing instance (Deserialize is protected in the base class).
        /// </summary>
        internal void DeserializeNode(XmlElement rootElement) => Deserialize(rootElement);

        /// <summary>
        /// Deserialize a rootElement
        /// </summary>
        /// <param name="rootElement">Root XML element</param>
        protected override void Deserialize(XmlElement rootElement)
        {
            // ReadClassXmlElement locates this object's element under rootElement by the name held
            // in ClassName. That name is "ExposureInfo", not the class name, and Serialize creates
            // the element under the same constant, so the two stay paired only while that constant
            // is unchanged. Every read below uses this element, not rootElement.
            XmlElement element = ReadClassXmlElement(rootElement, ClassName);
            // The version is read before any value. Nothing in this method branches on it, so each
            // key below is read the same way whatever version wrote the file.
            ReadXmlVersion(element);

            // Each read passes the key together with the property's current value, and the result
            // is assigned through the property. Setters with clamps therefore apply to loaded data
            // just as they do to code assignments. Private setters are assignable here because
            // this is the class's own method.
            TargetMeanLuma = ReadElementValue(element, KeyTargetMeanLuma, TargetMeanLuma);
            // UseAutoIris is false on a default-constructed instance until this read assigns it.
            UseAutoIris = ReadElementValue(element, KeyUseAutoIris, UseAutoIris);
            // AutoExposureType is null on a default-constructed instance, and that current value
            // is what this call receives alongside the key.
            AutoExposureType = ReadElementValue(element, KeyAutoExposureType, AutoExposureType);
            AutoExposureNumFrames = ReadElementValue(element, KeyAutoExposureNumFrames, AutoExposureNumFrames);
            AutoExposureFramesForPlateMedian = ReadElementValue(element, KeyAutoExposureFramesForPlateMedian, AutoExposureFramesForPlateMedian);
            AutoExposureFramesForImageMedian = ReadElementValue(element, KeyAutoExposureFramesForImageMedian, AutoExposureFramesForImageMedian);
            ExposureStepFactor = ReadElementValue(element, KeyExposureStepFactor, ExposureStepFactor);
            // This key comes from nameof, so the XML element name equals the property name.
            // Renaming the property changes the name that is read and written, and files saved
            // under the old name would no longer line up with it.
            ExposureStepFactorForReflectiveAndNonReflective = ReadElementValue(element, nameof(ExposureStepFactorForReflectiveAndNonReflective), ExposureStepFactorForReflectiveAndNonReflective);
            // The array goes through ReadElementArray instead of ReadElementValue. On a freshly
            // constructed instance the current array passed in is null.
            FixedSequenceExposures = ReadElementArray(element, KeyFixedSequenceExposures, FixedSequenceExposures);
            MinAutoExposureThreshold = ReadElementValue(element, KeyMinAutoExposureThreshold, MinAutoExposureThreshold);
            MaxAutoExposureThreshold = ReadElementValue(element, KeyMaxAutoExposureThreshold, MaxAutoExposureThreshold);
            GlobalBrightThreshold = ReadElementValue(element, KeyGlobalBrightThreshold, GlobalBrightThreshold);
            GlobalDarkThreshold = ReadElementValue(element, KeyGlobalDarkThreshold, GlobalDarkThreshold);
            // NumFramesWithoutRead has no clamp, so a negative file value is stored as it is.
            NumFramesWithoutRead = ReadElementValue(element, KeyNumFramesWithoutRead, NumFramesWithoutRead);
            MinPlateBackgroundThreshold = ReadElementValue(element, KeyMinPlateBackgroundThreshold, MinPlateBackgroundThreshold);
            MaxBadContrast = ReadElementValue(element, KeyMaxBadContrast, MaxBadContrast);
            MinGoodContrastRatio = ReadElementValue(element, KeyMinGoodContrastRatio, MinGoodContrastRatio);
            BrightBadForegroundThreshold = ReadElementValue(element, KeyBrightBadForegroundThreshold, BrightBadForegroundThreshold);
            BrightBadBackgroundThreshold = ReadElementValue(element, KeyBrightBadBackgroundThreshold, BrightBadBackgroundThreshold);
            MaxGoodForegroundThreshold = ReadElementValue(element, KeyMaxGoodForegroundThreshold, MaxGoodForegroundThreshold);
            MinGoodBackgroundThreshold = ReadElementValue(element, KeyMinGoodBackgroundThreshold, MinGoodBackgroundThreshold);
            // The two large thresholds have setters without clamps and are stored as read. The two
            // small thresholds that follow are clamped to [-1, 0] and [0, 1].
            QualityThresholdForLargeIncrement = ReadElementValue(element, KeyQualityThresholdForLargeIncrement, QualityThresholdForLargeIncrement);
            // For example, a file value of 0.25 for the small-increment threshold is stored as 0
            // by the setter, and -3 is stored as -1.
            QualityThresholdForSmallIncrement = ReadElementValue(element, KeyQualityThresholdForSmallIncrement, QualityThresholdForSmallIncrement);
            QualityThresholdForLargeDecrement = ReadElementValue(element, KeyQualityThresholdForLargeDecrement, QualityThresholdForLargeDecrement);
            // A file value of -0.4 for the small-decrement threshold loads as 0, and 2 loads as 1.
            QualityThresholdForSmallDecrement = ReadElementValue(element, KeyQualityThresholdForSmallDecrement, QualityThresholdForSmallDecrement);
            // Each of the three deltas is floored at 1 as it loads, and no ordering among them is
            // checked.
            LargeDelta = ReadElementValue(element, KeyLargeDelta, LargeDelta);
            MediumDelta = ReadElementValue(element, KeyMediumDelta, MediumDelta);
            SmallDelta = ReadElementValue(element, KeySmallDelta, SmallDelta);
            // The memory frame counts floor at 0, so -10 in a file loads as 0.
            ImageMemoryFrames = ReadElementValue(element, KeyImageMemoryFrames, ImageMemoryFrames);
            PlateMemoryFramesSunnyConditions = ReadElementValue(element, KeyPlateMemoryFramesSunnyConditions, PlateMemoryFramesSunnyConditions);
            PlateMemoryFramesDarkConditions = ReadElementValue(element, KeyPlateMemoryFramesDarkConditions, PlateMemoryFramesDarkConditions);
            NoLargeIncrementsFramesWhenNoRead = ReadElementValue(element, KeyNoLargeIncrementsFramesWhenNoRead, NoLargeIncrementsFramesWhenNoRead);
            // LoggerMaximumEntries floors at 0 as it loads, with no upper bound.
            LoggerMaximumEntries = ReadElementValue(element, KeyLoggerMaximumEntries, LoggerMaximumEntries);
            // The sunny-condition level loads clamped to [0, 1], and the polling interval loads
            // floored at 1.
            SunnyConditionsEvaluationRelativeLevel = ReadElementValue(element, KeySunnyConditionsEvaluationRelativeLevel, SunnyConditionsEvaluationRelativeLevel);
            SunnyConditionsPollingIntervalFrames = ReadElementValue(element, KeySunnyConditionsPollingIntervalFrames, SunnyConditionsPollingIntervalFrames);
            // A grey value above 255 in the file, say 400, is stored as 255, and a negative one as
            // 0.
            SunnyConditionsBottom1PercentGrey = ReadElementValue(element, KeySunnyConditionsBottom1PercentGrey, SunnyConditionsBottom1PercentGrey);
            SunnyConditionsTop1PercentGrey = ReadElementValue(element, KeySunnyConditionsTop1PercentGrey, SunnyConditionsTop1PercentGrey);
            AutoExposureFramesForSunnyConditions = ReadElementValue(element, KeyAutoExposureFramesForSunnyConditions, AutoExposureFramesForSunnyConditions);
            // The two iris quality thresholds are clamped to [-1, 1] on assignment, so a file
            // value of 2.5 becomes 1.
            ImageExposureQualityUnderWhichWeOpenIris = ReadElementValue(element, KeyImageExposureQualityUnderWhichWeOpenIris, ImageExposureQualityUnderWhichWeOpenIris);
            ImageExposureQualityOverWhichWeCloseIris = ReadElementValue(element, KeyImageExposureQualityOverWhichWeCloseIris, ImageExposureQualityOverWhichWeCloseIris);
            // FrameCountBeforeChangingIris floors at 1, so a stored 0 loads as 1.
            FrameCountBeforeChangingIris = ReadElementValue(element, KeyFrameCountBeforeChangingIris, FrameCountBeforeChangingIris);
            // The gain, exposure-time and flash thresholds that follow have private setters
            // without clamps, so their file values are used as written.
            GainOverWhichWeOpenIris = ReadElementValue(element, KeyGainOverWhichWeOpenIris, GainOverWhichWeOpenIris);
            ExposureTimeUnderWhichWeCloseIris = ReadElementValue(element, KeyExposureTimeUnderWhichWeCloseIris, ExposureTimeUnderWhichWeCloseIris);
            FlashHighGainThreshold = ReadElementValue(element, KeyFlashHighGainThreshold, FlashHighGainThreshold);
            FlashLowGainThreshold = ReadElementValue(element, KeyFlashLowGainThreshold, FlashLowGainThreshold);
            // From here to the end, the keys come from nameof instead of the Key constants. The
            // order and names match the nameof calls in Serialize one for one.
            BlackOffset = ReadElementValue(element, nameof(BlackOffset), BlackOffset);
            ExposureStepFactorLimit = ReadElementValue(element, nameof(ExposureStepFactorLimit), ExposureStepFactorLimit);
            KFactorIntegral = ReadElementValue(element, nameof(KFactorIntegral), KFactorIntegral);
            RelativeChangeThatCausesImmediateLargeDecrease = ReadElementValue(element, nameof(RelativeChangeThatCausesImmediateLargeDecrease), RelativeChangeThatCausesImmediateLargeDecrease);
            RelativeChangeThatCausesImmediateLargeIncrease = ReadElementValue(element, nameof(RelativeChangeThatCausesImmediateLargeIncrease), RelativeChangeThatCausesImmediateLargeIncrease);
            // The exposure-time and gain limits load independently, so a file can set a minimum
            // above its maximum without any check here.
            ExposureTimeMaxForReflectiveAndNonReflectivePlates = ReadElementValue(element, nameof(ExposureTimeMaxForReflectiveAndNonReflectivePlates), ExposureTimeMaxForReflectiveAndNonReflectivePlates);
            ExposureTimeMinForReflectiveAndNonReflectivePlates = ReadElementValue(element, nameof(ExposureTimeMinForReflectiveAndNonReflectivePlates), ExposureTimeMinForReflectiveAndNonReflectivePlates);
            GainMaxForReflectiveAndNonReflectivePlates = ReadElementValue(element, nameof(GainMaxForReflectiveAndNonReflectivePlates), GainMaxForReflectiveAndNonReflectivePlates);
            GainMinForReflectiveAndNonReflectivePlates = ReadElementValue(element, nameof(GainMinForReflectiveAndNonReflectivePlates), GainMinForReflectiveAndNonReflectivePlates);
            SunEstimationAveragerEquivalentFrameCount = ReadElementValue(element, nameof(SunEstimationAveragerEquivalentFrameCount), SunEstimationAveragerEquivalentFrameCount);
            // This is the last value read, matching the last value written by Serialize.
            ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates = ReadElementValue(element, nameof(ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates), ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates);
        }

        /// <summary>
        /// Serialize class into rootElement
        /// </summary>
        /// <param name="rootElement">Root XML element</param>
        public override void Serialize(XmlElement rootElement)
        {
            // CreateClassXmlElement adds this object's element under rootElement using ClassName,
            // the same constant Deserialize looks up. All values below are written into this new
            // element.
            XmlElement element = CreateClassXmlElement(rootElement, ClassName);
            // The version written is CurrentVersion, the executing assembly's version. It is
            // written before any value, matching Deserialize, which reads the version first.
            WriteXmlVersion(element, CurrentVersion);

            // Keys are written in the same order Deserialize reads them, and every key Deserialize
            // reads is written here, so a file written by this method supplies every value on the
            // next load. Values are written as currently held, and clamped properties already hold
            // clamped values.
            WriteElementValue(element, KeyTargetMeanLuma, TargetMeanLuma);
            WriteElementValue(element, KeyUseAutoIris, UseAutoIris);
            // AutoExposureType is written as currently held. That is null unless a caller, the
            // copy constructor or Deserialize has assigned it.
            WriteElementValue(element, KeyAutoExposureType, AutoExposureType);
            WriteElementValue(element, KeyAutoExposureNumFrames, AutoExposureNumFrames);
            WriteElementValue(element, KeyAutoExposureFramesForPlateMedian, AutoExposureFramesForPlateMedian);
            WriteElementValue(element, KeyAutoExposureFramesForImageMedian, AutoExposureFramesForImageMedian);
            WriteElementValue(element, KeyExposureStepFactor, ExposureStepFactor);
            // This key uses nameof, matching the same expression in Deserialize, so both sides
            // follow the property's name.
            WriteElementValue(element, nameof(ExposureStepFactorForReflectiveAndNonReflective), ExposureStepFactorForReflectiveAndNonReflective);
            // Arrays go through WriteElementArray, mirroring ReadElementArray on load.
            // FixedSequenceExposures is null on a freshly constructed instance unless assigned.
            WriteElementArray(element, KeyFixedSequenceExposures, FixedSequenceExposures);
            WriteElementValue(element, KeyMinAutoExposureThreshold, MinAutoExposureThreshold);
            WriteElementValue(element, KeyMaxAutoExposureThreshold, MaxAutoExposureThreshold);
            WriteElementValue(element, KeyGlobalBrightThreshold, GlobalBrightThreshold);
            WriteElementValue(element, KeyGlobalDarkThreshold, GlobalDarkThreshold);
            WriteElementValue(element, KeyNumFramesWithoutRead, NumFramesWithoutRead);
            WriteElementValue(element, KeyMinPlateBackgroundThreshold, MinPlateBackgroundThreshold);
            WriteElementValue(element, KeyMaxBadContrast, MaxBadContrast);
            WriteElementValue(element, KeyMinGoodContrastRatio, MinGoodContrastRatio);
            WriteElementValue(element, KeyBrightBadForegroundThreshold, BrightBadForegroundThreshold);
            WriteElementValue(element, KeyBrightBadBackgroundThreshold, BrightBadBackgroundThreshold);
            WriteElementValue(element, KeyMaxGoodForegroundThreshold, MaxGoodForegroundThreshold);
            WriteElementValue(element, KeyMinGoodBackgroundThreshold, MinGoodBackgroundThreshold);
            // The large thresholds are written exactly as assigned, because their setters do not
            // clamp. The small ones are written within [-1, 0] and [0, 1].
            WriteElementValue(element, KeyQualityThresholdForLargeIncrement, QualityThresholdForLargeIncrement);
            WriteElementValue(element, KeyQualityThresholdForSmallIncrement, QualityThresholdForSmallIncrement);
            WriteElementValue(element, KeyQualityThresholdForLargeDecrement, QualityThresholdForLargeDecrement);
            WriteElementValue(element, KeyQualityThresholdForSmallDecrement, QualityThresholdForSmallDecrement);
            // The deltas are written as their floored values, each at least 1.
            WriteElementValue(element, KeyLargeDelta, LargeDelta);
            WriteElementValue(element, KeyMediumDelta, MediumDelta);
            WriteElementValue(element, KeySmallDelta, SmallDelta);
            WriteElementValue(element, KeyImageMemoryFrames, ImageMemoryFrames);
            WriteElementValue(element, KeyPlateMemoryFramesSunnyConditions, PlateMemoryFramesSunnyConditions);
            WriteElementValue(element, KeyPlateMemoryFramesDarkConditions, PlateMemoryFramesDarkConditions);
            WriteElementValue(element, KeyNoLargeIncrementsFramesWhenNoRead, NoLargeIncrementsFramesWhenNoRead);
            // LoggerMaximumEntries is written under its Key constant and read back by Deserialize
            // under the same key.
            WriteElementValue(element, KeyLoggerMaximumEntries, LoggerMaximumEntries);
            WriteElementValue(element, KeySunnyConditionsEvaluationRelativeLevel, SunnyConditionsEvaluationRelativeLevel);
            WriteElementValue(element, KeySunnyConditionsPollingIntervalFrames, SunnyConditionsPollingIntervalFrames);
            WriteElementValue(element, KeySunnyConditionsBottom1PercentGrey, SunnyConditionsBottom1PercentGrey);
            WriteElementValue(element, KeySunnyConditionsTop1PercentGrey, SunnyConditionsTop1PercentGrey);
            WriteElementValue(element, KeyAutoExposureFramesForSunnyConditions, AutoExposureFramesForSunnyConditions);
            WriteElementValue(element, KeyImageExposureQualityUnderWhichWeOpenIris, ImageExposureQualityUnderWhichWeOpenIris);
            WriteElementValue(element, KeyImageExposureQualityOverWhichWeCloseIris, ImageExposureQualityOverWhichWeCloseIris);
            // FrameCountBeforeChangingIris is always written as at least 1 because of its setter's
            // floor.
            WriteElementValue(element, KeyFrameCountBeforeChangingIris, FrameCountBeforeChangingIris);
            WriteElementValue(element, KeyGainOverWhichWeOpenIris, GainOverWhichWeOpenIris);
            WriteElementValue(element, KeyExposureTimeUnderWhichWeCloseIris, ExposureTimeUnderWhichWeCloseIris);
            WriteElementValue(element, KeyFlashHighGainThreshold, FlashHighGainThreshold);
            WriteElementValue(element, KeyFlashLowGainThreshold, FlashLowGainThreshold);
            // These keys use nameof, so the element names follow the property names. They stay
            // identical to the names Deserialize reads as long as both methods refer to the same
            // properties.
            WriteElementValue(element, nameof(BlackOffset), BlackOffset);
            WriteElementValue(element, nameof(ExposureStepFactorLimit), ExposureStepFactorLimit);
            WriteElementValue(element, nameof(KFactorIntegral), KFactorIntegral);
            WriteElementValue(element, nameof(RelativeChangeThatCausesImmediateLargeDecrease), RelativeChangeThatCausesImmediateLargeDecrease);
            WriteElementValue(element, nameof(RelativeChangeThatCausesImmediateLargeIncrease), RelativeChangeThatCausesImmediateLargeIncrease);
            WriteElementValue(element, nameof(ExposureTimeMaxForReflectiveAndNonReflectivePlates), ExposureTimeMaxForReflectiveAndNonReflectivePlates);
            WriteElementValue(element, nameof(ExposureTimeMinForReflectiveAndNonReflectivePlates), ExposureTimeMinForReflectiveAndNonReflectivePlates);
            WriteElementValue(element, nameof(GainMaxForReflectiveAndNonReflectivePlates), GainMaxForReflectiveAndNonReflectivePlates);
            WriteElementValue(element, nameof(GainMinForReflectiveAndNonReflectivePlates), GainMinForReflectiveAndNonReflectivePlates);
            WriteElementValue(element, nameof(SunEstimationAveragerEquivalentFrameCount), SunEstimationAveragerEquivalentFrameCount);
            // This is the last value written. When adding a property, add matching write and read
            // calls at the same position in both methods so that the order stays paired.
            WriteElementValue(element, nameof(ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates), ExposureFractionOfSumOfConsecutivePulsesThatIsUsedForNonReflectivePlates);
        }

        #endregion
    }
}
