/*
 * Restricts Json.NET type names to a fixed table. Types are written as their table key and read
 * back only when the key is present; otherwise an exception is thrown in either direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers
{
    /// <summary>
    /// Provide type safety.
    /// </summary>
    /// <remarks>
    /// Transform known full name type to type for serialization and deserialization.
    /// </remarks>
    public class KnownTypeNameSerializationBinder : ISerializationBinder
    {
        private readonly Dictionary<string, Type> m_typeLookupTable;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="typeLookupTable"></param>
        public KnownTypeNameSerializationBinder(IDictionary<string, Type> typeLookupTable)
        {
            // The table is copied, so later changes to the caller's dictionary have no effect. The
            // copy uses the default ordinal, case-sensitive string comparer.
            m_typeLookupTable = new Dictionary<string, Type>(typeLookupTable);
        }

        /// <inheritdoc cref="ISerializationBinder"/>
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            // This is a reverse lookup by linear scan. If several keys map to the same type, the
            // first one in enumeration order is written.
            var serializedKey = m_typeLookupTable.Where(v => v.Value == serializedType).Select(v => v.Key).FirstOrDefault();

            assemblyName = null;
            typeName = serializedKey ?? throw new Exception($"Cannot map this '{serializedType.Name}' type to any supplied allowed types.");
        }

        /// <inheritdoc cref="ISerializationBinder"/>
        public Type BindToType(string assemblyName, string typeName)
        {
            if (m_typeLookupTable.TryGetValue(typeName, out var serializeType))
                return serializeType;

            throw new Exception($"Cannot map this '{typeName}' type to any supplied allowed types.");
        }
    }
}
