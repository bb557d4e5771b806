/*
 * The state of one serialization or deserialization: the stream, its writer or reader, the
 * serializers, and the tables shared by both sides. Objects kept by reference get ids in the order
 * they are added (1, 2...; 0 is null), so the reader rebuilds the same ids by adding in the same
 * order. A type is written once (its assembly first) as AssemblyInfo and TypeInfo tokens the
 * first time an object needs it; the binder maps types to and from their written names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Lantedor.Reflection;
using Lantedor.Serialization.Core.Serializers;

namespace Lantedor.Serialization.Core
{
    public class SerializerContext
    {
        private readonly Dictionary<object, uint> m_references = new Dictionary<object, uint>(ReferenceComparer.Instance);
        private readonly Dictionary<Type, TypeInfo> m_types = new Dictionary<Type, TypeInfo>();
        private readonly Dictionary<string, uint> m_assemblies = new Dictionary<string, uint>();

        public SerializerContext(SerializerCollection serializers, SerializerConfiguration config, Stream stream)
        {
            Serializers = serializers;
            Binder = config.Binder ?? TypeBinder.Default;
            Stream = stream;
            Writer = new SerializerBinaryWriter(stream);
        }

        public SerializerCollection Serializers { get; private set; }
        public TypeBinder Binder { get; private set; }
        public Stream Stream { get; private set; }
        public SerializerBinaryWriter Writer { get; private set; }

        public void AddReference(object value)
        {
            if (!m_references.ContainsKey(value))
            {
                m_references.Add(value, (uint)m_references.Count + 1);
            }
        }

        /// <summary>
        /// Gets the reference of an object already written, or null.
        /// </summary>
        public ObjectReference GetReference(object value)
        {
            uint id;
            return m_references.TryGetValue(value, out id) ? new ObjectReference(id) : null;
        }

        public TypeInfo GetTypeInfo(Type type)
        {
            TypeInfo info;
            if (m_types.TryGetValue(type, out info))
            {
                return info;
            }

            var externalType = Binder.BindToExternalType(type);
            var assemblyName = externalType.Assembly.Name;
            uint assemblyId;
            if (!m_assemblies.TryGetValue(assemblyName, out assemblyId))
            {
                assemblyId = (uint)m_assemblies.Count + 1;
                m_assemblies.Add(assemblyName, assemblyId);
                new AssemblyData(assemblyId, assemblyName).Serialize(Writer);
            }

            info = new TypeInfo((uint)m_types.Count + 1, assemblyId, externalType.FullName);
            m_types.Add(type, info);
            info.Serialize(Writer);
            return info;
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }

    public class DeserializerContext
    {
        private readonly List<object> m_references = new List<object>();
        private readonly Dictionary<uint, string> m_assemblies = new Dictionary<uint, string>();
        private readonly Dictionary<uint, TypeInfo> m_typeInfos = new Dictionary<uint, TypeInfo>();
        private readonly Dictionary<uint, Type> m_types = new Dictionary<uint, Type>();

        public DeserializerContext(SerializerCollection serializers, SerializerConfiguration config, Stream stream)
        {
            Serializers = serializers;
            Binder = config.Binder ?? TypeBinder.Default;
            Stream = stream;
            Reader = new SerializerBinaryReader(stream);
        }

        public SerializerCollection Serializers { get; private set; }
        public TypeBinder Binder { get; private set; }
        public Stream Stream { get; private set; }
        public SerializerBinaryReader Reader { get; private set; }

        public void AddReference(object value)
        {
            m_references.Add(value);
        }

        public object GetReference(ObjectReference reference)
        {
            if (reference.ReferenceId == ObjectReference.NullReferenceId)
            {
                return null;
            }

            if (reference.ReferenceId > m_references.Count)
            {
                throw new SerializationFailedException("Unknown object reference " + reference.ReferenceId + ".");
            }

            return m_references[(int)reference.ReferenceId - 1];
        }

        public void AddAssembly(AssemblyData assembly)
        {
            m_assemblies[assembly.AssemblyId] = assembly.Name;
        }

        public void AddType(TypeInfo type)
        {
            m_typeInfos[type.TypeId] = type;
        }

        public Type GetType(uint typeId)
        {
            Type type;
            if (m_types.TryGetValue(typeId, out type))
            {
                return type;
            }

            TypeInfo info;
            string assemblyName;
            if (!m_typeInfos.TryGetValue(typeId, out info) || !m_assemblies.TryGetValue(info.AssemblyId, out assemblyName))
            {
                throw new SerializationFailedException("Unknown type id " + typeId + ".");
            }

            var localType = Binder.BindToLocalType(new TypeDefinition(new AssemblyDefinition(assemblyName), info.TypeName));
            type = (Type)localType;
            if (type == null)
            {
                throw new SerializationFailedException("Cannot load type '" + info.TypeName + "' from '" + assemblyName + "'.");
            }

            m_types.Add(typeId, type);
            return type;
        }
    }
}
