using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Serialization;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers
{
    /// <summary>
    /// Provide type unsafe (flexible) for serialization and deserialization.
    /// </summary>
    /// <remarks>
    /// Transform any type to full name or vice versa.
    /// Do not use this for saving in files.
    /// </remarks>
    public class UnsafeTypeNameSerializationBinder : ISerializationBinder
    {
        /// <summary>
        /// Contains the type mapping.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> Types = new ConcurrentDictionary<string, Type>();

        /// <inheritdoc cref="ISerializationBinder"/>
        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = serializedType.FullName;
        }

        /// <inheritdoc cref="ISerializationBinder"/>
        public Type BindToType(string assemblyName, string typeName) => GetTypeEx(typeName);

        private static Type GetTypeEx(string fullTypeName)
        {
            if (Types.TryGetValue(fullTypeName, out var type))
                return type;
            
            foreach (var currentAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = currentAssembly.GetType(fullTypeName);
                if (t != null)
                {
                    type = t;
                    break;
                }
            }

            var foundType = Type.GetType(fullTypeName) ?? type;

            if (foundType != null)
            {
                Types.TryAdd(fullTypeName, foundType);
            }

            return foundType;
        }
    }
}
