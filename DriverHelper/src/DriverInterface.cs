/*
 * Wraps one Win32 device handle and sends it I/O control codes, reads and writes. The constructor
 * opens the device once through OpenDevice and throws if the result is the invalid handle value.
 * Every command method then passes that same stored handle to DeviceIoControl, ReadFile or
 * WriteFile. Each returns Win32StatusSuccess when the native call reports success, and otherwise
 * the error from Marshal.GetLastWin32Error, so callers check an int instead of catching
 * exceptions. Overloads without a byte count forward to the full versions and discard it. Dispose
 * closes the handle once and swaps in the invalid value.
 */
using System;
using System.Runtime.InteropServices;

namespace DriverHelper
{
    public class DriverInterface : IDriverInterface, IDisposable
    {
        /// <summary>
        /// Device type values for the deviceType argument of CtlCode, where they fill the top bits
        /// of the control code.
        /// </summary>
        public static class IoControlDeviceType
        {
            public const uint Disk = 0x00000007;
            public const uint SerialPort = 0x0000001b;
        }

        /// <summary>
        /// Access values for CtlCode's access argument, shifted to bit 14; Any and Special are both
        /// 0 and so produce identical codes.
        /// </summary>
        public static class IoControlFileAccessType
        {
            public const uint Any = 0;
            public const uint Read = 1;
            public const uint Special = 0;
            public const uint Write = 2;
        }

        /// <summary>
        /// Transfer method values that CtlCode places unshifted in the lowest two bits.
        /// </summary>
        public static class IoControlMethodType
        {
            public const uint Buffered = 0;
            public const uint InDirect = 1;
            public const uint Neither = 3;
            public const uint OutDirect = 2;
        }


        /// <summary>
        /// Returned by every command method when the native call succeeds; any other value is a
        /// system error code.
        /// </summary>
        public const int Win32StatusSuccess = 0x0;

        /// <summary>
        /// Marks both a failed open and a handle already closed by Dispose.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
        private IntPtr m_deviceHandle;
        /// <summary>
        /// Set once disposal has run so a second Dispose or the finalizer does nothing more.
        /// </summary>
        private volatile bool m_disposed;

        //Constructors
        public DriverInterface(string deviceName)
        {
            // The handle is checked only against InvalidHandleValue; a zero handle is not rejected
            // here.
            m_deviceHandle = OpenDevice(deviceName);
            if (m_deviceHandle == InvalidHandleValue)
            {
                throw new Exception("Could not open device.");
            }
        }

        //Destructors
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path closes the handle; the finalizer path merely sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Nothing to close when the handle is unset or invalid, so the object is just
                    // marked disposed.
                    if ((m_deviceHandle == IntPtr.Zero) || (m_deviceHandle == InvalidHandleValue))
                    {
                        m_disposed = true;
                        return;
                    }

