/*
 * Carries a block of serialized bytes in one of two forms: a callback that writes the data on
 * demand, or a PooledMemoryStream holding bytes already produced or read back. Its
 * BinarySerializer writes either form as a fixed five-byte length prefix followed by the data. On
 * reading, it takes a slice of the source stream of that length so the bytes can be deserialized
 * later through DeserializeData. A DataContract member exposes the same bytes as an array for
 * other serializers. Dispose, or the finalizer, disposes only the held stream.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Lantedor.Serialization.Core;
using Lantedor.Serialization.Core.Serializers;

namespace Lantedor.Serialization.Memory
{
    /// <summary>
    /// Helper class containing serialized data.
    /// Outer stream passed in the constructor is assumed explicitly disposed by the owner of this object.
    /// In the deserialization case, serialized data slice is taken from stream so that it's disposed once this object is as well.
    /// </summary>
    [DataContract]
    public class SerializedBytes : IDisposable
    {
        /// <summary>
        /// Serializer for this type; it routes to the private Serialize and Deserialize methods.
        /// </summary>
        public static readonly DataSerializer Serializer = new BinarySerializer();

        /// <summary>
        /// Returns the length of the serialized data, in bytes.
        /// This is only valid when the instance maps an underlying serialized memory buffer,
        /// which happens when the instance is created from a deserialized object.
        /// </summary>
        public int ByteCount
        {
            get
            {
                // Callback-based instances hold no bytes yet, so they have no length to report.
                if (m_alreadySerializedData == null)
                    throw new InvalidOperationException("This is only valid when deserializing");

                return m_alreadySerializedData.Length32;
            }
        }

        Action<Stream, SerializerBinaryWriter> m_serializeAction;
        PooledMemoryStream m_alreadySerializedData;

        SerializedBytes(Action<Stream, SerializerBinaryWriter> serializeAction)
        {
            m_serializeAction = serializeAction;
            // Nothing is held that the finalizer would dispose, so finalization is suppressed
            // right away.
            GC.SuppressFinalize(this);
        }

        SerializedBytes(PooledMemoryStream alreadySerializedData)
        {
            m_alreadySerializedData = alreadySerializedData;
        }

        public static SerializedBytes CreateFromBytes(byte[] data)
            => CreateFromBytes(data, 0, data.Length);

        /// <summary>
        /// Wraps the given array range in a pooled memory stream; no serialization happens here.
        /// </summary>
        public static SerializedBytes CreateFromBytes(byte[] data, int ofs, int count)
            => new SerializedBytes(PooledMemoryStream.FromBuffer(data, ofs, count));

        public static SerializedBytes CreateFromBytes(PooledMemoryStream ms)
            => new SerializedBytes(ms);

        /// <summary>
        /// Creates an <see cref="SerializedBytes"/> instance from a method that know how to serialize the data on demand.
        /// See the following example:
        /// <code>
        /// using (var bytesData = SerializedBytes.CreateFromSerializerMethod((stream, writer) => writer(stream, thisObj)))
        ///     context.Write("SomeKeyName", bytesData);
        /// </code>
        /// </summary>
        public static SerializedBytes CreateFromSerializerMethod(Action<Stream, SerializerBinaryWriter> serializeAction)
            => new SerializedBytes(serializeAction);

        public void Dispose()
        {
            // Suppressing finalization first keeps the finalizer from disposing the stream a
            // second time.
            GC.SuppressFinalize(this);

            m_alreadySerializedData?.Dispose();
        }

        ~SerializedBytes()
        {
            // During shutdown or domain unload nothing is disposed.
            if (Environment.HasShutdownStarted || AppDomain.CurrentDomain.IsFinalizingForUnload())
                return;

            m_alreadySerializedData?.Dispose();
        }

        /// <summary>
        /// Deserialize the data with a given deserialize method.
        /// </summary>
        public TResult DeserializeData<TResult>(Func<Stream, TResult> deserializeFunc)
            => deserializeFunc(m_alreadySerializedData);

        /// <summary>
        /// Deserialize the data with a given deserialize method, and releases the inner buffers.
        /// </summary>
        public TResult DeserializeDataAndRelease<TResult>(Func<Stream, TResult> deserializeFunc)
        {
            // Marks the stream before handing it to the callback, then disposes this object after
            // the callback returns; if the callback throws, this Dispose call is not reached.
            m_alreadySerializedData.SetAutoReleaseBuffers();
            var result = DeserializeData(deserializeFunc);
            Dispose();
            return result;
        }

        public byte[] InefficientToArray(bool releaseInnerBuffers = false)
        {
            var data = m_alreadySerializedData.InefficientToArray();
            // Disposing releases the held stream, so the instance has no usable data afterwards.
            if (releaseInnerBuffers)
                Dispose();

            return data;
        }

        void Serialize(SerializerContext context)
        {
            // We write the size of the following data by seeking back 5 bytes later.
            // Because the length of the data is unknown and only known after serializing the data.

            long beforePosition = context.Stream.Position;
            // Reserves five bytes at the current position for the length, which is known only
            // after the data is written; the target stream must allow setting Position.
            context.Stream.Position += 5; // Skip 5 bytes to leave room for integer length serialized in variable byte format.

            // If we already had a byte[], this is not being deserialized, and therefore we don't really
            // need to deserialize client side. We simply write the raw bytes back.
            if (m_alreadySerializedData != null)
            {
                // Rewinds the held stream so the whole block is copied even if an earlier read
                // moved its position.
                m_alreadySerializedData.Position = 0;
                m_alreadySerializedData.CopyTo(context.Stream);
            }
            else if (m_serializeAction != null)
            {
                // The callback writes straight into the target stream after the reserved bytes.
                m_serializeAction(context.Stream, context.Writer);
            }
            else { throw new SerializationFailedException("Either serializeAction or outerStream must be set!"); }

            // Seek back 5 bytes and write the number of bytes we consumed as variable byte UINT32 value.

            long afterPosition = context.Stream.Position;
            // The data length excludes the reserved prefix; writing from position 100 and ending
            // at 1105 gives 1105 - 100 - 5 = 1000.
            long valueLength = afterPosition - beforePosition - 5/*Skip already written 5 bytes*/;

            context.Stream.Position = beforePosition;
            // Returns to the reserved slot and fills exactly those five bytes; checked makes a
            // length outside the uint range throw OverflowException.
            context.Writer.WriteEncodedOver5Bytes(checked((uint)valueLength));

            // Restores the position after the data so the next value is written in the right
            // place.
            context.Stream.Position = afterPosition;
        }

        static SerializedBytes Deserialize(DeserializerContext context)
        {
            // Reads the length prefix written by Serialize.
            uint dataLength = context.Reader.ReadEncodedUInt32();

            var stream = context.Reader.BaseStream;
            // The slice covers dataLength bytes from the current position of the underlying stream
            // and is disposed with this object.
            var deserializedBinCtx = new SerializedBytes(PooledMemoryStream.CreateSlice(stream, stream.Position, dataLength));

            // Advances the source past the block so the next value is read from the right place.
            stream.Position += dataLength; //skip data properly

            return deserializedBinCtx;
        }

        #region Fallback serialization

        [DataMember]
        byte[] BackwardSerializationBytes
        {
            // Copies the held bytes into a new array for serializers that use this DataContract
            // member.
            get { return InefficientToArray(); }
            // Incoming bytes are wrapped in a pooled stream, so the instance behaves like one
            // created from bytes.
            set { m_alreadySerializedData = PooledMemoryStream.FromBuffer(value); }
        }

        #endregion

        class BinarySerializer : DataSerializer
        {
            public BinarySerializer()
                : base(typeof(SerializedBytes))
            {
            }

            protected override void SerializeData(SerializerContext context, object value)
                => ((SerializedBytes)value).Serialize(context);

            protected override object DeserializeData(DeserializerContext context)
                => SerializedBytes.Deserialize(context);
        }
    }
}
