/*
 * Builds three VDMA configurations (Y, UV and Meta) for one image size and passes them, with that
 * size, to the VdmaMultiController base. All three use register BAR 0, buffer BAR 1, 16 frame
 * stores at a 0x400000 stride and the same frame pointer register. Their buffers are placed one
 * after another from 0x8000000.
 */
using EvoInterfaceControl.Context;

namespace EvoInterfaceControl.ContextControl
{
    internal class ContextVdmaController : VdmaMultiController
    {
        public ContextVdmaController(IFpgaMemoryAccess fpgaMemoryAccess, VdmaController.ImageSize imageSize)
            : base(fpgaMemoryAccess, GetConfig(imageSize), imageSize)
        {
        }

        private static FpgaVdmaConfig[] GetConfig(VdmaController.ImageSize imageSize)
        {
            FpgaVdmaConfig config0 = new FpgaVdmaConfig(); // Y
            FpgaVdmaConfig config1 = new FpgaVdmaConfig(); // UV
            FpgaVdmaConfig config2 = new FpgaVdmaConfig(); // Meta

            config0.DeviceName = "Vdma_Y";
            config0.BaseAddress = 0xE0000; //SW: config.BaseAddress
            config0.VdmaPcieBar = 0;
            config0.FrameStoreNum = 16;
            config0.S2MmStreamWidth = 16;
            config0.Vsize = imageSize.Vsize; //SW: config.Vsize
            config0.Hsize = imageSize.Hsize; //SW: config.Hsize
            config0.BufferStartAddr = 0x8000000;
            config0.BufferPcieBar = 1;
            config0.BufferImageStride = 0x400000;
            config0.FramePtrAddress = 0xD0000; //SW: FpgaAddressingDependentConstants.FPTR
            config0.FramePtrShift = 7;
            config0.FrameReadPtr = 1;

            config1.DeviceName = "Vdma_UV";
            config1.BaseAddress = 0xF0000;
            config1.VdmaPcieBar = 0;
            config1.FrameStoreNum = 16;
            config1.S2MmStreamWidth = 16;
            // The UV plane has half the rows of Y at the same width, so Y and UV together take
            // Vsize*Hsize*3/2 address units.
            config1.Vsize = imageSize.Vsize / 2;
            config1.Hsize = imageSize.Hsize;
            // UV starts right after one Y plane: for 1920x1080 this is 0x8000000 + 0x1FA400 =
            // 0x81FA400.
            config1.BufferStartAddr = 0x8000000 + imageSize.Vsize * imageSize.Hsize;
            config1.BufferPcieBar = 1;
            config1.BufferImageStride = 0x400000;
            config1.FramePtrAddress = 0xD0000;
            config1.FramePtrShift = 7;
            config1.FrameReadPtr = 1;

            // Some meta data like histograms are supposedly passed through VDMA using the bottom blanking as written support
            config2.DeviceName = "Vdma_Meta";
            config2.BaseAddress = 0x100000;
            config2.VdmaPcieBar = 0;
            config2.FrameStoreNum = 16;
            config2.S2MmStreamWidth = 16;
            // Meta holds only the header and footer rows, at twice the image width.
            config2.Vsize = imageSize.Header + imageSize.Footer;
            config2.Hsize = imageSize.Hsize * 2;
            // Meta starts after Y and UV; the multiply happens before the integer divide. For
            // 1920x1080, 1080*1920*3/2 = 0x2F7600, giving 0x82F7600.
            config2.BufferStartAddr = 0x8000000 + (imageSize.Vsize * imageSize.Hsize * 3) / 2; // 0x4B00000 -> 0x4F00000 is minimum
            config2.BufferPcieBar = 1;
            config2.BufferImageStride = 0x400000;
            config2.FramePtrAddress = 0xD0000; //SW: FpgaAddressingDependentConstants.FPTR
            config2.FramePtrShift = 7;
            config2.FrameReadPtr = 1;

            return new[] { config0, config1, config2 };
        }
    }
}
