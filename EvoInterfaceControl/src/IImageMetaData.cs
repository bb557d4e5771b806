/*
 * Per-frame metadata: capture time and span, index, the exposure-and-gain tag, pixel format, flash
 * and iris state, exposure time and gain. Only the pixel format and the gain can be set.
 */
using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl
{
    public interface IImageMetaData
    {
        TimeSpan TimeSpan { get; }
        DateTime TimeStamp { get; }
        long Index { get; }
        int ExposureAndGainTag { get; }
        PixelFormatEnum PixelFormat { get; set; }
        double FlashFraction { get; }
        double IrisPosition { get; }
        bool IsIrisChanging { get; }
        TimeSpan ExposureTime { get; }
        Gain Gain { get; set; }
    }
}
