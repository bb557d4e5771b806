using System;
using System.Runtime.InteropServices;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Interops
{
    /// <summary>
    /// The kernel32 calls of <see cref="Helpers.WindowsHelpers"/>.
    /// </summary>
    public static class Interops
    {
        public enum ComputerNameFormat
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_CACHE_INFORMATION
        {
            public byte ParametersSavable;
            public byte ReadCacheEnabled;
            public byte WriteCacheEnabled;
            public int ReadRetentionPriority;
            public int WriteRetentionPriority;
            public ushort DisablePrefetchTransferLength;
            public ushort PrefetchScalar;
            public ushort PrefetchMinimum;
            public ushort PrefetchMaximum;
            public ushort PrefetchMaximumBlocks;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetComputerNameEx(ComputerNameFormat nameType, string lpBuffer);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, uint lpSecurityAttributes,
            uint dwCreationDisposition, uint dwFlagsAndAttributes, uint hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        public static extern unsafe bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, void* lpInBuffer, uint nInBufferSize,
            void* lpOutBuffer, uint nOutBufferSize, uint* lpBytesReturned, uint lpOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
