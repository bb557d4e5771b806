/*
 * Reads a block of the requested size from a base address with a DMA read and returns the
 * resulting byte array to the caller.
 */
using System;
using System.Diagnostics;

namespace EvoInterfaceControl
{
    internal static class MemoryAccessLargeBlock
    {
        public static byte[] DownloadData(uint baseAddress, uint size)
        {
            byte[] bytes;
            Stopwatch sw = new Stopwatch();
            FpgaMemoryAccess.ReadByteBlockDma(baseAddress, size, out bytes);
            sw.Stop();
            TimeSpan totalTime = sw.Elapsed;

            return bytes;
        }
    }
}
