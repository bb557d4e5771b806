using System;
using System.Collections.Generic;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.ContextControl.AutoExposure;
using Lantedor.CameraExposureUtilities;
using Xunit;

namespace Camera.Tests
{
    // EvoInterfaceControl's context auto exposure: one step per frame, from the frame's histogram to the next exposure request.
    public class AutoExposureTests
    {
        [Fact]
        public void OneStepPerFrameMovesExposureTowardsTarget()
        {
            var autoExposure = new ContextAutoExposureProportional(0.1, new SensorSpecificParameters(ContextCameraChannelStartParameters.SensorType.Ar0135Color));
            var requests = new List<ExposureSettings>();
            autoExposure.NewExposureRequested += requests.Add;
            var parameters = new ContextAutoExposureParameters();
            autoExposure.Start(parameters);
            Assert.Single(requests);

            // A dark frame (mean luma 480, black 165, target 1000): exposure up by about (1000-165)/(480-165).
            autoExposure.SetNextExposure(Frame(requests[0].Tag, bin: 7));
            Assert.Equal(2, requests.Count);
            AssertRatio(2.65, requests[0], requests[1], parameters.ExposureStepFactor);

            // A frame still taken with the first request is skipped.
            autoExposure.SetNextExposure(Frame(requests[0].Tag, bin: 7));
            Assert.Equal(2, requests.Count);

            // A bright frame (mean luma 2592): exposure down by about 835/2427.
            autoExposure.SetNextExposure(Frame(requests[1].Tag, bin: 40));
            Assert.Equal(3, requests.Count);
            AssertRatio(835.0 / 2427.0, requests[1], requests[2], parameters.ExposureStepFactor);
        }

        private static ContextImageMetaData Frame(int tag, int bin)
        {
            var metaData = new ContextImageMetaData(DateTime.UtcNow, TimeSpan.Zero, 1, 1280 * 960, 0.0, 1.0, false)
            {
                ExposureAndGainTag = tag,
                ExtraGainAfterHistogram = Gain.UnitGain
            };
            metaData.HistogramGr[bin] = 1280 * 960 / 4;
            metaData.CorrectedMeanLuma = ContextCameraChannel.GetCorrectedMeanLuma(metaData);
            return metaData;
        }

        private static void AssertRatio(double expected, ExposureSettings before, ExposureSettings after, double stepFactor)
        {
            double ratio = Intensity(after) / Intensity(before);
            Assert.InRange(ratio, expected / stepFactor, expected * stepFactor);
        }

        private static double Intensity(ExposureSettings settings)
        {
            return settings.ExposureAndGain.ExposureTime.Ticks * settings.ExposureAndGain.Gain.ScaleFactor;
        }
    }
}
