/*
 * Adds to IImageMetaData the HistogramGr array, a pixel count, and a settable extra gain and
 * corrected mean luma.
 */
using EvoInterfaceControl.Context;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    public interface IContextImageMetaData : IImageMetaData
    {
        int[] HistogramGr { get; }
        Gain ExtraGainAfterHistogram { get; set; }
        int NbPixels { get; }
        double CorrectedMeanLuma { get; set; }
    }
}
