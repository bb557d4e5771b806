/*
 * Holds a fixed-length BitArray and reads or writes it one bit at a time, taking each byte from
 * its most significant bit down, so bit order follows the byte order of the source data. Read and
 * Skip move a read cursor, and CopyFrom appends bits at a separate write cursor. Both cursors turn
 * their sequential index into a BitArray position through FindIndex, which keeps per-cursor state
 * and so needs indexes visited in order. The To* conversions ignore both cursors and convert the
 * whole backing storage.
 */
using System;
using System.Collections;
using System.Linq;
using Lantedor.Utils;

namespace Lantedor.Memory
{
    /// <summary>
    /// Represents a stream of bits that one can read from, bit by bit.
    /// </summary>
    public sealed class BitStream
    {
        /// <summary>
        /// The total number of bits.
        /// </summary>
        public int BitCount
        {
            get { return m_bitArray.Length; }
        }

        /// <summary>
        /// Represents the index of the current bit.
        /// </summary>
        internal int BitOffset { get; private set; }

        /// <summary>
        /// True if has more bits left to read.
        /// </summary>
        internal bool CanRead
        {
            // True while the read cursor is below BitCount. Skip and Read move the cursor forward
            // only.
            get { return BitOffset < BitCount; }
        }

        private readonly BitArray m_bitArray;
        private readonly byte[] m_copyBuffer = new byte[64];
        /// <summary>
        /// Both cursors start at BitArray position 7, the top bit of the first byte, and count down
        /// within each byte.
        /// </summary>
        private int m_currentReadByteBitOffset = 7;
        private int m_currentWriteByteBitOffset = 7;
        private int m_writeIndex;

        //// <summary>
        /// Creates a new stream of bits with the input booleans being the bits.
        /// </summary>
        public BitStream(bool[] bits)
        {
            m_bitArray = new BitArray(bits);
        }

        //// <summary>
        /// Creates a new stream of bits with all the bits initialized to zero.
        /// </summary>
        /// <param name="length">The number of bits in the stream</param>
        public BitStream(int length)
        {
            m_bitArray = new BitArray(length);
            // A stream shorter than eight bits has no position 7. For length 3, both cursors start
            // at 2, so indexes 0, 1 and 2 map to positions 2, 1 and 0.
            if (length <= m_currentReadByteBitOffset)
            {
                m_currentReadByteBitOffset = length - 1;
                m_currentWriteByteBitOffset = length - 1;
            }
        }

        //// <summary>
        /// Creates a new stream of bits with the input bytes being the bits
        /// </summary>
        public BitStream(byte[] buffer)
        {
            m_bitArray = new BitArray(buffer);
        }

        //// <summary>
        /// Copy constructor
        /// </summary>
        public BitStream(BitArray bitArray)
        {
            m_bitArray = new BitArray(bitArray);
        }

        //// <summary>
        /// Returns the next bit and advance the position.
        /// </summary>
        public bool Read()
        {
            // The cursor advances before the bit is fetched. Past the end, BitArray.Get throws
            // ArgumentOutOfRangeException.
            int offsetToRead = FindIndex(BitOffset++, ref m_currentReadByteBitOffset);
            return m_bitArray.Get(offsetToRead);
        }

        //// <summary>
        /// Skips a certain number of bits.
        /// </summary>
        public void Skip(int bitCount)
        {
            if (BitOffset + bitCount > BitCount)
                throw new InvalidOperationException("Cannot jump farther than the end of the stream");

            // The read cursor's byte base moves by whole bytes crossed, at most to the last
            // position. For example, from offset 0, Skip(10) sees a distance of 8, adds one byte
            // so the base becomes 15 (11 in a 12-bit stream), and sets BitOffset to 10. The next
            // Read then maps index 10 to 15 - 2 = 13 (9).
            int distanceToByteBoundary = BitOffset == 0 ? 8 : 7 - ((BitOffset - 1) % 8);
            if (bitCount > distanceToByteBoundary)
            {
                int byteCount = ((bitCount - distanceToByteBoundary - 1) / 8) + 1;
                m_currentReadByteBitOffset = Math.Min(m_currentReadByteBitOffset + (byteCount * 8), BitCount - 1);
            }
            BitOffset += bitCount;
        }

        public byte ToByte()
        {
            // CopyTo packs BitArray position 0 into the low bit of byte 0, so the result reflects
            // raw storage, not the read cursor. Streams over 512 bits don't fit the 64-byte
            // buffer, and CopyTo rejects them with an exception.
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return m_copyBuffer[0];
        }

        public Int16 ToInt16()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetInt16(m_copyBuffer, 0);
        }

        public Int32 ToInt32()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetInt32(m_copyBuffer, 0);
        }

        public Int64 ToInt64()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetInt64(m_copyBuffer, 0);
        }

        public sbyte ToSByte()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return (sbyte)m_copyBuffer[0];
        }

        public UInt16 ToUInt16()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetUInt16(m_copyBuffer, 0);
        }

        public UInt32 ToUInt32()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetUInt32(m_copyBuffer, 0);
        }

        public UInt64 ToUInt64()
        {
            m_bitArray.CopyTo(m_copyBuffer, 0);
            return ByteBufferHelpers.GetUInt64(m_copyBuffer, 0);
        }

        internal void CopyFrom(BitStream from, int bitsToCopy)
        {
            while (bitsToCopy-- > 0)
            {
                // Each bit comes from the source's read cursor and goes to this stream's write
                // cursor. Both use MSB-first mapping, so the first copied bit becomes the top bit
                // of byte 0.
                int offsetToWrite = FindIndex(m_writeIndex++, ref m_currentWriteByteBitOffset);
                bool hasBitToCopy = from.Read();
                m_bitArray.Set(offsetToWrite, hasBitToCopy);
            }
        }

        /// <summary>
        /// Turns a sequential index into a BitArray position, moving the base up 8 whenever the
        /// index reaches a byte boundary. Starting from 7, indexes 0..7 give 7..0, then index 8
        /// moves the base to 15 and returns 15, and index 9 returns 14. A last byte shorter than
        /// eight bits gets the last position as its base, as a stream shorter than a byte does:
        /// in a 12-bit stream indexes 8..11 give 11..8. An index past the end is returned as
        /// is, so BitArray rejects it. Skipping a multiple of 8 would leave the base behind.
        /// </summary>
        private int FindIndex(int index, ref int currentByteBitOffset)
        {
            if (index == 0)
                return currentByteBitOffset;

            int indexMod = index % 8;
            if (indexMod == 0)
                currentByteBitOffset = Math.Min(currentByteBitOffset + 8, BitCount - 1);
            return index < BitCount ? currentByteBitOffset - indexMod : index;
        }
    }
}
