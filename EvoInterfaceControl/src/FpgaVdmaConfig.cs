/*
 * Holds one device's video DMA settings as public mutable fields with no logic, so every field
 * stays null or zero until a caller assigns it.
 */
namespace EvoInterfaceControl
{
    internal class FpgaVdmaConfig
    {
        public string DeviceName;
        public uint BaseAddress;

        public uint VdmaPcieBar;
        public uint FrameStoreNum;
        public uint Vsize;
        public uint Hsize;
        public uint S2MmStreamWidth;
        public uint BufferStartAddr;
        public uint BufferPcieBar;
        public uint BufferImageStride;
        public uint FramePtrAddress;
        public int FramePtrShift;
        public uint FrameReadPtr;
    }
}
