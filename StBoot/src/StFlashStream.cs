/*
 * Exposes STM32 flash as a seekable Stream, turning Position-based reads, writes and sector erases
 * into bootloader calls at m_startAddress plus Position. Open must be called first, since Go,
 * Erase, Write and the version and id getters throw until it has run. Length starts as the sum of
 * the sector sizes, and SetLength can change it. Read and Write split their data into chunks of at
 * most MaxReadWriteSize bytes.
 */
namespace StBoot
{
	using System;
	using System.IO;
	using System.Linq;

	public class StFlashStream : Stream
	{
		private readonly uint m_startAddress;
		private readonly StBootloader m_stBootloader;
		/// <summary>
		/// Set only by Open; checked by every member that talks to the bootloader except Read.
		/// </summary>
		private bool m_isInitialized;
		/// <summary>
		/// Caps how far Read reads and how far Erase may reach.
		/// </summary>
		private long m_length;

		public override long Length => m_length;
		public override long Position { get; set; }
		public override bool CanRead { get; } = true;
		public override bool CanSeek { get; } = true;
		public override bool CanWrite { get; } = true;

		public StFlashStream(StBootloader stBootloader, uint address)
		{
			m_stBootloader = stBootloader;
			m_startAddress = address;
			m_length = StBootloader.Stm32F2SectorSize.Sum();
		}

		public void Go(uint address)
		{
			if (!m_isInitialized)
				throw new StBootloaderException("Bootloader not yet initialized");

			m_stBootloader.Go(address);
		}

		public void Erase(int count)
		{
			if (!m_isInitialized)
				throw new StBootloaderException("Bootloader not yet initialized");

			if (count > Length)
				throw new ArgumentException("The count is greater than the buffer length.");
			if (count < 0)
				throw new ArgumentOutOfRangeException();
			if (Position + count > Length)
				throw new ArgumentOutOfRangeException(nameof(count), "Count goes beyond size of flash");

			// Finds the sector holding Position by subtracting sector sizes until the rest goes
			// negative; with two 16384-byte first sectors, Position 20000 leaves 3616 and then
			// goes negative, so page 1.
			var position = (int)Position;
			uint pageNumber = 0;
			foreach (var len in StBootloader.Stm32F2SectorSize)
			{
				position -= len;
				if (position < 0)
					break;
				pageNumber++;
			}
			if (position > 0)
				throw new ArgumentOutOfRangeException(nameof(count), "The position is beyond the size of any STM32F flash");

			// Erases whole sectors from that one onward, counting each full sector size against
			// count; from page 1 with 16384-byte sectors, count 20000 erases pages 1 and 2.
			var remainder = count;
			while (remainder > 0)
			{
				m_stBootloader.ErasePage(pageNumber);
				remainder -= StBootloader.Stm32F2SectorSize[pageNumber++];
			}
		}

		public override void Flush()
		{
		}

		public string GetBootloaderVersion()
		{
			if (!m_isInitialized)
				throw new StBootloaderException("Bootloader not yet initialized");

			return m_stBootloader.BootloaderVersion;
		}

		public ushort GetProductId()
		{
			if (!m_isInitialized)
				throw new StBootloaderException("Bootloader not yet initialized");

			return m_stBootloader.ProductId;
		}

		/// <summary>
		/// Must be called before the gated members, because it sets m_isInitialized after the
		/// bootloader's Initialize returns.
		/// </summary>
		public void Open()
		{
			m_stBootloader.Initialize();
			m_isInitialized = true;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if ((offset + count) > buffer.Length)
				throw new ArgumentException("The sum of offset and count is greater than the buffer length.");
			if (offset < 0 || count < 0)
				throw new ArgumentOutOfRangeException();
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer), "buffer is null.");

			// Limits the read to the bytes left before Length, and to zero once Position is at or
			// past Length, so the return value can be smaller than count.
			var remainder = (int)Math.Min(count, Math.Max(0L, Length - Position));
			var currOffset = offset;
			var totalBytesRead = 0;
			while (remainder > 0)
			{
				// Chunks are sized like the writes; if MaxReadWriteSize were 256, a 600-byte read
				// would be done as 256, 256 and 88.
				var numBytesToRead = remainder > StBootloader.MaxReadWriteSize ? StBootloader.MaxReadWriteSize : remainder;
				// Position moves after each chunk, so each chunk goes to the next address.
				var currAddress = m_startAddress + (uint)Position;
				m_stBootloader.ReadMemory(currAddress, buffer, currOffset, numBytesToRead);
				Position += numBytesToRead;
				currOffset += numBytesToRead;
				remainder -= numBytesToRead;
				totalBytesRead += numBytesToRead;
			}

			return totalBytesRead;
		}

		/// <summary>
		/// Only sets Position, without bounds checks; from End it is Length plus offset, so a
		/// negative offset counts back from Length.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
					Position = offset;
					break;
				case SeekOrigin.Current:
					Position += offset;
					break;
				case SeekOrigin.End:
					Position = Length + offset;
					break;
			}

			return Position;
		}

		public override void SetLength(long value)
		{
			m_length = value;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!m_isInitialized)
				throw new StBootloaderException("Bootloader not yet initialized");

			if ((offset + count) > buffer.Length)
				throw new ArgumentException("The sum of offset and count is greater than the buffer length.");
			if (offset < 0 || count < 0)
				throw new ArgumentOutOfRangeException();
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer), "buffer is null.");

			var remainder = count;
			var currOffset = offset;
			while (remainder > 0) 
			{
				// Unlike Read, the count here is not limited by Length; each chunk goes to
				// m_startAddress plus the current Position.
				var numBytesToWrite = remainder > StBootloader.MaxReadWriteSize ? StBootloader.MaxReadWriteSize : remainder;
				var currAddress = m_startAddress + (uint)Position;
				m_stBootloader.WriteMemory(currAddress, buffer, currOffset, numBytesToWrite);
				Position = Position + numBytesToWrite;
				remainder -= numBytesToWrite;
				currOffset += numBytesToWrite;
			}
		}
	}
}
