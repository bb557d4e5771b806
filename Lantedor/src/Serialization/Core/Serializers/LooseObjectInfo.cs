/*
 * Carries the type id written before a value whose runtime type differs from the expected one.
 * Serialize writes the token and the encoded id, and Deserialize reads only the id, because the
 * caller has already consumed the token.
 */
namespace Lantedor.Serialization.Core.Serializers
{
    class LooseObjectInfo
    {
        public uint TypeId { get; private set; }

        public LooseObjectInfo(uint typeId)
        {
            this.TypeId = typeId;
        }

        public void Serialize(SerializerBinaryWriter writer)
        {
            writer.Write(TokenTypes.LooseObjectInfo);
            writer.WriteEncoded(this.TypeId);
        }

        public static LooseObjectInfo Deserialize(SerializerBinaryReader reader)
        {
            uint typeId = reader.ReadEncodedUInt32();
            return new LooseObjectInfo(typeId);
        }
    }
}
