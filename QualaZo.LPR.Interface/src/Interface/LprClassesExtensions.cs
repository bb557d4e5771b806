using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using QualaZo.Common.Utilities;
using QualaZo.Common.Utilities.Factory;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface.ReadStrategy;

namespace QualaZo.LPR.Interface
{
    public class AnalyticsOptions
    {
        /// <summary>
        /// Read vehicle make (true) or don't read vehicle make (false)
        /// </summary>
        public bool MakeRecognition;

        /// <summary>
        /// Read State (true) or don't read State(false)
        /// </summary>
        public bool StateProvinceReading;

        /// <summary>
        /// Read VehicleClass (true) or don't read VehicleClass(false)
        /// </summary>
        public bool VehicleClassReading;

        /// <summary>
        /// Compute confidence score ?
        /// </summary>
        public bool CalculateConfidenceScore = true;

        public AnalyticsOptions() { }
        public AnalyticsOptions(AnalyticsOptions options)
        {
            MakeRecognition = options.MakeRecognition;
            StateProvinceReading = options.StateProvinceReading;
            VehicleClassReading = options.VehicleClassReading;
            CalculateConfidenceScore = options.CalculateConfidenceScore;
        }
    }

    public class PlateConstraints
    {
        public int MinCharactersHeightPixels { get; set; } = 17;

        public int MaxCharactersHeightPixels { get; set; } = 150;

        public float MinPlateSlope { get; set; } = -90;

        public float MaxPlateSlope { get; set; } = +90;

        /// <summary>
        /// Returns the configured plate analytics quality mode for this instance.
        /// </summary>
        public bool UseOptimizedSettings { get; set; }

        public PlateConstraints Clone()
        {
            return (PlateConstraints)MemberwiseClone();
        }
    }

    /// LprArguments
    /// <summary>
    /// This class is used for sending arguments to Lpr's BeginProcessFrame
    /// </summary>
    public class LprArguments
    {
        public PlateConstraints PlateConstraints { get; set; } = new PlateConstraints();
        public ILprToContext LprToContext { get; set; }

        /// <summary>
        /// Gets the LPR image on which to perform the analytics.
        /// </summary>
        /// <value>
        /// The LPR image.
        /// </value>
        public ISimpleImage LprImage
        {
            get; private set;
        }

        /// <summary>
        /// Gets the contextual image to which the response will be sent.
        /// </summary>
        /// <value>
        /// The contextual image.
        /// </value>
        public ISimpleImage ContextImage
        {
            get;
        }

        /// <summary>
        /// Gets the camera identifier.
        /// </summary>
        /// <value>
        /// The camera id.
        /// </value>
        public int CameraId
        {
            get;
        }

        /// <summary>
        /// Gets the index of the exposure associated with the current image.
        /// </summary>
        /// <value>
        /// The index of the exposure.
        /// </value>
        public int ExposureIndex
        {
            get;
        }

        /// <summary>
        /// Gets the gain factor with which the image was acquired
        /// </summary>
        /// <value>
        /// The gain factor.
        /// </value>
        public float GainFactor
        {
            get;
        }
        
        /// <summary>
        /// Gets the image timespan from the start of video
        /// </summary>
        /// <value>
        /// The timespan.
        /// </value>
        public TimeSpan TimeSpan
        {
            get;
        }

        /// <summary>
        /// Gets the time acquisition 
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public DateTime TimeStamp
        {
            get;
        }

        public LprArguments(
            ISimpleImage lprImage,
            ISimpleImage contextImage,
            int cameraId,
            int exposureIndex,
            float gainFactor,
            DateTime timeStamp,
            TimeSpan  timeSpan)
        {
            LprImage = lprImage;
            ContextImage = contextImage;
            CameraId = cameraId;
            ExposureIndex = exposureIndex;
            GainFactor = gainFactor;
            TimeStamp = timeStamp;
            TimeSpan = timeSpan;
        }

        public LprArguments(LprArguments lprArguments)
        {
            this.LprImage = lprArguments.LprImage;
            this.ContextImage = lprArguments.ContextImage;
            this.CameraId = lprArguments.CameraId;
            this.ExposureIndex = lprArguments.ExposureIndex;
            this.GainFactor = lprArguments.GainFactor;
            this.TimeStamp = lprArguments.TimeStamp;
            this.TimeSpan = lprArguments.TimeSpan;
            this.LprToContext = lprArguments.LprToContext;
            this.PlateConstraints = lprArguments.PlateConstraints.Clone();
        }

        public LprArguments(LprArguments lprArguments, ISimpleImage lprImage) : this(lprArguments)
        {
            this.LprImage = lprImage;
        }

        public void ReleaseImage()
        {
            LprImage = null;
        }
    }
}
