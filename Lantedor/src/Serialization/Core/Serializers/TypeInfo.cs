using Lantedor.Serialization.Core.Serializers;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// Contains serialized type information.
    /// </summary>
    public class TypeInfo
    {
        #region Properties
        /// <summary>
        /// Gets the type ID.
        /// </summary>
        internal uint TypeId { get; private set; }

        /// <summary>
        /// Gets the assembly ID.
        /// </summary>
        internal uint AssemblyId { get; private set; }

        /// <summary>
        /// Gets the type name.
        /// </summary>
        public string TypeName { get; private set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="typeId">The type ID.</param>
        /// <param name="assemblyId">The assembly ID.</param>
        /// <param name="typeName">The name of the type.</param>
        public TypeInfo(uint typeId, uint assemblyId, string typeName)
        {
            TypeId = typeId;
            AssemblyId = assemblyId;
            TypeName = typeName;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes the type information.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void Serialize(SerializerBinaryWriter writer)
        {
            // Write the token followed by the type data
            writer.Write(TokenTypes.TypeInfo);
            writer.WriteEncoded(TypeId);
            writer.WriteEncoded(AssemblyId);
            writer.Write(TypeName);
        }

        /// <summary>
        /// Reads the type information.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <returns>The type information.</returns>
        public static TypeInfo Deserialize(SerializerBinaryReader reader)
        {
            uint typeId = reader.ReadEncodedUInt32();
            uint assemblyId = reader.ReadEncodedUInt32();
            string typeName = reader.ReadString();
            return new TypeInfo(typeId, assemblyId, typeName);
        }
        #endregion
    }
}
