/*
 * Serializes object and string values through raw write and read delegates while keeping reference
 * integrity, so an instance met again is written as a reference token.
 */
using System;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// Helper class to serialize simple primitive objects
    /// </summary>
    internal class PrimitiveRefSerializer : DataSerializer
    {
        #region Predefined serializers

        /// <summary>
        /// Writes no payload and reads back a new object, so a plain object keeps only its
        /// identity: two references to one instance come back as two references to one new
        /// instance.
        /// </summary>
        public static readonly PrimitiveRefSerializer PrimitiveObjectSerializer = new PrimitiveRefSerializer(typeof(object),
            (writer, value) => { },
            (reader) => new object()
        );
        
        public static readonly PrimitiveRefSerializer StringSerializer = new PrimitiveRefSerializer(typeof(string),
            (writer, value) => writer.Write((string)value),
            (reader) => reader.ReadString()
        );

        #endregion

        private readonly RawSerializer m_rawSerializer;
        private readonly RawDeserializer m_rawDeserializer;

        public override bool KeepReferenceIntegrity
        {
            // Always true, so DataSerializer.Serialize checks for an earlier occurrence before
            // writing any of these values.
            get { return true; }
        }

        public PrimitiveRefSerializer(Type serializedType, RawSerializer rawSerializer, RawDeserializer rawDeserializer)
            : base(serializedType)
        {
            m_rawDeserializer = rawDeserializer;
            m_rawSerializer = rawSerializer;
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            // The object is registered before the raw write here, and after the raw read on the
            // reading side; the raw payload contains no nested objects, so both sides register
            // objects in the same sequence.
            context.AddReference(value);
            m_rawSerializer(context.Writer, value);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var result = m_rawDeserializer(context.Reader);
            context.AddReference(result);
            return result;
        }
    }
}
