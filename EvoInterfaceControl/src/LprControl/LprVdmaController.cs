namespace EvoInterfaceControl.LprControl
{
    /// <summary>
    /// The LPR camera's VDMA: 8-bit pixel lines followed by the sensor's header and footer lines
    /// (two bytes a pixel, so two buffer lines each), in the first 64 MB of the card's memory.
    /// </summary>
    internal class LprVdmaController : VdmaMultiController
    {
        public LprVdmaController(IFpgaMemoryAccess fpgaMemoryAccess, VdmaController.ImageSize imageSize)
            : base(fpgaMemoryAccess, GetConfig(imageSize), imageSize)
        {
        }

        private static FpgaVdmaConfig[] GetConfig(VdmaController.ImageSize imageSize)
        {
            var config = new FpgaVdmaConfig
            {
                DeviceName = "Vdma_Lpr",
                BaseAddress = 0xC0000,
                VdmaPcieBar = 0,
                FrameStoreNum = 16,
                S2MmStreamWidth = 16,
                Vsize = imageSize.Vsize + 2 * (imageSize.Header + imageSize.Footer),
                Hsize = imageSize.Hsize,
                BufferStartAddr = 0x0,
                BufferPcieBar = 1,
                BufferImageStride = 0x400000,
                FramePtrAddress = 0xD0000,
                FramePtrShift = 0,
                FrameReadPtr = 1
            };
            return new[] { config };
        }
    }
}
