/*
 * Names a type by its assembly and full name so it can cross serialization boundaries and be
 * turned back into a Type later, like AssemblyDefinition for assemblies. Equality and hashing use
 * the assembly and type names.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using Lantedor.Serialization;

namespace Lantedor.Reflection
{
    [Serializable]
    [DataContract]
    public class TypeDefinition : IEquatable<TypeDefinition>
    {
        [NonSerialized]
        private Type m_cachedType;

        [DataMember]
        public AssemblyDefinition Assembly { get; private set; }

        [DataMember]
        public string FullName { get; private set; }

        public TypeDefinition(AssemblyDefinition assembly, string fullName)
        {
            Assembly = assembly;
            FullName = fullName;
        }

        private TypeDefinition(Type type)
            : this(type.Assembly, type.FullName)
        {
            m_cachedType = type;
        }

        public TypeDefinition(SerializationConstructor sc)
        {
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Type CachedType
        {
            get
            {
                if (m_cachedType == null)
                {
                    var assembly = (Assembly)Assembly;
                    m_cachedType = assembly != null
                        ? assembly.GetType(FullName, false)
                        : Type.GetType(FullName + ", " + Assembly.Name, false);
                }

                return m_cachedType;
            }
        }

        public static implicit operator TypeDefinition(Type type)
        {
            return type == null ? null : new TypeDefinition(type);
        }

        public static explicit operator Type(TypeDefinition typeDef)
        {
            return typeDef == null ? null : typeDef.CachedType;
        }

        public override string ToString()
        {
            return FullName;
        }

        public bool Equals(TypeDefinition other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(FullName, other.FullName) && Equals(Assembly, other.Assembly);
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType() == GetType() && Equals((TypeDefinition)obj);
        }

        public override int GetHashCode()
        {
            return (FullName ?? string.Empty).GetHashCode();
        }
    }
}
