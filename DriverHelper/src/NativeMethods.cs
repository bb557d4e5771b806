/*
 * Declares the kernel32 entry points that DriverInterface uses to open a device and exchange data
 * with it, plus the Win32 constants for CreateFile's arguments. Each import sets SetLastError, so
 * Marshal.GetLastWin32Error called right after a failed call returns that call's error code.
 * Optional pointer arguments, such as security attributes, template handle and overlapped, are
 * declared as integers, and callers pass 0 for them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DriverHelper
{
    internal static class NativeMethods
    {
        /// <summary>
        /// With no CharSet given, the string is marshaled as ANSI, and because ExactSpelling is off
        /// the runtime binds to CreateFileA. On failure the return is -1, not zero.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(
            string fileName, uint desiredAccess, uint shareMode, uint securityAttributes, uint creationDisposition,
            uint flagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Auto)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(IntPtr hDevice, 
            uint dwIoControlCode, 
            IntPtr lpInBuffer, 
            uint nInBufferSize, 
            IntPtr lpOutBuffer, 
            uint nOutBufferSize, 
            out uint lpBytesReturned, 
            uint lpOverlapped);

        /// <summary>
        /// ReadFile and WriteFile return false on failure, and the out parameter holds how many
        /// bytes were transferred.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadFile(IntPtr hFile,
            IntPtr lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            uint lpOverlapped);

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WriteFile(IntPtr hFile, 
            IntPtr lpBuffer, 
            uint nNumberOfBytesToWrite, 
            out uint lpNumberOfBytesWritten, 
            uint lpOverlapped);

        [StructLayout(LayoutKind.Sequential)]
        public struct SecurityAttributes
        {
            public uint Length;
            public IntPtr SecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)]
            public bool InheritHandle;
        }

        /// <summary>
        /// File attributes for the flagsAndAttributes argument; they can be combined with FileFlag
        /// values using OR.
        /// </summary>
        public static class FileAttribute
        {
            public const uint Archive = 0x00000020;
            public const uint Encrypted = 0x00004000;
            public const uint Hidden = 0x00000002;
            public const uint Normal = 0x00000080;
            public const uint Offline = 0x00001000;
            public const uint ReadOnly = 0x00000001;
            public const uint System = 0x00000004;
            public const uint Temporary = 0x00000100;
        }

        /// <summary>
        /// Flags in the upper bits of flagsAndAttributes. Overlapped would make the handle
        /// asynchronous, which the calls here do not support, since they pass 0 for lpOverlapped.
        /// </summary>
        public static class FileFlag
        {
            public const uint BackupSemantics = 0x02000000;
            public const uint DeleteOnClose = 0x04000000;
            public const uint NoBuffering = 0x20000000;
            public const uint OpenNoRecall = 0x00100000;
            public const uint OpenRepairsPoint = 0x00200000;
            public const uint Overlapped = 0x40000000;
            public const uint PosixSemantics = 0x01000000;
            public const uint RandomAccess = 0x10000000;
            public const uint SequentialScan = 0x08000000;
            public const uint WriteThrough = 0x80000000;
            public const uint SessionAware = 0x00800000;
        }

        /// <summary>
        /// Bit flags combined with OR: Zero requests exclusive access, and Read | Write | Delete is
        /// 0x7.
        /// </summary>
        public static class FileShareMode
        {
            public const uint Zero = 0x0;
            public const uint Delete = 0x4;
            public const uint Read = 0x1;
            public const uint Write = 0x2;
        }

        /// <summary>
        /// Generic access rights held in the top four bits; GenericRead | GenericWrite is
        /// 0xC0000000.
        /// </summary>
        public static class FileDesiredAccess
        {
            public const uint GenericAll = 0x10000000;
            public const uint GenericExecute = 0x20000000;
            public const uint GenericRead = 0x80000000;
            public const uint GenericWrite = 0x40000000;
        }

        /// <summary>
        /// Plain values from 1 to 5 rather than flags, so exactly one is passed and they must never
        /// be combined with OR.
        /// </summary>
        public static class FileCreationDisposition
        {
            public const uint CreateAlways = 0x00000002;
            public const uint CreateNew = 0x00000001;
            public const uint OpenAlways = 0x00000004;
            public const uint OpenExisting = 0x00000003;
            public const uint TruncateExisting = 0x00000005;
        }
    }
}
