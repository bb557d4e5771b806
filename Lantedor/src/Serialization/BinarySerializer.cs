/*
 * Writes and reads an object graph in a versioned binary format and hands the actual encoding to
 * DataSerializer through a serializer or deserializer context. The constructor copies the
 * configured default serializers and surrogates into one SerializerCollection, which every later
 * call shares. Each stream starts with SerializationVersion written as an encoded unsigned
 * integer, and Deserialize checks it before reading the graph. Non-fatal errors reach the caller
 * wrapped in SerializationFailedException.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.IO;
    using Core;
    using Core.Serializers;
    using Memory;

    public class BinarySerializer
    {
        /// <summary>
        /// Changing this value makes streams written with the old value fail to deserialize with a
        /// version mismatch.
        /// </summary>
        public static readonly uint SerializationVersion = 1;

        /// <summary>
        /// There is one flag per thread: setting TraceEnabled affects only the calling thread, and
        /// every thread starts with false.
        /// </summary>
        [ThreadStatic]
        private static bool s_traceEnabled = false;

        public static bool TraceEnabled
        {
            get { return s_traceEnabled; }
            set { s_traceEnabled = value; }
        }

        private readonly SerializerCollection m_serializers;
        private readonly SerializerConfiguration m_config;

        public BinarySerializer()
            : this(new SerializerConfiguration())
        {
        }

        public BinarySerializer(SerializerConfiguration config)
        {
            // SurrogateHook is handed to the collection once, here. Replacing the hook on the
            // configuration later does not change this collection.
            m_serializers = new SerializerCollection(config.SurrogateHook);
            // Duplicate types cannot arrive here, because the configuration stores them in
            // dictionaries.
            foreach (var serializerPerType in config.Serializers)
            {
                m_serializers.AddDefaultSerializer(serializerPerType.Key, serializerPerType.Value);
            }
            foreach (var surrogatePerType in config.Surrogates)
            {
                m_serializers.AddSurrogate(surrogatePerType.Key, surrogatePerType.Value);
            }
            m_config = config;
        }

        public void Serialize<T>(Stream serializationStream, T graph)
        {
            try
            {
                // A non-seekable target is handled by serializing into a pooled seekable buffer
                // first and then copying the buffer across. The recursive call takes the seekable
                // path, so the version header and the exception wrapping happen there.
                if (!serializationStream.CanSeek)
                {
                    using (var temporaryStream = PooledBufferManager.Default.CreateStream())
                    {
                        Serialize(temporaryStream, graph);
                        temporaryStream.Position = 0;
                        temporaryStream.CopyTo(serializationStream);
                    }
                    return;
                }

                // The version goes in front of the graph so Deserialize can reject a stream before
                // reading any data.
                var context = new SerializerContext(m_serializers, m_config, serializationStream);
                context.Writer.WriteEncoded(SerializationVersion);
                DataSerializer.Serialize<T>(context, graph);
            }
            catch (SerializationFailedException)
            {
                // Already wrapped, so it is rethrown as is instead of being nested inside another
                // SerializationFailedException.
                throw;
            }
            catch (Exception e)
            {
                // Exceptions that Guard judges fatal are rethrown unwrapped. Every other failure
                // is wrapped, with the original kept as the inner exception.
                if (Guard.IsFatalException(e))
                {
                    throw;
                }
                throw new SerializationFailedException(e);
            }
            
        }

        public T Deserialize<T>(Stream serializationStream)
        {
            try
            {
                var context = new DeserializerContext(m_serializers, m_config, serializationStream);
                // Reads the header written by Serialize, and a mismatch throws before
                // DataSerializer touches the stream. Example: a stream that begins with 2 is
                // rejected with "Actual: '2', Expected: '1'".
                var version = context.Reader.ReadEncodedUInt32();
                if (version != SerializationVersion)
                {
                    throw new SerializationFailedException("Wrong serialization version. Actual: '" + version + "', Expected: '" + SerializationVersion + "'");
                }
                return DataSerializer.Deserialize<T>(context);
            }
            catch (SerializationFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Unlike Serialize, this path wraps every other exception without a
                // fatal-exception check.
                throw new SerializationFailedException(e);
            }
        }
    }
}
