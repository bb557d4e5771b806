/*
 * Extension methods that write and read arrays, dates, time spans, GUIDs and token types as
 * binary, with a matching reader for each writer. Every array writer on SerializerBinaryWriter
 * emits a count through WriteEncoded and then each element in order. The matching reader must
 * consume the same layout in the same order. Byte arrays also have a second format with a fixed
 * four-byte Int32 count, and the two are not interchangeable. Readers compare a decoded count with
 * the bytes left in a seekable stream: EnsureAvailable throws before allocating, while
 * LimitToAvailable shrinks the count so the read comes back short instead; non-seekable streams
 * skip both checks.
 */
using System;
using System.IO;
using Lantedor.Serialization.Core;

namespace Lantedor.Serialization
{
    public static class Extentions
    {
        /// <summary>
        /// Layout is the encoded count followed by each string as written by the writer's string
        /// overload; a null array throws on Length before anything is written.
        /// </summary>
        public static void Write(this SerializerBinaryWriter writer, string[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static string[] ReadStringArray(this SerializerBinaryReader reader)
        {
            // EnsureAvailable compares the element count with the bytes left, so it only rejects
            // counts that could not fit even at one byte per element. A decoded value above
            // int.MaxValue turns negative in the cast, passes the check, and then makes the array
            // allocation throw OverflowException.
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new string[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadString();
            return array;
        }

        /// <summary>
        /// Packs ticks and kind into one ulong: ticks shifted left two bits, kind in the low two
        /// bits (Utc 0, Unspecified 1, Local 2). The largest DateTime tick count is below 2^62, so
        /// the shift loses no bits.
        /// </summary>
        public static void Write(this BinaryWriter writer, DateTime value)
        {
            ulong dateData;
            ulong kind;
            switch (value.Kind)
            {
                case DateTimeKind.Unspecified:
                    kind = 1;
                    dateData = (ulong) value.Ticks;
                    break;
                case DateTimeKind.Local:
                    // Always convert to UTC 
                    kind = 2;
                    // Local values are stored as UTC ticks, so the written value keeps the same
                    // instant rather than the writer's clock reading.
                    dateData = (ulong) value.ToUniversalTime().Ticks;
                    break;
                case DateTimeKind.Utc:
                    kind = 0;
                    dateData = (ulong) value.Ticks;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Example: UTC ticks 10 give 10 << 2 | 0 = 40; a local time whose UTC ticks are 10
            // gives 42.
            var ulongValue = dateData << 2 | kind;
            writer.Write(ulongValue);
        }

        public static DateTime ReadDateTime(this BinaryReader reader)
        {
            var ulongValue = reader.ReadUInt64();
            var dateData = ulongValue >> 2;
            // Reverses the packing: 42 gives dateData 42 >> 2 = 10 and kind 42 & 3 = 2, so ticks
            // 10 are read as UTC and then converted to local.
            var kind = ulongValue & 3;

            switch (kind)
            {
                case 0:
                    return new DateTime((long) dateData, DateTimeKind.Utc);
                case 1:
                    return new DateTime((long) dateData, DateTimeKind.Unspecified);
                case 2:
                    // The result is in the reading machine's time zone, so its clock time differs
                    // from the writer's when the two zones differ.
                    return new DateTime((long) dateData, DateTimeKind.Utc).ToLocalTime();
            }

            // The writer never produces kind 3, so this is reached only when the eight bytes were
            // not written by Write(DateTime).
            throw new ArgumentOutOfRangeException();
        }

        public static void WriteByteArray(this SerializerBinaryWriter writer, byte[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            writer.Write(array);
        }

        /// <summary>
        /// Overload resolution prefers the more specific receiver, so a variable typed
        /// SerializerBinaryReader calls this encoded-count version and one typed BinaryReader calls
        /// the Int32-count version below; the static type must match the writer used.
        /// </summary>
        public static byte[] ReadByteArray(this SerializerBinaryReader reader)
        {
            var size = (int) reader.ReadEncodedUInt32();
            // Capping the request at the remaining bytes keeps a corrupt size from allocating a
            // buffer larger than the data left; the result may be shorter than the stored size.
            return reader.ReadBytes(LimitToAvailable(reader, size));
        }

        /// <summary>
        /// Layout is a one-byte flag, then, for a non-null array, a four-byte Int32 count and the
        /// bytes; null writes only the false flag. Example: {7, 8} becomes true, 2, 7, 8 in seven
        /// bytes.
        /// </summary>
        public static void WriteNullableByteArray(this BinaryWriter writer, byte[] array)
        {
            if (array != null)
            {
                writer.Write(true);
                writer.Write(array.Length);
                writer.Write(array);
            }
            else
            {
                writer.Write(false);
            }
        }

        public static byte[] ReadNullableArray(this BinaryReader reader)
        {
            // False returns null without reading further, which keeps null distinct from an empty
            // array.
            var hasValue = reader.ReadBoolean();
            if (hasValue)
            {
                var size = reader.ReadInt32();
                return reader.ReadBytes(LimitToAvailable(reader, size));
            }

            return null;
        }

        /// <summary>
        /// Same shape as the encoded writer above but with a fixed four-byte Int32 count, so data
        /// written here must be read with the BinaryReader ReadByteArray.
        /// </summary>
        public static void WriteByteArray(this BinaryWriter writer, byte[] array)
        {
            writer.Write(array.Length);
            writer.Write(array);
        }

        public static byte[] ReadByteArray(this BinaryReader reader)
        {
            var size = reader.ReadInt32();
            return reader.ReadBytes(LimitToAvailable(reader, size));
        }

        /// <summary>
        /// Each element goes through the sbyte overload, one value per element.
        /// </summary>
        public static void WriteSByteArray(this SerializerBinaryWriter writer, sbyte[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static sbyte[] ReadSByteArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new sbyte[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadSByte();
            return array;
        }

        /// <summary>
        /// The count is in characters while the characters are written in the writer's text
        /// encoding, so one character may take more than one byte.
        /// </summary>
        public static void WriteCharArray(this SerializerBinaryWriter writer, char[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            writer.Write(array);
        }

        public static char[] ReadCharArray(this SerializerBinaryReader reader)
        {
            var length = (int) reader.ReadEncodedUInt32();
            // Capping by remaining bytes is only an upper bound for multi-byte characters;
            // ReadChars may still return fewer characters when the stream ends.
            return reader.ReadChars(LimitToAvailable(reader, length));
        }

        public static void Write(this SerializerBinaryWriter writer, bool[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static bool[] ReadBooleanArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new bool[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadBoolean();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, short[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        /// <summary>
        /// Like the other typed array readers, the count is checked before allocation and elements
        /// are read back in the order they were written.
        /// </summary>
        public static short[] ReadInt16Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new short[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadInt16();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, int[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static int[] ReadInt32Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new int[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadInt32();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, long[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static long[] ReadInt64Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new long[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadInt64();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, ushort[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static ushort[] ReadUInt16Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new ushort[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadUInt16();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, uint[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static uint[] ReadUInt32Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new uint[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadUInt32();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, ulong[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static ulong[] ReadUInt64Array(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new ulong[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadUInt64();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, float[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static float[] ReadSingleArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new float[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadSingle();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, double[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        /// <summary>
        /// Pairs with ReadDecimalArray further down, which reads the same count-then-elements
        /// layout.
        /// </summary>
        public static void Write(this SerializerBinaryWriter writer, decimal[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static double[] ReadDoubleArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new double[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadDouble();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, DateTime[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static DateTime[] ReadDateTimeArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new DateTime[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadDateTime();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, TimeSpan[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static TimeSpan[] ReadTimeSpanArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new TimeSpan[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadTimeSpan();
            return array;
        }

        public static void Write(this SerializerBinaryWriter writer, Guid[] array)
        {
            writer.WriteEncoded((uint) array.Length);
            for (var i = 0; i < array.Length; i++)
                writer.Write(array[i]);
        }

        public static Guid[] ReadGuidArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new Guid[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadGuid();
            return array;
        }

        public static decimal[] ReadDecimalArray(this SerializerBinaryReader reader)
        {
            var length = EnsureAvailable(reader, (int) reader.ReadEncodedUInt32());
            var array = new decimal[length];
            for (var i = 0; i < length; i++)
                array[i] = reader.ReadDecimal();
            return array;
        }

        /// <summary>
        /// Stored as a single byte, so only values that fit in a byte survive the round trip.
        /// </summary>
        public static void Write(this BinaryWriter writer, TokenTypes value)
        {
            writer.Write((byte)value);
        }

        public static TokenTypes ReadTokenType(this BinaryReader reader)
        {
            // Any byte is cast back without checking that it names a defined member.
            return (TokenTypes)reader.ReadByte();
        }

        /// <summary>
        /// Only the tick count is stored; TimeSpan has no kind, so FromTicks restores the exact
        /// value.
        /// </summary>
        public static void Write(this SerializerBinaryWriter writer, TimeSpan value)
        { 
           writer.Write(value.Ticks); 
        }

        public static TimeSpan ReadTimeSpan(this SerializerBinaryReader reader)
        {
            var ticks = reader.ReadInt64();
            return TimeSpan.FromTicks(ticks); 
        }

        public static void Write(this BinaryWriter writer, Guid value)
        {
            // ToByteArray yields 16 bytes with no length prefix, matching the fixed 16-byte read
            // in ReadGuid.
            writer.Write(value.ToByteArray());
        }

        public static Guid ReadGuid(this BinaryReader reader)
        {
            // At end of stream ReadBytes returns fewer than 16 bytes, and the Guid constructor
            // then throws ArgumentException.
            var data = reader.ReadBytes(16);
            return new Guid(data);
        }

        /// <summary>
        /// Throws EndOfStreamException when a positive count exceeds the bytes from Position to
        /// Length. Example: Length 100 and Position 96 leave 4, so a count of 5 throws and 4
        /// passes. Zero and negative counts, a null stream and a non-seekable stream return the
        /// count unchecked.
        /// </summary>
        private static int EnsureAvailable(BinaryReader reader, int length)
        {
            var stream = reader.BaseStream;
            if (length > 0 && stream != null && stream.CanSeek && length > stream.Length - stream.Position)
                throw new EndOfStreamException();
            return length;
        }

        /// <summary>
        /// Returns count, lowered to the remaining bytes when a seekable stream has fewer left.
        /// Example: Length 120, Position 90 and count 100 give 30. Math.Max returns 0 when Position
        /// is past Length. Negative counts pass through, and ReadBytes or ReadChars then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static int LimitToAvailable(BinaryReader reader, int count)
        {
            var stream = reader.BaseStream;
            if (count > 0 && stream != null && stream.CanSeek)
            {
                var remaining = stream.Length - stream.Position;
                if (count > remaining)
                    return (int) Math.Max(remaining, 0);
            }
            return count;
        }
    }
}
