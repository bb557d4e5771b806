using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Metadata of one context camera image: timing, the exposure read back from the sensor's
    /// embedded header, the green-red histogram (64 bins) and the mean luma the auto exposure uses.
    /// </summary>
    internal class ContextImageMetaData : IContextImageMetaData
    {
        public const int HistogramBinCount = 64;

        public TimeSpan TimeSpan { get; }

        public DateTime TimeStamp { get; }

        public long Index { get; }

        public int NbPixels { get; }

        public double FlashFraction { get; }

        public double IrisPosition { get; }

        public bool IsIrisChanging { get; }

        public int[] HistogramGr { get; } = new int[HistogramBinCount];

        public TimeSpan ExposureTime { get; set; }

        public Gain Gain { get; set; }

        public int ExposureAndGainTag { get; set; }

        public PixelFormatEnum PixelFormat { get; set; }

        public Gain ExtraGainAfterHistogram { get; set; }

        public double CorrectedMeanLuma { get; set; }

        public ContextImageMetaData(DateTime timeStamp, TimeSpan timeSpan, long index, int nbPixels, double flashFraction, double irisPosition, bool isIrisChanging)
        {
            TimeStamp = timeStamp;
            TimeSpan = timeSpan;
            Index = index;
            NbPixels = nbPixels;
            FlashFraction = flashFraction;
            IrisPosition = irisPosition;
            IsIrisChanging = isIrisChanging;
            Gain = Gain.Unknown;
            ExtraGainAfterHistogram = Gain.UnitGain;
        }
    }
}
