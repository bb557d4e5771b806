/*
 * Represents an object already written to the stream, encoded as the ObjectReference token
 * followed by a compact id, with id 0 reserved for null.
 */
namespace Lantedor.Serialization.Core.Serializers
{
    public class ObjectReference
    {
        /// <summary>
        /// Shared instance for id 0, which DataSerializer.Serialize writes for every null value.
        /// </summary>
        private static readonly ObjectReference s_nullReference = new ObjectReference(NullReferenceId);

        public static ObjectReference NullReference { get { return s_nullReference; } }
        public static uint NullReferenceId { get { return 0; } }

        public uint ReferenceId { get; private set; }

        public ObjectReference(uint referenceId)
        {
            this.ReferenceId = referenceId;
        }

        public void Serialize(SerializerBinaryWriter writer)
        {
            writer.Write(TokenTypes.ObjectReference);
            writer.WriteEncoded(ReferenceId);
        }

        public static ObjectReference Deserialize(SerializerBinaryReader reader)
        {
            // Reads only the id, because the token has already been consumed by the caller.
            uint referenceId = reader.ReadEncodedUInt32();
            return new ObjectReference(referenceId);
        }
    }
}
