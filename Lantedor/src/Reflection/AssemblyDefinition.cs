/*
 * Wraps an assembly by its full name so it can cross serialization boundaries and be turned back
 * into a loaded Assembly later. Only Name is a data member. The Assembly reference lives in
 * non-serialized fields and is resolved by name through AssemblyResolver on the first explicit
 * cast back. Equality and hashing use Name alone, so two definitions of the same assembly act as
 * the same dictionary key.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;

using Lantedor.Serialization;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Used to store information about an assembly. This can be serialized across AppDomain and Process boundaries.
    /// </summary>
    [Serializable]
    [DataContract]
    public class AssemblyDefinition : IEquatable<AssemblyDefinition>
    {
        /// <summary>
        /// After deserialization these fields hold their default values, so the first access
        /// resolves the name afresh.
        /// </summary>
        [NonSerialized]
        private Assembly m_cachedAssembly;

        [NonSerialized]
        private bool m_isCachedAssemblyPresent;

        [DataMember]
        public string Name { get; private set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Assembly CachedAssembly
        {
            get
            {
                // Using bool because of nullability possibility [TFS#82594]
                if (!m_isCachedAssemblyPresent)
                {
                    // Whatever Resolve returns, including null, is kept, and the flag stops the
                    // lookup from running again on later casts.
                    m_cachedAssembly = AssemblyResolver.Instance.Resolve(Name);
                    m_isCachedAssemblyPresent = true;
                }
                return m_cachedAssembly;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyDefinition"/> class.
        /// </summary>
        public AssemblyDefinition(string assemblyName)
        {
            Name = assemblyName;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyDefinition"/> class.
        /// </summary>
        /// <param name="assembly">The assembly to convert.</param>
        private AssemblyDefinition(Assembly assembly)
            : this(assembly.FullName)
        {
            m_cachedAssembly = assembly;
            m_isCachedAssemblyPresent = true;
        }

        /// <summary>
        /// Deserialization constructor.
        /// </summary>
        /// <param name="sc">The deserialization constructor marker.</param>
        public AssemblyDefinition(SerializationConstructor sc)
        {
            // Nothing to do.
        }

        #region Implicit and Explicit Conversions

        /// <summary>
        /// Defines an implicit conversion of an <see cref = "T:Assembly" /> to a <see cref = "T:Lantedor.Reflection.AssemblyDefinition" />.
        /// </summary>
        /// <param name = "assembly">The <see cref="Assembly"/> to convert.</param>
        public static implicit operator AssemblyDefinition(Assembly assembly)
        {
            // Stores assembly.FullName, the display name with version, culture and public key
            // token, as Name.
            return new AssemblyDefinition(assembly);
        }

        /// <summary>
        /// Defines an explicit conversion of an <see cref="AssemblyDefinition" /> to a <see cref="Assembly" />.
        /// </summary>
        /// <param name="assemblyDef">The <see cref="AssemblyDefinition"/> to convert.</param>
        /// <remarks>The returned <see cref = "T:Assembly" /> object may be null.</remarks>
        public static explicit operator Assembly(AssemblyDefinition assemblyDef)
        {
            // Resolution happens here on demand, not when the definition is created or
            // deserialized.
            return assemblyDef.CachedAssembly;
        }
        #endregion

        #region Base override methods

        public override string ToString()
        {
            return Name;
        }
        #endregion

        #region Interface Implementations

        /// <summary>
        /// Compares Name with ordinal, case-sensitive string equality, so names that differ only in
        /// case or in version are different definitions.
        /// </summary>
        public bool Equals(AssemblyDefinition other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // We're not comparing CachedAssembly since resolving it might be expensive
            return Equals(other.Name, Name);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The exact type check means an instance of a derived class never equals an
            // AssemblyDefinition, even when the names match.
            if (obj.GetType() != typeof(AssemblyDefinition))
            {
                return false;
            }
            return Equals((AssemblyDefinition)obj);
        }

        public override int GetHashCode()
        {
            // Consistent with Equals, which also looks only at Name.
            return Name.GetHashCode();
        }
        #endregion
    }
}
