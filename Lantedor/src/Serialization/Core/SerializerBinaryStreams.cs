/*
 * The binary writer and reader of the serializer: BinaryWriter/BinaryReader over the serialization
 * stream (left open), plus 7-bit encoded unsigned integers, tokens, DateTime/TimeSpan/Guid and
 * length-prefixed arrays of primitives.
 */
using System;
using System.IO;
using System.Text;

namespace Lantedor.Serialization.Core
{
    public class SerializerBinaryWriter : BinaryWriter
    {
        public SerializerBinaryWriter(Stream output)
            : base(output, Encoding.UTF8, true)
        {
        }

        /// <summary>
        /// Writes the value 7 bits a byte, lowest first; the high bit of a byte tells another follows.
        /// </summary>
        public void WriteEncoded(uint value)
        {
            while (value >= 0x80)
            {
                Write((byte)(value | 0x80));
                value >>= 7;
            }

            Write((byte)value);
        }

        /// <summary>
        /// Writes the value in the encoded form padded to exactly 5 bytes, so that it can be
        /// written over a place kept for it; ReadEncodedUInt32 reads it back.
        /// </summary>
        public void WriteEncodedOver5Bytes(uint value)
        {
            for (var i = 0; i < 4; i++)
            {
                Write((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }

            Write((byte)value);
        }

        public void Write(TokenTypes token)
        {
            Write((byte)token);
        }

        public void Write(DateTime value)
        {
            Write(value.ToBinary());
        }

        public void Write(TimeSpan value)
        {
            Write(value.Ticks);
        }

        public void Write(Guid value)
        {
            Write(value.ToByteArray());
        }

        public void WriteByteArray(byte[] values)
        {
            WriteEncoded((uint)values.Length);
            Write(values);
        }

        public void WriteSByteArray(sbyte[] values)
        {
            WriteEncoded((uint)values.Length);
            foreach (var value in values) Write(value);
        }

        public void WriteCharArray(char[] values)
        {
            WriteEncoded((uint)values.Length);
            foreach (var value in values) Write(value);
        }

        public void Write(bool[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(short[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(int[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(long[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(ushort[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(uint[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(ulong[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(float[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(double[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(decimal[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(DateTime[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(TimeSpan[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
        public void Write(Guid[] values) { WriteEncoded((uint)values.Length); foreach (var value in values) Write(value); }
    }

    public class SerializerBinaryReader : BinaryReader
    {
        public SerializerBinaryReader(Stream input)
            : base(input, Encoding.UTF8, true)
        {
        }

        public uint ReadEncodedUInt32()
        {
            uint value = 0;
            var shift = 0;
            byte current;
            do
            {
                if (shift > 28)
                {
                    throw new FormatException("Invalid encoded integer.");
                }

                current = ReadByte();
                value |= (uint)(current & 0x7F) << shift;
                shift += 7;
            }
            while ((current & 0x80) != 0);

            return value;
        }

        public TokenTypes ReadTokenType()
        {
            return (TokenTypes)ReadByte();
        }

        public DateTime ReadDateTime()
        {
            return DateTime.FromBinary(ReadInt64());
        }

        public TimeSpan ReadTimeSpan()
        {
            return TimeSpan.FromTicks(ReadInt64());
        }

        public Guid ReadGuid()
        {
            return new Guid(ReadBytes(16));
        }

        public byte[] ReadByteArray()
        {
            return ReadBytes((int)ReadEncodedUInt32());
        }

        public sbyte[] ReadSByteArray() { return ReadArray(ReadSByte); }
        public char[] ReadCharArray() { return ReadArray(ReadChar); }
        public bool[] ReadBooleanArray() { return ReadArray(ReadBoolean); }
        public short[] ReadInt16Array() { return ReadArray(ReadInt16); }
        public int[] ReadInt32Array() { return ReadArray(ReadInt32); }
        public long[] ReadInt64Array() { return ReadArray(ReadInt64); }
        public ushort[] ReadUInt16Array() { return ReadArray(ReadUInt16); }
        public uint[] ReadUInt32Array() { return ReadArray(ReadUInt32); }
        public ulong[] ReadUInt64Array() { return ReadArray(ReadUInt64); }
        public float[] ReadSingleArray() { return ReadArray(ReadSingle); }
        public double[] ReadDoubleArray() { return ReadArray(ReadDouble); }
        public decimal[] ReadDecimalArray() { return ReadArray(ReadDecimal); }
        public DateTime[] ReadDateTimeArray() { return ReadArray(ReadDateTime); }
        public TimeSpan[] ReadTimeSpanArray() { return ReadArray(ReadTimeSpan); }
        public Guid[] ReadGuidArray() { return ReadArray(ReadGuid); }

        private T[] ReadArray<T>(Func<T> readItem)
        {
            var result = new T[ReadEncodedUInt32()];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = readItem();
            }

            return result;
        }
    }
}