                    NativeMethods.CloseHandle(m_deviceHandle);
                    // Replacing the handle means later calls use the invalid value instead of a
                    // closed, possibly reused handle.
                    m_deviceHandle = InvalidHandleValue;
                }
                // If disposing is false, only the following code is executed.
                m_disposed = true;
            }
        }

        ~DriverInterface()
        {
            Dispose(false);
        }


        /// <summary>
        /// Packs the fields into one control code by shifting each into place and OR-ing. For
        /// example, Disk (7), function 1, Buffered (0), Any (0) gives 0x70000 | 0x4 = 0x70004.
        /// Nothing is masked, so function must stay below 4096 and access below 4, or the bits
        /// spill into the neighbouring fields.
        /// </summary>
        public static uint CtlCode(uint deviceType, uint function, uint method, uint access)
        {
            return ((deviceType << 16) | (access << 14) | (function << 2) | method);
        }

        /// <summary>
        /// Sends a control code with no input or output buffer, for commands that carry no data.
        /// </summary>
        public int Command(uint ioCtlCode)
        {
            uint trash;
            var returnCode = NativeMethods.DeviceIoControl(m_deviceHandle,
                                                           ioCtlCode,
                                                           IntPtr.Zero,
                                                           0,
                                                           IntPtr.Zero,
                                                           0,
                                                           out trash,
                                                           0);
            if (!returnCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        /// <summary>
        /// The caller owns outPointer and must keep at least outObjectSize bytes valid for the
        /// whole call; numBytesReturend reports how many bytes the driver actually filled.
        /// </summary>
        public int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize, out uint numBytesReturend)
        {
            var retCode = NativeMethods.DeviceIoControl(m_deviceHandle,
                                                        ioCtlCode,
                                                        IntPtr.Zero,
                                                        0,
                                                        outPointer,
                                                        outObjectSize,
                                                        out numBytesReturend,
                                                        0);
            if (!retCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        public int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize)
        {
            uint numberBytesReturned;
            return GetCommand(ioCtlCode, outPointer, outObjectSize, out numberBytesReturned);
        }

        /// <summary>
        /// Sends inObjectSize bytes from inPointer and receives up to outObjectSize bytes into
        /// outPointer in one call; both buffers belong to the caller.
        /// </summary>
        public int GetSetCommand(uint ioCtlCode,
                                       IntPtr inPointer,
                                       uint inObjectSize,
                                       IntPtr outPointer,
                                       uint outObjectSize,
                                       out uint numBytesReturned)
        {
            var returnCode = NativeMethods.DeviceIoControl(m_deviceHandle,
                                                           ioCtlCode,
                                                           inPointer,
                                                           inObjectSize,
                                                           outPointer,
                                                           outObjectSize,
                                                           out numBytesReturned,
                                                           0);

            if (!returnCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        public int GetSetCommand(uint ioCtlCode,
                                       IntPtr inPointer,
                                       uint inObjectSize,
                                       IntPtr outPointer,
                                       uint outObjectSize)
        {
            uint numberBytesOut;
            return GetSetCommand(ioCtlCode,
                                 inPointer,
                                 inObjectSize,
                                 outPointer,
                                 outObjectSize,
                                 out numberBytesOut);
        }

        /// <summary>
        /// Sends input only; the byte count returned by the native call is discarded.
        /// </summary>
        public int SetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize)
        {
            uint trash;
            var returnCode = NativeMethods.DeviceIoControl(m_deviceHandle,
                                                           ioCtlCode,
                                                           inPointer,
                                                           inObjectSize,
                                                           IntPtr.Zero,
                                                           0,
                                                           out trash,
                                                           0);

            if (!returnCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        //Read/Write
        public int ReadCommand(IntPtr outPointer, uint size, out uint numBytesRead)
        {
            // Reads raw bytes from the device into the caller's buffer. numBytesRead can be less
            // than size, so callers should use it rather than assume a full buffer.
            var returnCode = NativeMethods.ReadFile(m_deviceHandle,
                                                    outPointer,
                                                    size,
                                                    out numBytesRead,
                                                    0);
            if (!returnCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        /// <summary>
        /// Despite the name outPointer, this buffer is the source of the bytes written to the
        /// device.
        /// </summary>
        public int WriteCommand(IntPtr outPointer, uint size, out uint numBytesWritten)
        {
            var returnCode = NativeMethods.WriteFile(m_deviceHandle,
                                                     outPointer,
                                                     size,
                                                     out numBytesWritten,
                                                     0);
            if (!returnCode)
            {
                return Marshal.GetLastWin32Error();
            }

            return Win32StatusSuccess;
        }

        /// <summary>
        /// Returns the CreateFile result unchecked; the constructor turns an invalid handle into an
        /// exception.
        /// </summary>
        private static IntPtr OpenDevice(string deviceName)
        {
            var returnVal = NativeMethods.CreateFile(deviceName,
                                                     0xC0000000u,
                                                     3u,
                                                     0,
                                                     3u,
                                                     0x28000080u,
                                                     0);
            return returnVal;
        }
    }
}
