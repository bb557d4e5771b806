/*
 * Contract for sending control codes and raw reads and writes to an opened device. Each method
 * returns 0 on success or a Win32 error code, and Dispose releases the device.
 */
using System;

namespace DriverHelper
{
    public interface IDriverInterface : IDisposable
    {
        int Command(uint ioCtlCode);
        int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize, out uint numBytesReturend);
        /// <summary>
        /// Overloads without an out count discard the number of bytes returned.
        /// </summary>
        int GetCommand(uint ioCtlCode, IntPtr outPointer, uint outObjectSize);
        int GetSetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize, IntPtr outPointer, uint outObjectSize,
            out uint numBytesReturned);
        int GetSetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize, IntPtr outPointer, uint outObjectSize);
        int SetCommand(uint ioCtlCode, IntPtr inPointer, uint inObjectSize);
        int ReadCommand(IntPtr inPointer, uint size, out uint numBytesRead);
        int WriteCommand(IntPtr outPointer, uint size, out uint numBytesWritten);
    }
}
