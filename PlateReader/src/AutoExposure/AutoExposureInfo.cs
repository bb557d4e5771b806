using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    /// <summary>
    ///     Structure giving information on an image in order to compute the next exposure
    /// </summary>
    public class AutoExposureInfo
    {
        /// <summary>
        ///     Where the iris is (Used to know last state)
        /// </summary>
        public double IrisPosition { get; set; }

        /// <summary>
        ///     Current exposure index
        /// </summary>
        public int ExposureIndex { get; set; }

        /// <summary>
        ///     TimeStamp
        /// </summary>
        public System.DateTime TimeStamp { get; set; }

        /// <summary>
        /// Time span since plate detection starting
        /// </summary>
        public System.TimeSpan TimeSpan { get; set; }

        /// <summary>
        ///     Indicates if the control image has been overexposed
        /// </summary>
        public bool IsOverExposed { get; internal set; }

        public float ImageExposureQuality { get; internal set; }
        /// <summary>
        ///     Plate & Logo Exposure quality (higher is better) (Mean of the averaged quality)
        /// </summary>
        public float PlateExposureQuality { get { return PlateExposureQualities == null ? 0 : (PlateExposureQualities.Sum()/PlateExposureQualities.Length); } internal set { if (PlateExposureQualities == null) { PlateExposureQualities = new float[1]; } PlateExposureQualities[0] = value; } }
        public float LogoExposureQuality { get { return LogoExposureQualities == null ? 0 : (LogoExposureQualities.Sum() / LogoExposureQualities.Length); } internal set { if (LogoExposureQualities == null) { LogoExposureQualities = new float[1]; } LogoExposureQualities[0] = value; } }
        /// <summary>
        ///     Averaged quality of the logo read in the image
        /// </summary>
        public float[] LogoExposureQualities { get; internal set; }
        /// <summary>
        ///     Averaged quality of the plate read in the image
        /// </summary>
        public float[] PlateExposureQualities { get; internal set; }

        /// <summary>
        ///     Mean gray value of the control image
        /// </summary>
        public float ImageAverageGray { get; internal set; }

        public int Bottom1PercentGrey { get; internal set; }

        public int Top1PercentGrey { get; internal set; }

        public float AverageBackground { get { return AverageBackgrounds != null && AverageBackgrounds.Length > 0 ? AverageBackgrounds[0] : 0; } }

        public float AverageForeground { get { return AverageForegrounds != null && AverageForegrounds.Length > 0 ? AverageForegrounds[0] : 0; } }
        /// <summary>
        ///     Mean value of the background pixels in the image
        /// </summary>
        public float[] AverageBackgrounds { get; set; }

        /// <summary>
        ///     Mean value of the foreground pixels in the image
        /// </summary>
        public float[] AverageForegrounds { get; set; }

        public string LprRead => LprReads?.FirstOrDefault();

        public string[] LprReads { get; set; }

        public bool HasRead => LprReads?.Length > 0;

        public bool HasLogoRead { get; set; }
    }
}
