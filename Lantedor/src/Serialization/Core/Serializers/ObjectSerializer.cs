/*
 * Serializes classes marked with DataContractAttribute by handing member writing and reading to a
 * DataContractInspector built in OnInitialize. When the inspector reports IsReference, each object
 * is registered with the context before its members, so repeated or cyclic references are written
 * as reference tokens.
 */
using System;
using System.Runtime.Serialization;
using Lantedor.Serialization.Core.Reflection;
using Lantedor.Reflection;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// Class for serializing a DataContract class
    /// </summary>
    public sealed class ObjectSerializer : DataSerializer
    {
        private DataContractInspector m_typeInspector;
        private bool m_keepReferenceIntegrity;

        public override bool KeepReferenceIntegrity
        {
            get { return m_keepReferenceIntegrity; }
        }

        public ObjectSerializer(Type type)
            : base(type)
        {
            // Construction fails with ArgumentException for a type without the attribute;
            // SerializerCollection checks HasDataContractAttribute before constructing.
            if (!Attribute.IsDefined(type, typeof(DataContractAttribute)))
            {
                throw new ArgumentException(string.Format("Cannot serialize type '{0}'.", type.Name));
            }
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            m_typeInspector = new DataContractInspector(serializers, DataType);
            // Until OnInitialize runs, KeepReferenceIntegrity reads false.
            m_keepReferenceIntegrity = m_typeInspector.IsReference;
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            if (m_keepReferenceIntegrity)
            {
                // Registering before the members lets a member that points back to this object be
                // found by GetReference and written as a reference instead of recursing into it.
                context.AddReference(value);
            }

            m_typeInspector.SerializeMembers(context, value);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            object obj = m_typeInspector.CreateNewInstance();

            if (m_keepReferenceIntegrity)
            {
                // The new instance is registered before its members are read, so a back-reference
                // inside them resolves to this partly filled object.
                context.AddReference(obj);
            }

            m_typeInspector.DeserializeMembers(context, obj);

            return obj;
        }

        public static bool HasDataContractAttribute(Type type)
        {
            return Attribute.IsDefined(type, typeof(DataContractAttribute));
        }
    }
}
