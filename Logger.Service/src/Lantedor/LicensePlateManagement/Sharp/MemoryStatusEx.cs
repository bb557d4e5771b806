/*
 * Sequential-layout class whose fields mirror the Win32 MEMORYSTATUSEX record, so it can be
 * marshaled to native code that fills in memory figures.
 */
using System.Runtime.InteropServices;

namespace Lantedor.LicensePlateManagement.Sharp
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal class MemoryStatusEx
    {
        private readonly uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;

        public MemoryStatusEx()
        {
            // The native side reads dwLength to know the record's size, so it is set to the
            // marshaled size.
            this.dwLength = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
        }
    }
}
