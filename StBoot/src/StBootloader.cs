/*
 * Drives the STM32 serial bootloader over a SerialPortStream by building each frame byte by byte
 * and waiting for a one-byte ACK or NACK between frames. Initialize must run first: it configures
 * the port, sends the Init byte, and calls Get, which fills the command list that ErasePage, Go,
 * ReadMemory and WriteMemory check before sending. Until then, those operations throw. Command,
 * address and payload frames carry XOR check bytes built with ComputeChecksum. GetAck turns a NACK
 * into false, which each caller converts into StBootloaderException. An optional append-mode log
 * file records each step and the hex bytes sent and received.
 */
namespace StBoot
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	using DriverHelper;

	public class StBootloader
	{
		public const int MaxReadWriteSize = 32;
		/// <summary>
		/// Sentinel page number that EraseGlobal passes so that EraseMemory and ExtendedEraseMemory
		/// send the whole-memory erase sequence instead of a single page; page 0xFFFF itself is
		/// therefore never erased singly.
		/// </summary>
		private const uint GlobalErasePage = 0xFFFF;
		/// <summary>
		/// Byte sizes of twelve sectors: four of 16 KB, one of 64 KB and seven of 128 KB, which add
		/// up to 1024 KB.
		/// </summary>
		public static readonly int[] Stm32F2SectorSize = { 16 * 1024, 16 * 1024, 16 * 1024, 16 * 1024, 64 * 1024, 128 * 1024, 128 * 1024, 128 * 1024, 128 * 1024 , 128 * 1024, 128 * 1024 , 128 * 1024  };
		public static readonly uint Stm32CmuAppStartAddress = 0x08000000;
		public static readonly uint Stm32PmuAppStartAddress = 0x08008800;
		/// <summary>
		/// Command codes from the device's Get reply; empty until Initialize runs.
		/// </summary>
		private List<Commands> m_commands = new List<Commands>();

		/// <summary>
		/// Gets the ProductID returned by the <see cref="Commands.GetId"/> command.
		/// </summary>
		public ushort ProductId { get; private set; }
		/// <summary>
		/// Gets the bootloader version returned by the <see cref="Commands.Get"/> command.
		/// </summary>
		public string BootloaderVersion { get; private set; }

		private readonly SerialPortStream m_serialPortStream;
		private readonly bool m_loggingEnabled;
		private readonly string m_logFilePath;
		/// <summary>
		/// Null when logging is off; Log and Cleanup both allow for that.
		/// </summary>
		private readonly StreamWriter m_logStreamWriter;

		/// <summary>
		/// Sets or gets the baud rate to use when communicating with the bootloader. The default baud rate is 115200.
		/// </summary>
		public uint BaudRate { get; set; } = 115200;

		/// <summary>
		/// Constructs an instance of the <see cref="StBootloader"/> class.
		/// </summary>
		/// <param name="serialPortStream">The port to use.</param>
		public StBootloader(SerialPortStream serialPortStream)
		{
			m_serialPortStream = serialPortStream;
		}

		/// <summary>
		/// Constructs an instance of the <see cref="StBootloader"/> class.
		/// </summary>
		/// <param name="serialPortStream">The port to use.</param>
		/// <param name="enableLogging">True to enable logging.</param>
		public StBootloader(SerialPortStream serialPortStream, bool enableLogging) : this(serialPortStream)
		{
			m_loggingEnabled = enableLogging;

			if (!m_loggingEnabled)
				return;

			// Named after the runtime type, so a derived class writes its own file; the relative
			// path puts it in the current working directory.
			m_logFilePath = GetType().Name + ".log";

			// Opened for append, so earlier sessions are kept; AutoFlush pushes every line to disk
			// at once.
			m_logStreamWriter = new StreamWriter(m_logFilePath, true, System.Text.Encoding.ASCII) { AutoFlush = true };

			// Writes a separator so this session's entries stand apart from earlier appended ones.
			InitializeLogging();
		}

		/// <summary>
		/// Erases global area
		/// </summary>
		public void EraseGlobal()
		{
			ErasePage(GlobalErasePage);
		}

		/// <summary>
		/// Erase the memory page given by the page number.
		/// </summary>
		/// <param name="pageNumber">The page number.</param>
		public void ErasePage(uint pageNumber)
		{
			// EraseMemory is preferred when the device lists both. The Get reply decides which is
			// used, so this throws if Initialize has not run.
			if (m_commands.Contains(Commands.EraseMemory))
				EraseMemory(pageNumber);
			else if (m_commands.Contains(Commands.ExtendedEraseMemory))
				ExtendedEraseMemory(pageNumber);
			else
				throw new StBootloaderException("Command not supported");
		}

		/// <summary>
		/// Causes the device to begin executing at a given address.
		/// </summary>
		/// <param name="address">The execution address.</param>
		public void Go(uint address)
		{
			var cmdBuf = new byte[2];

			if (!m_commands.Contains(Commands.Go))
				throw new StBootloaderException("Unsupported command (Go)");

			/* Send Go command */
			cmdBuf[0] = (byte)Commands.Go;
			// ComputeChecksum over one byte gives its complement, e.g. 0x21 becomes 0xDE, the
			// check byte a single command needs.
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("Go failed.");

			/* Send address */
			var addressBuf = new byte[5];
			// Address goes most significant byte first, e.g. 0x08000000 as 08 00 00 00.
			addressBuf[0] = (byte)((address >> 24) & 0xFF);
			addressBuf[1] = (byte)((address >> 16) & 0xFF);
			addressBuf[2] = (byte)((address >> 8) & 0xFF);
			addressBuf[3] = (byte)(address & 0xFF);
			// Inverting ComputeChecksum cancels its 0xFF seed, leaving the plain XOR of the four
			// address bytes; for 0x08000000 that is 0x08.
			addressBuf[4] = (byte)~ComputeChecksum(addressBuf, 0, 4);
			m_serialPortStream.Write(addressBuf, 0, addressBuf.Length);
			// The second ACK confirms the address was accepted.
			if (!GetAck())
				throw new StBootloaderException("Go failed.");
		}

		/// <summary>
		/// Initializes the bootloader.
		/// </summary>
		public void Initialize()
		{
			Log(MethodBase.GetCurrentMethod().Name);

			Log($"Set baud rate: {BaudRate}");
			// BaudRate must be set before this call; changing it later has no effect until
			// Initialize runs again.
			m_serialPortStream.SetBaudRate(BaudRate);

			var serialLineControl = new SerialPortStream.SerialLineControl
			{
				Parity = SerialPortStream.Parity.Even, 
				StopBits = SerialPortStream.StopBits.One,
				WordLength = 8
			};
			Log("Set line control: 8-e-1");
			m_serialPortStream.SetSerialLineControl(serialLineControl);

			// Reads are bounded by a constant 5000 timeout regardless of length; write timeouts
			// are left at zero.
			var serialTimeouts = new SerialPortStream.SerialTimeouts
				{
					ReadIntervalTimeout = 0,
					ReadTotalTimeoutConstant = 5000, 
					ReadTotalTimeoutMultiplier = 0,
					WriteTotalTimeoutMultiplier = 0, 
					WriteTotalTimeoutConstant = 0
				};
			m_serialPortStream.SetSerialTimeouts(serialTimeouts);

			Log("Flush");
			m_serialPortStream.Flush();

			// Order matters: Init must be acknowledged before any other command, and Get must run
			// before GetId because GetId checks the list Get fills.
			Init();
			Get();
			if (m_commands.Contains(Commands.GetId))
				GetId();
		}

		/// <summary>
		/// Cleans up resources allocated by the bootloader class.
		/// </summary>
		public void Cleanup()
		{
			// Only the log writer is closed; the serial port passed to the constructor is left
			// open. Later Log calls fail inside its catch.
			m_logStreamWriter?.Close();
		}

		/// <summary>
		/// Reads memory from the device.
		/// </summary>
		/// <param name="address">The address to begin reading.</param>
		/// <param name="data">The buffer to store the memory.</param>
		/// <param name="offset">The offset into the buffer to begin storing data.</param>
		/// <param name="length">The amount of data to read.</param>
		public void ReadMemory(uint address, byte[] data, int offset, int length)
		{
			Log(MethodBase.GetCurrentMethod().Name);

			m_serialPortStream.Flush();

			var cmdBuf = new byte[2];
			if (!m_commands.Contains(Commands.ReadMemory))
				throw new StBootloaderException("Unsupported command (ReadMemory)");

			/* Send ReadMemory command */
			cmdBuf[0] = (byte)Commands.ReadMemory;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			
			if (!GetAck())
				throw new StBootloaderException("ReadMemory failed.");

			/* Send address */
			var addressBuf = new byte[5];
			addressBuf[0] = (byte)((address >> 24) & 0xFF);
			addressBuf[1] = (byte)((address >> 16) & 0xFF);
			addressBuf[2] = (byte)((address >> 8) & 0xFF);
			addressBuf[3] = (byte)(address & 0xFF);
			addressBuf[4] = (byte)~ComputeChecksum(addressBuf, 0, 4);
			LogData("txAddress", addressBuf);
			m_serialPortStream.Write(addressBuf, 0, addressBuf.Length);

			if (!GetAck())
				throw new StBootloaderException("ReadMemory failed.");

			/* Send number of bytes to read */
			var numBytesBuf = new byte[2];
			// The device takes the byte count minus one, so length is expected in 1 to 256; 32
			// goes out as 0x1F with check byte 0xE0.
			numBytesBuf[0] = (byte)(length - 1);
			numBytesBuf[1] = ComputeChecksum(numBytesBuf, 0, 1);
			LogData("txNumBytes", numBytesBuf);
			m_serialPortStream.Write(numBytesBuf, 0, numBytesBuf.Length);

			if (!GetAck())
				throw new StBootloaderException("ReadMemory failed.");

			Log($"Reading {length} bytes");

			int bytesRead = 0;
			int chunk;
			// Read may return fewer bytes than asked, so the loop requests the remainder at the
			// next offset until length is reached or a read returns nothing.
			while (bytesRead < length && (chunk = m_serialPortStream.Read(data, offset + bytesRead, length - bytesRead)) > 0)
				bytesRead += chunk;

			Log($"Read {bytesRead} bytes");

			// Line error status is logged before the length check so a short read leaves a trace
			// of its cause.
			m_serialPortStream.GetSerialCommStatus(out SerialPortStream.SerialStatus status);
			Log($"Errors: {status.Errors}");

			// A short read is an error, though data may already hold the bytes that did arrive.
			if (bytesRead != length)
				throw new StBootloaderException("ReadMemory failed.");
		}

		/// <summary>
		/// Writes memory to the device.
		/// </summary>
		/// <param name="address">The address that will be written.</param>
		/// <param name="data">The memory buffer.</param>
		/// <param name="offset">The memory buffer offset.</param>
		/// <param name="length">The length to be written.</param>
		public void WriteMemory(uint address, byte[] data, int offset, int length)
		{
			Log(MethodBase.GetCurrentMethod().Name);

			var cmdBuf = new byte[2];
			if (!m_commands.Contains(Commands.WriteMemory))
				throw new StBootloaderException("Unsupported command (WriteMemory)");

			/* Send WriteMemory command */
			cmdBuf[0] = (byte)Commands.WriteMemory;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);

			if (!GetAck())
				throw new StBootloaderException("WriteMemory failed.");

			/* Send start address */
			var memAddressBuf = new byte[5];
            memAddressBuf[0] = (byte)((address >> 24) & 0xFF);
			memAddressBuf[1] = (byte)((address >> 16) & 0xFF);
            memAddressBuf[2] = (byte)((address >> 8) & 0xFF);
			memAddressBuf[3] = (byte)(address & 0xFF);
			memAddressBuf[4] = (byte)~ComputeChecksum(memAddressBuf, 0, 4);
			LogData("txAddress", memAddressBuf);
			m_serialPortStream.Write(memAddressBuf, 0, memAddressBuf.Length);

			if (!GetAck())
				throw new StBootloaderException("WriteMemory failed.");

			/* Send number of bytes to be written */
			var lenBuf = new byte[1];
			// Count minus one again, but with no check byte of its own: it is folded into the
			// final checksum after the data.
			lenBuf[0] = (byte)(length - 1);
			LogData("txNumBytes", lenBuf);
			m_serialPortStream.Write(lenBuf, 0, lenBuf.Length);

			Log($"Transmit {length} bytes");

			// The whole block goes out in one write, with no ACK between count and data.
			m_serialPortStream.Write(data, offset, length);

			/* Send checksum */
			var chkBuf = new byte[1];
			// Inverting cancels the 0xFF seed, so the byte sent is the XOR of the count byte and
			// every data byte; for data 01 02 the count is 0x01 and the check is 0x01 ^ 0x01 ^
			// 0x02 = 0x02.
			chkBuf[0] = (byte)~(ComputeChecksum(data, offset, length) ^ lenBuf[0]);
			LogData("txChecksum", chkBuf);
			m_serialPortStream.Write(chkBuf, 0, chkBuf.Length);
			
			if (!GetAck())
				throw new StBootloaderException("WriteMemory failed.");

		}

		private void InitializeLogging()
		{
			Log("");
			Log("---------------------------------------------------------------------");
			Log("");
		}

		private void Log(string message)
		{
			if (!m_loggingEnabled)
				return;

			// Exceptions from writing are swallowed so a logging failure, including one after
			// Cleanup closed the writer, never interrupts a bootloader exchange.
			try
			{
				// The round-trip "o" format keeps fractional seconds, so closely spaced frames can
				// be told apart.
				m_logStreamWriter?.WriteLine("[" + DateTime.Now.ToString("o") + "]: " + message);
			}
			catch (Exception)
			{
			}
		}

		private void LogData(string message, IReadOnlyList<byte> data)
		{
			LogData(message, data, data.Count);
		}

		private void LogData(string message, IReadOnlyList<byte> data, int size)
		{
			if (!m_loggingEnabled)
				return;

			// Clamped so a size larger than the buffer cannot index past its end.
			if (size > data.Count)
				size = data.Count;

			var str = "[" + message + "] ";
			// Each byte becomes two lowercase hex digits and a space, e.g. 0x7F logs as "7f ".
			for (var i = 0; i < size; i++)
				str += string.Format("{0:x02} ", data[i]);

			Log(str);
		}

		private bool GetAck()
		{
			Log(MethodBase.GetCurrentMethod().Name);

			// Only one byte is read into this buffer, so the remaining bytes stay zero.
			var ackBuf = new byte[1024];
			var count = m_serialPortStream.Read(ackBuf, 0, 1);
			// Logs only the bytes actually read.
			LogData("rxAck", ackBuf, count);

			// No byte means the read timed out; that throws rather than returning false, so a
			// false result always means an explicit NACK.
			if (count == 0)
				throw new StBootloaderException("Read timeout. Expecting ACK or NACK.");
			// Contains scans the whole buffer, but only the first byte can be nonzero, so that
			// byte decides; Ack is tested before Nack.
			if (ackBuf.Contains((byte)Responses.Ack))
				return true;
			if (ackBuf.Contains((byte)Responses.Nack))
				return false;

			// Any other byte is reported in hex.
			throw new StBootloaderException(string.Format("Bad response. Expecting ACK or NACK. Got 0x{0:x02}", ackBuf[0]));
		}

		private static byte ComputeChecksum(IReadOnlyList<byte> data, int offset, int count)
		{
			// Seeding with 0xFF makes the result the complement of the XOR of the bytes; callers
			// that need the plain XOR invert it.
			byte chk = 0xFF;
			for (var i = offset; i < (count + offset); i++)
				chk = (byte)(chk ^ data[i]);
			return chk;
		}

		private void EraseMemory(uint pageNumber)
		{
			Log(MethodBase.GetCurrentMethod().Name);

			/* Send EraseMemory command */
			var cmdBuf = new byte[2];
			cmdBuf[0] = (byte)Commands.EraseMemory;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("EraseMemory failed.");

			// A single page sends a zero count byte, the low eight bits of the page number, and
			// their XOR; page 5 sends 00 05 05. The global case sends FF 00 instead.
			var erasePageNumberBuf = !(pageNumber == GlobalErasePage) ? new byte[] { 0x00, (byte)pageNumber, (byte)~(ComputeChecksum(new byte[] { 0x00, (byte)pageNumber }, 0, 2)) } : new byte[] { 0xFF, 0x00 };
			LogData("txPageNumber", erasePageNumberBuf);
			m_serialPortStream.Write(erasePageNumberBuf, 0, erasePageNumberBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("EraseMemory failed.");
		}

		private void ExtendedEraseMemory(uint pageNumber)
		{
			Log(MethodBase.GetCurrentMethod().Name);

			/* Send EraseMemory command */
			var cmdBuf = new byte[2];
			cmdBuf[0] = (byte)Commands.ExtendedEraseMemory;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("ExtendedEraseMemory failed.");

			// Same scheme with two-byte count and page fields, the page big-endian; page 0x0102
			// sends 00 00 01 02 03, the last byte being the XOR of the four before it. The global
			// case sends FF FF 00.
			var erasePageNumberBuf = !(pageNumber == GlobalErasePage) ? new byte[] { 0x00, 0x00, (byte)((pageNumber >> 8) & 0xFF), (byte)(pageNumber & 0xFF), (byte)~(ComputeChecksum(new byte[] { 0x00, 0x00, (byte)((pageNumber >> 8) & 0xFF), (byte)(pageNumber & 0xFF) }, 0, 4)) } : new byte[] { 0xFF, 0xFF, 0x00 };
			LogData("txPageNumber", erasePageNumberBuf);
			m_serialPortStream.Write(erasePageNumberBuf, 0, erasePageNumberBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("ExtendedEraseMemory failed.");
		}

		private void Get()
		{
			Log(MethodBase.GetCurrentMethod().Name);

			/* Send Get command */
			var cmdBuf = new byte[2];
			cmdBuf[0] = (byte)Commands.Get;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("Get failed.");

			/* Read the number of bytes in the rest of the message. */
			var numBytesBuf = new byte[1];
			var count = m_serialPortStream.Read(numBytesBuf, 0, numBytesBuf.Length);
			LogData("rxNumBytes", numBytesBuf, count);
			// The device sends the count minus one; exactly 12 bytes are required: one version
			// byte and eleven command codes.
			var numBytes = numBytesBuf[0] + 1;
			if (numBytes != 12)
				throw new StBootloaderException("Get: Invalid length");

			/* Read the version and command list. */
			var versionAndCmdListBuf = new byte[numBytes];
			m_serialPortStream.Read(versionAndCmdListBuf, 0, versionAndCmdListBuf.Length);
			LogData("rxVersionAndCommands", versionAndCmdListBuf);
			
			// The version byte splits into nibbles, e.g. 0x31 becomes "3.1".
			BootloaderVersion = (versionAndCmdListBuf[0] >> 4) + "." + (versionAndCmdListBuf[0] & 0x0F);

			/* Record commands */
			m_commands = new List<Commands>();
			// Index 0 is the version, so command codes start at 1. Each byte is cast to Commands
			// unchecked, so codes absent from the enum are kept too.
			for (var i = 1; i < numBytes; i++)
				m_commands.Add((Commands)versionAndCmdListBuf[i]);

			// The reply ends with its own ACK, which must be consumed before the next command.
			if (!GetAck())
				throw new StBootloaderException("Get failed.");
		}

		private void GetId()
		{
			Log(MethodBase.GetCurrentMethod().Name);

			var cmdBuf = new byte[2];
			if (!m_commands.Contains(Commands.GetId))
				throw new StBootloaderException("Unsupported command (GetId)");

			/* Send GetId command */
			cmdBuf[0] = (byte)Commands.GetId;
			cmdBuf[1] = ComputeChecksum(cmdBuf, 0, 1);
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("GetId failed.");

			/* Read the number of bytes in the rest of the message. */
			var numBytesBuf = new byte[1];
			m_serialPortStream.Read(numBytesBuf, 0, numBytesBuf.Length);
			LogData("rxNumBytes", numBytesBuf);
			// Exactly two ID bytes are accepted.
			var numBytes = numBytesBuf[0] + 1;
			if (numBytes != 2)
				throw new StBootloaderException("GetId: Invalid length");

			/* Read the id. */
			var prodIdBuf = new byte[numBytes];
			m_serialPortStream.Read(prodIdBuf, 0, prodIdBuf.Length);
			LogData("rxProductId", prodIdBuf);
			// Big-endian: bytes 04 11 give 0x0411.
			ProductId = (ushort)((prodIdBuf[0] << 8) | prodIdBuf[1]);

			if (!GetAck())
				throw new StBootloaderException("GetId failed.");
		}

		private void Init()
		{
			Log(MethodBase.GetCurrentMethod().Name);

			/* Send INIT command */
			var cmdBuf = new byte[1] { (byte)Commands.Init };
			LogData("txCommand", cmdBuf);
			m_serialPortStream.Write(cmdBuf, 0, cmdBuf.Length);
			if (!GetAck())
				throw new StBootloaderException("Init failed.");
		}
	}
}
