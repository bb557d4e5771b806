using System;
using System.Threading;
using EvoInterfaceControl;
using EvoInterfaceControl.ContextControl;
using EvoInterfaceControl.LprControl;
using Lantedor.Sharp.Hal.Factory;
using Sharp.Hal.Emulator;
using Xunit;

namespace Camera.Tests
{
    // Quanevik/EvoInterfaceControl: the camera channels brought up as the plate reader does (CameraChannelFactory, imager Start) on the
    // PCIe FPGA stand-in (registers, I2C sensors, HiSPI receivers, VDMA, DMA rings): an LPR frame grabbed, one
    // context auto exposure step taken on the frames.
    public class CameraChannelTests
    {
        [Fact]
        public void LprChannelComesUpAndGrabsAFrame()
        {
            // No HAL service runs here: the imager reports to the HAL emulator, as the plate reader does on a workstation.
            HalClientFactory.Configure(conf => conf.SetUniqueClientInstance(new SharpEvoEmulatedHalClient()));
            CameraChannelFactory.Create(new LprCameraChannelStartParameters(0.1f, new float[] { 1, 0.5f, 0.25f, 0.12f, 0.06f }), null,
                new SimpleLog(), out ISharpEvoImager imager, out ILprCameraChannel lpr, out IContextCameraChannel context);
            Assert.Null(context);

            byte[] frame = null;
            IImageMetaData frameMetaData = null;
            using (var received = new ManualResetEventSlim())
            {
                lpr.NewLprImageReceived += (pixels, metaData) =>
                {
                    frame = pixels;
                    frameMetaData = metaData;
                    received.Set();
                };
                imager.Start();
                lpr.SetManualExposureAndGain(TimeSpan.FromMilliseconds(2), 6.0, 7);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(10) && (frameMetaData == null || frameMetaData.ExposureAndGainTag != 7))
                {
                    received.Wait(TimeSpan.FromSeconds(1));
                    received.Reset();
                }
                imager.Dispose();
            }

            // The frame comes back with the exposure, gain and tag it was taken with (read from the sensor's embedded data).
            Assert.Equal(lpr.Width * lpr.Height, frame.Length);
            Assert.True(frameMetaData.Index >= LprFramesSkippedAtStart);
            Assert.Equal(7, frameMetaData.ExposureAndGainTag);
            Assert.InRange(frameMetaData.ExposureTime.TotalMilliseconds, 1.9, 2.1);
            Assert.InRange(frameMetaData.Gain.Decibels, 5.5, 6.5);
        }

        [Fact]
        public void ContextAutoExposureStepsOnTheFrames()
        {
            HalClientFactory.Configure(conf => conf.SetUniqueClientInstance(new SharpEvoEmulatedHalClient()));
            var apertures = new float[] { 1, 0.5f, 0.25f, 0.12f, 0.06f };
            CameraChannelFactory.Create(new LprCameraChannelStartParameters(0.1f, apertures), new ContextCameraChannelStartParameters(0.1f, apertures),
                new SimpleLog(), out ISharpEvoImager imager, out ILprCameraChannel lpr, out IContextCameraChannel context);

            double firstLuma = 0, lumaAfterStep = 0;
            using (var stepped = new ManualResetEventSlim())
            {
                context.NewContextImageReceived += (pixels, metaData) =>
                {
                    if (metaData.ExposureAndGainTag == 1) firstLuma = metaData.CorrectedMeanLuma;
                    if (metaData.ExposureAndGainTag == 2) { lumaAfterStep = metaData.CorrectedMeanLuma; stepped.Set(); }
                };
                imager.Start();
                context.StartAutoExposure(new ContextAutoExposureParameters { TargetMeanLuma = 500 });
                Assert.True(stepped.Wait(TimeSpan.FromSeconds(10)));
                imager.Dispose();
            }

            // The first frame is too bright for the target: the next exposure brings the mean luma closer to it.
            Assert.InRange(firstLuma, 800, 4096);
            Assert.True(Math.Abs(lumaAfterStep - 500) < Math.Abs(firstLuma - 500) / 2, $"{firstLuma} -> {lumaAfterStep}");
        }

        private const int LprFramesSkippedAtStart = 20;
    }
}
