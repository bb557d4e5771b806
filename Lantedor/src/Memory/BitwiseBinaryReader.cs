/*
 * Extends BinaryReader so callers can read single bits or bit runs, keeping partially consumed
 * bytes in m_current. While m_current has unread bits, byte-level reads that can be built from
 * bits go through ReadBits and the BitStream conversions, so a value may start mid-byte. The rest
 * throw NotSupportedException. Once those bits are used up, or before any bit read, every override
 * falls back to plain BinaryReader behaviour. Bit reads pull whole bytes straight from BaseStream.
 */
using System;
using System.IO;
using System.Text;

namespace Lantedor.Memory
{
    public class BitwiseBinaryReader : BinaryReader
    {
        public BitwiseBinaryReader(Stream input, Encoding encoding)
            : base(input, encoding)
        {
        }

        public BitwiseBinaryReader(Stream input)
            : base(input)
        {
        }

        /// <summary>
        /// Holds the bytes most recently pulled for bit reading, with its read cursor marking how
        /// many bits are used, or null once they are handed out whole. CanRead on it decides
        /// which path every override takes.
        /// </summary>
        private BitStream m_current;

        public override int Read()
        {
            // Plain reads are only allowed once no bits are pending. Otherwise they would skip the
            // unread rest of the current byte.
            if (m_current == null || !m_current.CanRead)
                return base.Read();

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override int Read(byte[] buffer, int index, int count)
        {
            if (m_current == null || !m_current.CanRead)
                return base.Read(buffer, index, count);

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override int Read(char[] buffer, int index, int count)
        {
            if (m_current == null || !m_current.CanRead)
                return base.Read(buffer, index, count);

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public bool ReadBit()
        {
            // A new byte is fetched only when none is pending or the last one is used up. At end
            // of stream, an EndOfStreamException is thrown.
            if (m_current == null || !m_current.CanRead)
            {
                int next = BaseStream.ReadByte();
                if (next == -1)
                    throw new EndOfStreamException();
                m_current = new BitStream(new[]{(byte)next});
            }

            return m_current.Read();
        }

        public bool ReadBit(bool skipCurrentByte)
        {
            if (skipCurrentByte == false)
                return ReadBit();

            // Throws away any unread bits of the pending byte and starts a fresh byte from the
            // stream.
            m_current = null;

            return ReadBit();
        }

        public BitStream ReadBits(int bitsToRead, bool skipCurrentByte)
        {
            if (skipCurrentByte == false)
                return ReadBits(bitsToRead);

            // Reads whole bytes, rounding the bit count up, and returns the new stream itself.
            // Bits read from the returned stream are therefore also consumed for later ReadBit
            // calls.
            var byteCount = GetByteCount(bitsToRead);
            var buffer = new byte[byteCount];
            BaseStream.ReadBlock(buffer, 0, byteCount);
            m_current = new BitStream(buffer);
            return m_current;
        }

        public BitStream ReadBits(int bitsToRead)
        {
            if (m_current != null)
            {
                var result = new BitStream(bitsToRead);
                // When the request reaches or passes the end of the pending bits, the rest is
                // taken from new bytes. For example, with 8 bits and offset 3, a request for 10
                // takes 5 bits now, reads 1 byte, and takes 5 from it, leaving offset 5 in the new
                // m_current.
                if (m_current.BitOffset + bitsToRead >= m_current.BitCount)
                {
                    int bitsToReadNow = m_current.BitCount - m_current.BitOffset;
                    int bitsToReadLater = bitsToRead - bitsToReadNow;
                    // An exact fit gives 0 later bits. An empty stream then becomes m_current, and
                    // since it can't read, the next call falls back to the base reader.
                    var byteCount = GetByteCount(bitsToReadLater);
                    var buffer = new byte[byteCount];
                    // Reads until the buffer is full, throwing if the stream ends first.
                    BaseStream.ReadBlock(buffer, 0, byteCount);
                    var temp1 = m_current;
                    m_current = new BitStream(buffer);
                    result.CopyFrom(temp1, bitsToReadNow);
                    result.CopyFrom(m_current, bitsToReadLater);
                }
                else
                {
                    result.CopyFrom(m_current, bitsToRead);
                }
                return result;
            }
            else
            {
                var byteCount = GetByteCount(bitsToRead);
                var buffer = new byte[byteCount];
                BaseStream.ReadBlock(buffer, 0, byteCount);
                m_current = new BitStream(buffer);
                BitStream result;
                // A count that isn't a multiple of 8 is copied into a stream of the exact length,
                // leaving the remaining bits pending in m_current. For example, 12 bits read 2
                // bytes and leave 4 bits. A whole-byte count returns the new stream itself and
                // leaves no bits pending.
                if ((bitsToRead % 8) != 0)
                {
                    result = new BitStream(bitsToRead);
                    result.CopyFrom(m_current, bitsToRead);
                }
                else
                {
                    result = m_current;
                    m_current = null;
                }
                return result;
            }
        }

        /// <summary>
        /// Rounds up to whole bytes. For example, 12 bits gives 1 + 1 = 2 bytes, and 16 bits gives
        /// 2.
        /// </summary>
        private static int GetByteCount(int bitCount)
        {
            var div = bitCount / 8;
            return (bitCount % 8) != 0 ? (div + 1) : div;
        }

        public override Boolean ReadBoolean()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadBoolean();

            // While bits are pending, a Boolean is one bit rather than a whole byte.
            return ReadBit();
        }

        public override Byte ReadByte()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadByte();

            // The eight bits are reassembled in read order. For example, with 1100 left of the
            // pending byte and a next byte of 00110101, the result is 11000011, and 0101 stays
            // pending.
            return ReadBits(8).ToByte();
        }

        public override byte[] ReadBytes(int count)
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadBytes(count);

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override Char ReadChar()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadChar();

            return (Char)ReadBits(16).ToInt16();
        }

        public override char[] ReadChars(int count)
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadChars(count);

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override Decimal ReadDecimal()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadDecimal();

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override Double ReadDouble()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadDouble();

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override Int16 ReadInt16()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadInt16();

            // The first eight bits read become byte 0 of the conversion buffer and the next eight
            // become byte 1. ByteBufferHelpers then builds the value from that buffer.
            return ReadBits(16).ToInt16();
        }

        public override Int32 ReadInt32()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadInt32();

            // As with ReadInt16, each successive eight bits read fills the next byte of the buffer
            // before conversion.
            return ReadBits(32).ToInt32();
        }

        public override Int64 ReadInt64()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadInt64();

            return ReadBits(64).ToInt64();
        }

        public override SByte ReadSByte()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadSByte();

            return ReadBits(8).ToSByte();
        }

        public override Single ReadSingle()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadSingle();

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override String ReadString()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadString();

            throw new NotSupportedException("Cannot use this method when mixed with bit reading. Not yet implemented.");
        }

        public override UInt16 ReadUInt16()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadUInt16();

            // The same bit path as ReadInt16, converted as unsigned.
            return ReadBits(16).ToUInt16();
        }

        public override UInt32 ReadUInt32()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadUInt32();

            return ReadBits(32).ToUInt32();
        }

        public override UInt64 ReadUInt64()
        {
            if (m_current == null || !m_current.CanRead)
                return base.ReadUInt64();

            return ReadBits(64).ToUInt64();
        }
    }
}
