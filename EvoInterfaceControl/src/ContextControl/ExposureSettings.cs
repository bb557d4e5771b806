using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// One exposure request for the context camera: exposure time and gain, the tag that comes back
    /// in the metadata of the images taken with it, the flash fraction (negative: leave the flash as
    /// it is) and an optional iris command.
    /// </summary>
    public class ExposureSettings
    {
        public ExposureAndGain ExposureAndGain { get; }

        public int Tag { get; }

        public double FlashFraction { get; set; }

        public IrisCommand IrisCommand { get; set; }

        public ExposureSettings(TimeSpan exposureTime, Gain gain, int tag)
        {
            ExposureAndGain = new ExposureAndGain(exposureTime, gain);
            Tag = tag;
            FlashFraction = 1.0;
        }

        public override string ToString()
        {
            return $"{ExposureAndGain}, flash={FlashFraction}, tag={Tag}";
        }
    }
}
