using Lantedor.Reflection;
using System;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// This class implements a serializer for types.
    /// </summary>
    internal sealed class TypeDefinitionSerializer : DataSerializer
    {
        #region Fields
        private ObjectSerializer m_typeDefSerializer;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public TypeDefinitionSerializer() : base(typeof(Lantedor.Reflection.TypeDefinition))
        {
        }
        #endregion

        #region Initialization
        public override void OnInitialize(SerializerCollection serializers)
        {
            // Create an object serializer for TypeDefinition objects
            m_typeDefSerializer = new ObjectSerializer(typeof(Lantedor.Reflection.TypeDefinition));
            m_typeDefSerializer.OnInitialize(serializers);
        }
        #endregion

        #region Serialization
        protected override void SerializeData(SerializerContext context, object value)
        {
            // Convert the type into an external one
            Lantedor.Reflection.TypeDefinition externalType = context.Binder.BindToExternalType((TypeDefinition)value);
            
            // Serialize the type using the object serializer
            Serialize(context, externalType, m_typeDefSerializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            // Deserialize the type using the object serializer
            Lantedor.Reflection.TypeDefinition externalType = (Lantedor.Reflection.TypeDefinition)Deserialize(context, m_typeDefSerializer);

            // Convert the type into an local one
            TypeDefinition localType = context.Binder.BindToLocalType(externalType);

            // Return the type
            return localType;
        }        
        #endregion
    }
}
