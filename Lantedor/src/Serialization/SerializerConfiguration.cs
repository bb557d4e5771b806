/*
 * Collects the settings that a BinarySerializer reads when it is constructed: a TypeBinder, a
 * default DataSerializer per type, a surrogate type per type, and a surrogate hook. The
 * dictionaries are exposed only internally, as read-only sequences, so outside code can only add
 * entries. Entries added after a BinarySerializer has been built are not copied into its
 * serializer collection.
 */
namespace Lantedor.Serialization
{
    using System;
    using System.Collections.Generic;
    using Lantedor.Reflection;
    using Lantedor.Serialization.Core.Serializers;

    public class SerializerConfiguration
    {
        public TypeBinder Binder { get; set; }

        private readonly Dictionary<Type, DataSerializer> m_serializers;

        internal IEnumerable<KeyValuePair<Type, DataSerializer>> Serializers => m_serializers;

        private readonly Dictionary<Type, Type> m_surrogates;

        internal IEnumerable<KeyValuePair<Type, Type>> Surrogates => m_surrogates;

        public Func<Type, Type> SurrogateHook { get; set; }

        public SerializerConfiguration()
        {
            // Starts with TypeBinder.Default. SurrogateHook stays null unless it is set.
            Binder = TypeBinder.Default;
            m_serializers = new Dictionary<Type, DataSerializer>();
            m_surrogates = new Dictionary<Type, Type>();
        }

        public void AddDefaultSerializer(Type objectType, DataSerializer serializer)
        {
            // Dictionary.Add throws ArgumentException when the type already has a serializer, so
            // each type can have only one entry.
            m_serializers.Add(objectType, serializer);
        }

        public void AddSurrogate(Type objectType, Type surrogateType)
        {
            // Same rule: adding a second surrogate for the same type throws.
            m_surrogates.Add(objectType, surrogateType);
        }
    }
}
