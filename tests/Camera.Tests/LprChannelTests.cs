using System;
using System.Collections.Generic;
using EvoInterfaceControl;
using EvoInterfaceControl.LprControl;
using Quanevik;
using Xunit;

namespace Camera.Tests
{
    // 022/023: an LPR frame grabbed through the DMA ring buffers of the PCIe FPGA stand-in and handed to the LPR channel.
    public class LprChannelTests
    {
        [Fact]
        public void FrameIsGrabbedAndDeliveredByTheLprChannel()
        {
            var driver = new DriverAdapter();
            var fpga = new FpgaMemoryAccess(driver);
            var gpio = new GpioAccess(fpga);
            var timebase = new TimebaseController(fpga, gpio, false);
            var channel = new LprCameraChannel(new LprCameraChannelStartParameters(0.1f, new float[] { 1, 0.5f, 0.25f, 0.12f, 0.06f }),
                fpga, gpio, new CmuInterfaceControl.LensController(CmuInterfaceControl.LensType.Lpr), timebase, driver, new SimpleLog());

            var images = new List<byte[]>();
            channel.NewLprImageReceived += (pixels, metaData) => images.Add(pixels);
            using (IDmaEnabler dma = new DmaEnabler(4, channel.TotalGrabbedDataLengthBytes, 0))
            {
                dma.Start();
                dma.GetPair(out byte[] lpr, out byte[] ctx, out uint pairId, out uint lag, out int tag, out bool overrun);
                channel.GiveNextImage(lpr, DateTime.UtcNow, TimeSpan.Zero, pairId, (int)lag, tag);
                dma.Stop();
            }
            Assert.Single(images);
            Assert.Equal(channel.Width * channel.Height, images[0].Length);
        }
    }
}
