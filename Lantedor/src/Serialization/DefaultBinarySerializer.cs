/*
 * Provides two process-wide entry points for binary serialization. DefaultBinaryFormatter holds
 * one BinaryFormatter created in its static constructor, forwards memory-stream calls to it, and
 * casts the result to the requested type on the way back. DefaultBinarySerializer holds a
 * BinarySerializer with the default configuration and forwards generic stream calls to it.
 */
namespace Lantedor.Serialization
{
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.Serialization.Formatters.Binary;

    internal static class DefaultBinaryFormatter
    {
        public static BinaryFormatter Instance { get; private set; }

        static DefaultBinaryFormatter()
        {
            Instance = new BinaryFormatter();
        }

        [SuppressMessage("Microsoft.Security", "CA2300:DoNotUseInsecureDeserializerBinaryFormatter",
        Justification="Reviewed. This is safe because the starting memory stream is trusted.")]
        public static void Serialize(MemoryStream serializableObjectStream, object serializableObject)
        {
            Instance.Serialize(serializableObjectStream, serializableObject);
        }

        [SuppressMessage("Microsoft.Security", "CA2300:DoNotUseInsecureDeserializerBinaryFormatter",
            Justification="Reviewed. This is safe because the starting memory stream is trusted.")]
        public static T Deserialize<T>(MemoryStream serializableObjectStream)
        {
            // The cast throws InvalidCastException when the stream holds an object of a different
            // type.
            return (T) Instance.Deserialize(serializableObjectStream);
        }
    }

    public static class DefaultBinarySerializer
    {
        /// <summary>
        /// This property is settable: assigning a new instance changes the serializer used by every
        /// later call through this class, on all threads.
        /// </summary>
        public static BinarySerializer Instance { get; set; }

        static DefaultBinarySerializer()
        {
            Instance = new BinarySerializer();
        }

        public static void Serialize<T>(Stream serializationStream, T graph)
        {
            Instance.Serialize(serializationStream, graph);
        }

        public static T Deserialize<T>(Stream serializationStream)
        {
            return Instance.Deserialize<T>(serializationStream);
        }
    }
}
