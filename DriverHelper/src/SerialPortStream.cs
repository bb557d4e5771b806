using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace DriverHelper
{
    public class SerialPortStream : Stream
    {
        private readonly IDriverInterface m_driverInterface;
        private const int MaxReadWriteSize = 256;

        /// <summary>
        /// Creates a new serial port stream using the provided driver interface
        /// </summary>
        /// <param name="driverInterface">Driver interface</param>
        public SerialPortStream(IDriverInterface driverInterface)
        {
            m_driverInterface = driverInterface;
            CanRead = true;
            CanSeek = false;
            CanWrite = true;
            Length = 0;
        }

        public enum StopBits : byte
        {
            One = 0,
            OnePointFive = 1,
            Two = 2
        }

        public enum Parity : byte
        {
            None = 0,
            Odd = 1,
            Even = 2,
            Mark = 3,
            Space = 4
        }

        [Flags]
        public enum ErrorFlags : uint
        {
            None = 0,
            Break = 1,
            Framing = 2,
            Overrun = 4,
            QueueOverrun = 8,
            Parity = 16
        }

        [Flags]
        public enum HoldReasonFlags : uint
        {
            TxWaitingForCts = 1,
            TxWaitingForDsr = 2,
            TxWaitingForDcd = 4,
            TxWaitingForXon = 8,
            TxWaitingXoffSent = 16,
            TxWaitingOnBreak = 32,
            RxWaitingForDsr = 64
        }

        [Flags]
        public enum PurgeParams : uint
        {
            TxAbort = 1,
            RxAbort = 2,
            TxClear = 4,
            RxClear = 8
        }

        public struct SerialTimeouts
        {
            public uint ReadIntervalTimeout;
            public uint ReadTotalTimeoutMultiplier;
            public uint ReadTotalTimeoutConstant;
            public uint WriteTotalTimeoutMultiplier;
            public uint WriteTotalTimeoutConstant;
        }

        public struct SerialLineControl
        {
            public StopBits StopBits;
            public Parity Parity;
            public byte WordLength;
        }

        public struct SerialStatus
        {
            public ErrorFlags Errors;
            public HoldReasonFlags HoldReasons;
            public uint AmountInInQueue;
            public uint AmountInOutQueue;
            public ushort EofReceived;
            public ushort WaitForImmediate;
        }

        /// <summary>
        /// Gets a value indicating whether the current stream supports reading.
        /// </summary>
        public override bool CanRead { get; }

        /// <summary>
        /// Gets a value indicating whether the current stream supports seeking.
        /// </summary>
        public override bool CanSeek { get; }

        /// <summary>
        /// Gets a value indicating whether the current stream supports writing.
        /// </summary>
        public override bool CanWrite { get; }

        /// <summary>
        /// Gets the length in bytes of the stream.
        /// </summary>
        public override long Length { get; }

        /// <summary>
        /// Gets or sets the position within the current stream.
        /// </summary>
        public override long Position { get; set; }

        public unsafe void SetBaudRate(uint baudRate)
        {
            var controlCode = DriverInterface.CtlCode((uint)DriverTypes.Serial, (uint)SerialCommands.SetBaud,
                0, 0);

            var result = m_driverInterface.SetCommand(controlCode, (IntPtr)(&baudRate), (uint)Marshal.SizeOf(baudRate));

            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        public unsafe void SetSerialTimeouts(SerialTimeouts serialTimeouts)
        {
            var controlCode = DriverInterface.CtlCode((uint)DriverTypes.Serial, (uint)SerialCommands.SetTimeouts,
                0, 0);

            var result = m_driverInterface.SetCommand(controlCode, (IntPtr)(&serialTimeouts),
                (uint)Marshal.SizeOf(serialTimeouts));

            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        public unsafe void GetSerialLineControl(out SerialLineControl serialLineControl)
        {
            SerialLineControl personalLineControl;
            var controlCode = DriverInterface.CtlCode((uint)DriverTypes.Serial, (uint)SerialCommands.GetLineControl,
                0, 0);

            var result = m_driverInterface.GetCommand(controlCode, (IntPtr)(&personalLineControl),
                (uint)Marshal.SizeOf(personalLineControl));

            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            serialLineControl = personalLineControl;
        }

        public unsafe void SetSerialLineControl(SerialLineControl serialLineControl)
        {
            var controlCode = DriverInterface.CtlCode((uint) DriverTypes.Serial, (uint)SerialCommands.SetLineControl,
                0, 0);

            var result = m_driverInterface.SetCommand(controlCode, (IntPtr)(&serialLineControl),
                (uint)Marshal.SizeOf(serialLineControl));

            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        public unsafe uint GetSerialCommStatus(out SerialStatus serialStatus)
        {
            SerialStatus personalSerialStatus;
            uint bytesReturned;

            var controlCode = DriverInterface.CtlCode((uint)DriverTypes.Serial, (uint)SerialCommands.GetCommStatus,
                0, 0);

            var result = m_driverInterface.GetCommand(controlCode, (IntPtr)(&personalSerialStatus),
                (uint)Marshal.SizeOf(personalSerialStatus), out bytesReturned);

            if (result != 0)
            {
                throw new Win32Exception(result);
            }

            serialStatus = personalSerialStatus;

            return bytesReturned;
        }

        public unsafe void Purge(PurgeParams purgeParams)
        {
            var localPurgeParams = (uint)purgeParams;
            var controlCode = DriverInterface.CtlCode((uint)DriverTypes.Serial, (uint)SerialCommands.Purge, 
                0, 0);

            var result = m_driverInterface.SetCommand(controlCode, (IntPtr)(&localPurgeParams),
                (uint)Marshal.SizeOf(localPurgeParams));

            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        
        /// <summary>
        /// Flushes the TX and RX queues
        /// </summary>
        public override void Flush()
        {
            Purge(PurgeParams.TxAbort | PurgeParams.RxAbort | PurgeParams.TxClear | PurgeParams.RxClear);
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="offset">N/A</param>
        /// <param name="origin">N/A</param>
        /// <returns>N/A</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="value">N/A</param>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the current source.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the current stream.</param>
        /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
        /// <exception cref="System.ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">offset or count is negative.</exception>
        /// <exception cref="Win32Exception">Encountered an error reading from the underlying driver</exception>
        /// <returns>The total number of bytes written into the buffer</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(@"buffer", @"buffer is null.");
            }

            if (offset + count > buffer.Length)
            {
                throw new ArgumentException(@"The sum of offset and count is greater than the buffer length.");
            }

            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            var amountLeftToRead = count;
            var bytesRead = 0;

            var buf = Marshal.AllocHGlobal(MaxReadWriteSize);
            try
            {
                while (amountLeftToRead > 0)
                {
                    int result;
                    uint localBytesRead;

                    result = m_driverInterface.ReadCommand(buf, 1, out localBytesRead);

                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }

                    if (localBytesRead == 0)
                    {
                        break;
                    }

                    Marshal.Copy(buf, buffer, offset + bytesRead, (int) localBytesRead);

                    amountLeftToRead -= (int) localBytesRead;
                    bytesRead += (int) localBytesRead;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }

            return bytesRead;
        }

        /// <summary>
        /// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes to be written to the current stream.</param>
        /// <exception cref="System.ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">offset or count is negative..</exception>
        /// <exception cref="Win32Exception">Encountered an error writing to the underlying driver</exception>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(@"buffer", @"buffer is null.");
            }

            if (offset + count > buffer.Length)
            {
                throw new ArgumentException(@"The sum of offset and count is greater than the buffer length.");
            }

            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            var amountLeftToWrite = count;
            var bytesWritten = 0;
            
            var buf = Marshal.AllocHGlobal(MaxReadWriteSize);
            try
            {
                while (amountLeftToWrite > 0)
                {
                    var length = amountLeftToWrite > MaxReadWriteSize ? MaxReadWriteSize : amountLeftToWrite;

                    Marshal.Copy(buffer, offset + bytesWritten, buf, length);

                    uint localBytesWritten;
                    var result = m_driverInterface.WriteCommand(buf, 1, out localBytesWritten);

                    if (result != 0)
                    {
                        throw new Win32Exception(result);
                    }

                    if (localBytesWritten == 0)
                    {
                        throw new IOException(@"No bytes were written to the driver.");
                    }

                    amountLeftToWrite -= (int) localBytesWritten;
                    bytesWritten += (int) localBytesWritten;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
    }
}
