/*
 * The AssemblyInfo token: the id the stream gives an assembly, and its name.
 */
namespace Lantedor.Serialization.Core.Serializers
{
    public class AssemblyData
    {
        public uint AssemblyId { get; private set; }

        public string Name { get; private set; }

        public AssemblyData(uint assemblyId, string name)
        {
            AssemblyId = assemblyId;
            Name = name;
        }

        public void Serialize(SerializerBinaryWriter writer)
        {
            writer.Write(TokenTypes.AssemblyInfo);
            writer.WriteEncoded(AssemblyId);
            writer.Write(Name);
        }

        public static AssemblyData Deserialize(SerializerBinaryReader reader)
        {
            var assemblyId = reader.ReadEncodedUInt32();
            var name = reader.ReadString();
            return new AssemblyData(assemblyId, name);
        }
    }
}
