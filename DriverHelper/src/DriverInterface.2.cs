/*
 * Opens a device path with CreateFile, wraps the raw handle in a SafeFileHandle, then runs
 * DeviceIoControl, ReadFile and WriteFile calls on it. Every I/O method returns 0 on success or
 * the thread's last Win32 error code instead of throwing, so callers must check the result.
 * CtlCode packs the control code those methods take. Dispose, also reached from the finalizer,
 * closes the handle once and leaves the field null, so no I/O method may be called after it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DriverHelper
{
    public class DriverInterface : IDriverInterface
    {
        private SafeFileHandle m_DriverHandle;
        /// <summary>
        /// -1 is the value CreateFile returns on failure, which is INVALID_HANDLE_VALUE.
        /// </summary>
        private readonly IntPtr m_invalidHandleValue = new IntPtr(-1);

        public DriverInterface(string path)
        {
            var fileDesiredAccess =
                (uint)(NativeMethods.FileDesiredAccess.GenericRead | NativeMethods.FileDesiredAccess.GenericWrite);

            var fileShareMode = (uint)(NativeMethods.FileShareMode.Delete | NativeMethods.FileShareMode.Read | NativeMethods.FileShareMode.Write);

            // Opens only an existing device, with no security attributes, no flags and no template
            // handle, so the handle is not overlapped and each later call blocks until it
            // completes.
            var driverHandle = NativeMethods.CreateFile(path, fileDesiredAccess, fileShareMode,
                0, NativeMethods.FileCreationDisposition.OpenExisting, 0, 0);

            if (driverHandle == m_invalidHandleValue)
            {
                var errorCode = Marshal.GetLastWin32Error();
                throw new Win32Exception(errorCode, "The file handle of the driver for IOCTL is not obtained.");
            }

            // Passing true makes the SafeFileHandle own the raw handle and close it when released.
            m_DriverHandle = new SafeFileHandle(driverHandle, true);

            if (m_DriverHandle.IsInvalid)
            {
                var errorCode = Marshal.GetLastWin32Error();
                throw new Win32Exception(errorCode, "The file handle of the driver for IOCTL is invalid.");
            }
        }

        ~DriverInterface()
        {
            Dispose();
        }

        /// <summary>
        /// Packs the fields without masking: device type in bits 16-31, access in 14-15, function
        /// in 2-13 and method in 0-1. For example, device 27, function 1, method 0 and access 0
        /// give (27 &lt;&lt; 16) | (1 &lt;&lt; 2) = 0x1B0004.
        /// </summary>
        public static uint CtlCode(uint deviceType, uint function, uint method, uint access)
        {
            return (deviceType << 16) | (access << 14) | (function << 2) | method;
        }

        public int Command(uint ioCtlCode)
        {
            uint bytesReturned;
            var result = NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, IntPtr.Zero, 0,
               IntPtr.Zero, 0, out bytesReturned, 0);

            // True maps to 0 and false to the error code that DeviceIoControl left for this
            // thread.
            return result ? 0 : Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// The out parameter reports how many bytes the driver wrote to outPointer, which must
        /// point to at least outObjectSize bytes.
        /// </summary>
        public int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize, out uint numBytesReturend)
        {
            var result = NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, IntPtr.Zero, 0, outPointer,
                outObjectSize, out numBytesReturend, 0);
            return result ? 0 : Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Makes the same call as the overload above but discards the returned byte count.
        /// </summary>
        public int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize)
        {
            uint bytesReceived;

            return NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, IntPtr.Zero, 0,
                outPointer, outObjectSize, out bytesReceived, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Passes both buffers in one call: inObjectSize bytes are read from inPointer, and up to
        /// outObjectSize bytes may be written to outPointer.
        /// </summary>
        public int GetSetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize, IntPtr outPointer,
            uint outObjectSize, out uint numBytesReturned)
        {
            return NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, inPointer, inObjectSize, outPointer,
                outObjectSize, out numBytesReturned, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        public int GetSetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize, IntPtr outPointer,
            uint outObjectSize)
        {
            uint numBytesReturned;
            return NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, inPointer, inObjectSize, outPointer,
                outObjectSize, out numBytesReturned, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        public int SetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize)
        {
            uint numBytesReturned;

            return NativeMethods.DeviceIoControl(m_DriverHandle.DangerousGetHandle(), ioCtlCode, inPointer, inObjectSize,
                IntPtr.Zero, 0, out numBytesReturned, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// ReadFile fills inPointer with up to size bytes; a result of 0 with numBytesRead of 0
        /// means nothing was read.
        /// </summary>
        public int ReadCommand(IntPtr inPointer, uint size, out uint numBytesRead)
        {
            return NativeMethods.ReadFile(m_DriverHandle.DangerousGetHandle(), inPointer, size, out numBytesRead, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        public int WriteCommand(IntPtr outPointer, uint size, out uint numBytesWritten)
        {
            return NativeMethods.WriteFile(m_DriverHandle.DangerousGetHandle(), outPointer, size, out numBytesWritten, 0) ? 0 : Marshal.GetLastWin32Error();
        }

        public void Dispose()
        {
            // Together these checks make repeated calls harmless, because after the first call the
            // field is null and the handle is not touched again.
            if (m_DriverHandle != null)
            {
                if (!m_DriverHandle.IsInvalid)
                {
                    m_DriverHandle.Close();
                    m_DriverHandle.Dispose();
                    m_DriverHandle = null;
                }
            }
            // After an explicit call, the finalizer is skipped.
            GC.SuppressFinalize(this);
        }
    }
}
