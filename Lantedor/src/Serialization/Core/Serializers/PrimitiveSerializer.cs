/*
 * Provides one shared serializer instance for each fixed-layout value type and for each array of
 * those types. Each instance pairs its type with a write delegate and a read delegate.
 * SerializeData and DeserializeData only hand the context's writer or reader to those delegates.
 * The bytes for a value therefore come entirely from its delegate pair, and the read side must
 * consume exactly what the write side produced.
 */
using System;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// This class implements a serializer for primitive types.
    /// </summary>
    internal class PrimitiveSerializer : DataSerializer
    {
        #region Serializers
        /// <summary>
        /// Each write delegate unboxes with an exact-type cast, so the boxed value must be
        /// precisely the registered type. For example, a boxed int passed to Int64Serializer throws
        /// InvalidCastException instead of widening. If a reader does not consume the same bytes
        /// its writer produced, every value after it in the stream is misread.
        /// </summary>
        public static readonly PrimitiveSerializer BooleanSerializer = new PrimitiveSerializer(typeof(bool),
            (writer, value) => writer.Write((Boolean)value),
            (reader) => reader.ReadBoolean()
        );

        public static readonly PrimitiveSerializer ByteSerializer = new PrimitiveSerializer(typeof(byte),
            (writer, value) => writer.Write((Byte)value),
            (reader) => reader.ReadByte()
        );

        public static readonly PrimitiveSerializer SByteSerializer = new PrimitiveSerializer(typeof(sbyte),
            (writer, value) => writer.Write((SByte)value),
            (reader) => reader.ReadSByte()
        );

        public static readonly PrimitiveSerializer Int16Serializer = new PrimitiveSerializer(typeof(short),
            (writer, value) => writer.Write((Int16)value),
            (reader) => reader.ReadInt16()
        );

        public static readonly PrimitiveSerializer Int32Serializer = new PrimitiveSerializer(typeof(int),
            (writer, value) => writer.Write((Int32)value),
            (reader) => reader.ReadInt32()
        );

        public static readonly PrimitiveSerializer Int64Serializer = new PrimitiveSerializer(typeof(long),
            (writer, value) => writer.Write((Int64)value),
            (reader) => reader.ReadInt64()
        );

        public static readonly PrimitiveSerializer UInt16Serializer = new PrimitiveSerializer(typeof(ushort),
            (writer, value) => writer.Write((UInt16)value),
            (reader) => reader.ReadUInt16()
        );

        public static readonly PrimitiveSerializer UInt32Serializer = new PrimitiveSerializer(typeof(uint),
            (writer, value) => writer.Write((UInt32)value),
            (reader) => reader.ReadUInt32()
        );

        public static readonly PrimitiveSerializer UInt64Serializer = new PrimitiveSerializer(typeof(ulong),
            (writer, value) => writer.Write((UInt64)value),
            (reader) => reader.ReadUInt64()
        );

        public static readonly PrimitiveSerializer SingleSerializer = new PrimitiveSerializer(typeof(float),
            (writer, value) => writer.Write((Single)value),
            (reader) => reader.ReadSingle()
        );

        public static readonly PrimitiveSerializer DoubleSerializer = new PrimitiveSerializer(typeof(double),
            (writer, value) => writer.Write((Double)value),
            (reader) => reader.ReadDouble()
        );

        public static readonly PrimitiveSerializer CharSerializer = new PrimitiveSerializer(typeof(char),
            (writer, value) => writer.Write((Char)value),
            (reader) => reader.ReadChar()
        );

        /// <summary>
        /// DateTime, TimeSpan, Guid and Decimal are not CLR primitive types but are handled the
        /// same way. Each has its own writer overload and reader method.
        /// </summary>
        public static readonly PrimitiveSerializer DateTimeSerializer = new PrimitiveSerializer(typeof(DateTime),
            (writer, value) => writer.Write((DateTime)value),
            (reader) => reader.ReadDateTime()
        );

        public static readonly PrimitiveSerializer TimeSpanSerializer = new PrimitiveSerializer(typeof(TimeSpan),
            (writer, value) => writer.Write((TimeSpan)value),
            (reader) => reader.ReadTimeSpan()
        );

        public static readonly PrimitiveSerializer GuidSerializer = new PrimitiveSerializer(typeof(Guid),
            (writer, value) => writer.Write((Guid)value),
            (reader) => reader.ReadGuid()
        );

        public static readonly PrimitiveSerializer DecimalSerializer = new PrimitiveSerializer(typeof(decimal),
            (writer, value) => writer.Write((Decimal)value),
            (reader) => reader.ReadDecimal()
        );

        public static readonly PrimitiveSerializer BooleanArraySerializer = new PrimitiveSerializer(typeof(bool[]),
            (writer, value) => writer.Write((Boolean[])value),
            (reader) => reader.ReadBooleanArray()
        );

        /// <summary>
        /// The byte, sbyte and char arrays are written through the named methods WriteByteArray,
        /// WriteSByteArray and WriteCharArray rather than a Write overload like the other arrays.
        /// Switching one side to Write would pick a different writer method, so the matching read
        /// call has to change with it.
        /// </summary>
        public static readonly PrimitiveSerializer ByteArraySerializer = new PrimitiveSerializer(typeof(byte[]),
            (writer, value) => writer.WriteByteArray((Byte[])value),
            (reader) => reader.ReadByteArray()
        );

        public static readonly PrimitiveSerializer SByteArraySerializer = new PrimitiveSerializer(typeof(sbyte[]),
            (writer, value) => writer.WriteSByteArray((SByte[])value),
            (reader) => reader.ReadSByteArray()
        );

        public static readonly PrimitiveSerializer Int16ArraySerializer = new PrimitiveSerializer(typeof(short[]),
            (writer, value) => writer.Write((Int16[])value),
            (reader) => reader.ReadInt16Array()
        );

        public static readonly PrimitiveSerializer Int32ArraySerializer = new PrimitiveSerializer(typeof(int[]),
            (writer, value) => writer.Write((Int32[])value),
            (reader) => reader.ReadInt32Array()
        );

        public static readonly PrimitiveSerializer Int64ArraySerializer = new PrimitiveSerializer(typeof(long[]),
            (writer, value) => writer.Write((Int64[])value),
            (reader) => reader.ReadInt64Array()
        );

        public static readonly PrimitiveSerializer UInt16ArraySerializer = new PrimitiveSerializer(typeof(ushort[]),
            (writer, value) => writer.Write((UInt16[])value),
            (reader) => reader.ReadUInt16Array()
        );

        public static readonly PrimitiveSerializer UInt32ArraySerializer = new PrimitiveSerializer(typeof(uint[]),
            (writer, value) => writer.Write((UInt32[])value),
            (reader) => reader.ReadUInt32Array()
        );

        public static readonly PrimitiveSerializer UInt64ArraySerializer = new PrimitiveSerializer(typeof(ulong[]),
            (writer, value) => writer.Write((UInt64[])value),
            (reader) => reader.ReadUInt64Array()
        );

        public static readonly PrimitiveSerializer SingleArraySerializer = new PrimitiveSerializer(typeof(float[]),
            (writer, value) => writer.Write((Single[])value),
            (reader) => reader.ReadSingleArray()
        );

        public static readonly PrimitiveSerializer DoubleArraySerializer = new PrimitiveSerializer(typeof(double[]),
            (writer, value) => writer.Write((Double[])value),
            (reader) => reader.ReadDoubleArray()
        );

        public static readonly PrimitiveSerializer CharArraySerializer = new PrimitiveSerializer(typeof(char[]),
            (writer, value) => writer.WriteCharArray((Char[])value),
            (reader) => reader.ReadCharArray()
        );

        public static readonly PrimitiveSerializer DateTimeArraySerializer = new PrimitiveSerializer(typeof(DateTime[]),
            (writer, value) => writer.Write((DateTime[])value),
            (reader) => reader.ReadDateTimeArray()
        );

        public static readonly PrimitiveSerializer TimeSpanArraySerializer = new PrimitiveSerializer(typeof(TimeSpan[]),
            (writer, value) => writer.Write((TimeSpan[])value),
            (reader) => reader.ReadTimeSpanArray()
        );

        public static readonly PrimitiveSerializer GuidArraySerializer = new PrimitiveSerializer(typeof(Guid[]),
            (writer, value) => writer.Write((Guid[])value),
            (reader) => reader.ReadGuidArray()
        );

        /// <summary>
        /// The static fields are created in textual order when the class is first used. None of
        /// them refers to another, so reordering them changes nothing.
        /// </summary>
        public static readonly PrimitiveSerializer DecimalArraySerializer = new PrimitiveSerializer(typeof(decimal[]),
            (writer, value) => writer.Write((Decimal[])value),
            (reader) => reader.ReadDecimalArray()
        );
        #endregion

        #region Fields
        /// <summary>
        /// Both delegates are set once in the constructor and are the class's only state, so a
        /// single static instance serves every value of its type.
        /// </summary>
        private readonly RawSerializer m_rawSerializer;
        private readonly RawDeserializer m_rawDeserializer;
        #endregion

        #region Constructors
        /// <summary>
        /// Further fixed-layout types can be added by passing a matching delegate pair.
        /// serializedType should be the exact type the write delegate casts to. A null delegate is
        /// not rejected here and fails only on first use.
        /// </summary>
        public PrimitiveSerializer(Type serializedType, RawSerializer rawSerializer, RawDeserializer rawDeserializer)
            : base(serializedType)
        {
            m_rawDeserializer = rawDeserializer;
            m_rawSerializer = rawSerializer;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Passes the context's writer and the boxed value straight to the write delegate. For
        /// example, Int32Serializer given a boxed 5 calls writer.Write((Int32)5).
        /// </summary>
        protected override void SerializeData(SerializerContext context, object value)
        {
            // Serialize the raw value
            m_rawSerializer(context.Writer, value);
        }

        /// <summary>
        /// Returns the read delegate's result boxed as object. For example, ReadInt32 yields an int
        /// that the caller unboxes again.
        /// </summary>
        protected override object DeserializeData(DeserializerContext context)
        {
            // Deserialize the raw value
            return m_rawDeserializer(context.Reader);
        }
        #endregion
    }

}
