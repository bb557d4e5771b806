using System;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl.ContextControl.AutoExposure
{
    /// <summary>Thresholds of the context auto-iris: close under an exposure time, open over a gain.</summary>
    public class AutoIrisParameters
    {
        public TimeSpan ExposureTimeUnderWhichWeCloseIris { get; set; }

        public Gain GainOverWhichWeOpenIris { get; set; }

        public AutoIrisParameters()
        {
            ExposureTimeUnderWhichWeCloseIris = TimeSpanUtilities.FromMillisecondsAccurate(1);
            GainOverWhichWeOpenIris = Gain.FromDecibels(6);
        }

        public AutoIrisParameters(AutoIrisParameters parameters)
        {
            ExposureTimeUnderWhichWeCloseIris = parameters.ExposureTimeUnderWhichWeCloseIris;
            GainOverWhichWeOpenIris = parameters.GainOverWhichWeOpenIris;
        }
    }
}
