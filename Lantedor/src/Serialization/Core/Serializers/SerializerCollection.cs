/*
 * Maps each Type to the DataSerializer used for it, starting from a table of built-in serializers
 * and building others on demand from the type's shape, a surrogate hook or its attributes.
 * Initialized serializers are cached in m_serializers under a lock that both GetSerializer and
 * AddSurrogate take. While a serializer's OnInitialize requests further serializers, GetSerializer
 * collects everything built on the current thread in a thread-static table. It returns entries
 * from that table to nested requests, so types that depend on each other terminate, and publishes
 * the whole table to the shared cache once the outermost call succeeds.
 */
using System;
using System.Collections.Generic;
using Lantedor.Reflection;
using Lantedor.Serialization.Memory;

namespace Lantedor.Serialization.Core.Serializers
{
    public class SerializerCollection
    {
        /// <summary>
        /// Built-in serializers by type; the first time one is requested it still goes through
        /// GetSerializer's initialize-and-cache path.
        /// </summary>
        private readonly Dictionary<Type, DataSerializer> m_defaultSerializers;
        /// <summary>
        /// Shared cache of initialized serializers; it also serves as the lock object.
        /// </summary>
        private readonly Dictionary<Type, DataSerializer> m_serializers;
        /// <summary>
        /// Maps a type to its surrogate type, or to null for none; it is consulted only for types
        /// that match no built-in or collection rule.
        /// </summary>
        private readonly Func<Type, Type> m_surrogateHook;

        [ThreadStatic]
        static Dictionary<Type, DataSerializer> t_recursiveSerializers;

        [ThreadStatic]
        static bool t_recursionMarker;

        public SerializerCollection(Func<Type,Type> surrogateHook)
        {
            // A null hook is replaced by one that returns null for every type, so GetSerializer
            // can call it without a check.
            m_surrogateHook = surrogateHook ?? (type => null);
            m_serializers = new Dictionary<Type, DataSerializer>();
            m_defaultSerializers = new Dictionary<Type, DataSerializer>();

            #region Primitives

            m_defaultSerializers.Add(typeof(bool), PrimitiveSerializer.BooleanSerializer);
            m_defaultSerializers.Add(typeof(bool[]), PrimitiveSerializer.BooleanArraySerializer);

            m_defaultSerializers.Add(typeof(byte) , PrimitiveSerializer.ByteSerializer);
            m_defaultSerializers.Add(typeof(byte[]), PrimitiveSerializer.ByteArraySerializer);

            m_defaultSerializers.Add(typeof(sbyte), PrimitiveSerializer.SByteSerializer);
            m_defaultSerializers.Add(typeof(sbyte[]), PrimitiveSerializer.SByteArraySerializer);

            m_defaultSerializers.Add(typeof(Int16), PrimitiveSerializer.Int16Serializer);
            m_defaultSerializers.Add(typeof(Int16[]), PrimitiveSerializer.Int16ArraySerializer);

            m_defaultSerializers.Add(typeof(Int32), PrimitiveSerializer.Int32Serializer);
            m_defaultSerializers.Add(typeof(Int32[]), PrimitiveSerializer.Int32ArraySerializer);

            m_defaultSerializers.Add(typeof(Int64), PrimitiveSerializer.Int64Serializer);
            m_defaultSerializers.Add(typeof(Int64[]), PrimitiveSerializer.Int64ArraySerializer);

            m_defaultSerializers.Add(typeof(UInt16), PrimitiveSerializer.UInt16Serializer);
            m_defaultSerializers.Add(typeof(UInt16[]), PrimitiveSerializer.UInt16ArraySerializer);

            m_defaultSerializers.Add(typeof(UInt32), PrimitiveSerializer.UInt32Serializer);
            m_defaultSerializers.Add(typeof(UInt32[]), PrimitiveSerializer.UInt32ArraySerializer);

            m_defaultSerializers.Add(typeof(UInt64), PrimitiveSerializer.UInt64Serializer);
            m_defaultSerializers.Add(typeof(UInt64[]), PrimitiveSerializer.UInt64ArraySerializer);

            m_defaultSerializers.Add(typeof(Single), PrimitiveSerializer.SingleSerializer);
            m_defaultSerializers.Add(typeof(Single[]), PrimitiveSerializer.SingleArraySerializer);

            m_defaultSerializers.Add(typeof(Double), PrimitiveSerializer.DoubleSerializer);
            m_defaultSerializers.Add(typeof(Double[]), PrimitiveSerializer.DoubleArraySerializer);

            m_defaultSerializers.Add(typeof(Char), PrimitiveSerializer.CharSerializer);
            m_defaultSerializers.Add(typeof(Char[]), PrimitiveSerializer.CharArraySerializer);

            m_defaultSerializers.Add(typeof(DateTime), PrimitiveSerializer.DateTimeSerializer);
            m_defaultSerializers.Add(typeof(DateTime[]), PrimitiveSerializer.DateTimeArraySerializer);

            m_defaultSerializers.Add(typeof(TimeSpan), PrimitiveSerializer.TimeSpanSerializer);
            m_defaultSerializers.Add(typeof(TimeSpan[]), PrimitiveSerializer.TimeSpanArraySerializer);

            m_defaultSerializers.Add(typeof(Guid), PrimitiveSerializer.GuidSerializer);
            m_defaultSerializers.Add(typeof(Guid[]), PrimitiveSerializer.GuidArraySerializer);

            m_defaultSerializers.Add(typeof(Decimal), PrimitiveSerializer.DecimalSerializer);
            m_defaultSerializers.Add(typeof(Decimal[]), PrimitiveSerializer.DecimalArraySerializer);

            m_defaultSerializers.Add(typeof(object) , PrimitiveRefSerializer.PrimitiveObjectSerializer);
            m_defaultSerializers.Add(typeof(string) , PrimitiveRefSerializer.StringSerializer);

            // EventArgs writes no payload and reads back EventArgs.Empty every time.
            m_defaultSerializers.Add(typeof(EventArgs), new PrimitiveSerializer(typeof(EventArgs),
                (writer, value) => { },
                (reader) => EventArgs.Empty
            ));

            m_defaultSerializers.Add(typeof(TypeDefinition), new TypeDefinitionSerializer());

            m_defaultSerializers.Add(typeof(System.Net.IPAddress) , new IPAddressSerializer());
            m_defaultSerializers.Add(typeof(System.Net.IPEndPoint), new IPEndPointSerializer());

            m_defaultSerializers.Add(typeof(System.Xml.Linq.XElement), new XElementSerializer());

            m_defaultSerializers.Add(typeof(System.Security.Cryptography.X509Certificates.X509Certificate2), new CertificateSerializer());
            m_defaultSerializers.Add(typeof(System.Security.SecureString), new SecureStringSerializer());

            m_defaultSerializers.Add(typeof(Version), new VersionSerializer());

            m_defaultSerializers.Add(typeof(SerializedBytes), SerializedBytes.Serializer);

            m_defaultSerializers.Add(typeof(SerializableCompressedString), SerializableCompressedString.Serializer);

            #endregion
        }

        public void AddDefaultSerializer(Type objectType, DataSerializer serializer)
        {
            // Dictionary.Add throws ArgumentException if the type already has a default, such as
            // typeof(bool); a type already in the cache keeps its cached serializer, because
            // GetSerializer checks the cache first.
            m_defaultSerializers.Add(objectType, serializer);
        }

        public void AddSurrogate(Type objectType, Type surrogateType)
        {
            // The surrogate is cached before OnInitialize so that nested GetSerializer calls for
            // objectType find it, and the lock is reentrant on the same thread so those calls can
            // take it again. Add throws if objectType is already cached; a failed initialization
            // removes the entry and rethrows.
            lock (m_serializers)
            {
                var serializer = new SurrogateSerializer(objectType, surrogateType);
                m_serializers.Add(objectType, serializer);
                try
                {
                    serializer.OnInitialize(this);
                }
                catch
                {
                    m_serializers.Remove(objectType);
                    throw;
                }
            }
        }

        /// <summary>
        /// Example: GetSerializer(List&lt;int&gt;) on an empty cache is the outermost call. It
        /// builds a GenericListSerializer, adds it to the thread table and runs its OnInitialize,
        /// which calls GetSerializer(int[]). That nested call finds the built-in int[] serializer,
        /// adds and initializes it, and returns without publishing. The outer call then publishes
        /// both serializers to the cache and clears the table.
        /// </summary>
        public DataSerializer GetSerializer(Type type)
        {
            // Fast path: an already published serializer is returned without touching the
            // per-thread state.
            lock (m_serializers)
            {
                DataSerializer result;
                if (m_serializers.TryGetValue(type, out result))
                {
                    return result;
                }
            }

            // ThreadStatic fields get no per-thread initializer, so each thread creates its own
            // table on first use.
            if (t_recursiveSerializers == null)
            {
                t_recursiveSerializers = new Dictionary<Type, DataSerializer>();
            }

            // Records whether this call is nested; only the outermost call, which finds the marker
            // false on entry, publishes and clears.
            bool recursion_marker = t_recursionMarker;
            if (recursion_marker)
            {
                DataSerializer result;
                // A nested request for a type that is already being built returns that serializer
                // even if its OnInitialize is still running, which stops endless recursion between
                // types that depend on each other.
                if (t_recursiveSerializers.TryGetValue(type, out result))
                {
                    return result;
                }
            }
            else
            {
                t_recursionMarker = true;
            }

            try
            {
                DataSerializer serializer;
                // Built-in serializers take precedence over every rule below, so object uses the
                // primitive object serializer instead of reaching the later checks.
                if (m_defaultSerializers.TryGetValue(type, out serializer))
                {
                }
                else if (type.IsInterface || type.IsAbstract)
                {
                    serializer = VoidSerializer.Instance;
                }
                else if (type.IsArray)
                {
                    // Arrays not in the built-in table, such as string[] or int[][], get an
                    // ObjectArraySerializer.
                    serializer = new ObjectArraySerializer(type);
                }
                else if (type.IsEnum)
                {
                    serializer = EnumSerializer.Create(type);
                }
                else if (type.IsGenericType)
                {
                    Type genericType = type.GetGenericTypeDefinition();
                    if (genericType == typeof(List<>))
                    {
                        serializer = new GenericListSerializer(type);
                    }
                    else if (genericType == typeof(HashSet<>))
                    {
                        serializer = new HashSetSerializer(type);
                    }
                    else if (genericType == typeof(System.Collections.ObjectModel.Collection<>))
                    {
                        serializer = new CollectionSerializer(type);
                    }
                    else if (genericType == typeof(Dictionary<,>))
                    {
                        serializer = new GenericDictionarySerializer(type);
                    }
                    else if (genericType == typeof(Nullable<>))
                    {
                        // Nullable<T> shares T's serializer, so int? maps to whatever serializer
                        // int resolves to.
                        serializer = GetSerializer(Nullable.GetUnderlyingType(type));
                    }
                }

                // Generic types other than those listed, and all remaining classes and structs,
                // reach this point with serializer still null. The surrogate hook wins over the
                // attributes, and a type that matches nothing gets InvalidSerializer.
                if (serializer == null)
                {
                    Type surrogateType = m_surrogateHook(type);
                    if (surrogateType != null)
                    {
                        serializer = new SurrogateSerializer(type, surrogateType);
                    }
                    else if (SurrogateSerializer.HasSurrogateAttribute(type))
                    {
                        serializer = new SurrogateSerializer(type);
                    }
                    else if (ObjectSerializer.HasDataContractAttribute(type))
                    {
                        serializer = new ObjectSerializer(type);
                    }
                    else if (ConfigurationSerializer.HasConfigurationAttribute(type))
                    {
                        serializer = new ConfigurationSerializer(type);
                    }
                    else
                    {
                        serializer = new InvalidSerializer(type);
                    }
                }

                // Build required serializers recursively
                t_recursiveSerializers.Add(type, serializer);
                // The serializer is registered before OnInitialize so that requests for this type
                // made during its own initialization find it. On failure only this entry is
                // removed, and the exception propagates.
                try
                {
                    serializer.OnInitialize(this);
                }
                catch
                {
                    t_recursiveSerializers.Remove(type);
                    throw;
                }

                // Save up all the serializers built recursively to minimize locking
                if (!recursion_marker)
                {
                    // The indexer is used rather than Add because another thread may have built
                    // and published the same type after the fast-path check released the lock; the
                    // later write wins.
                    lock (m_serializers)
                    {
                        foreach (DataSerializer item in t_recursiveSerializers.Values)
                        {
                            m_serializers[item.DataType] = item;
                        }
                        // The requested type is stored explicitly because it can differ from the
                        // serializer's DataType, as with int?, which shares int's serializer.
                        m_serializers[type] = serializer;
                    }
                }

                return serializer;
            }
            finally
            {
                // Only the outermost call resets the marker and clears the table, on success or
                // failure, so a failed build publishes nothing and leaves no half-built entries
                // for the next call on this thread.
                if (!recursion_marker)
                {
                    t_recursionMarker = false;
                    t_recursiveSerializers.Clear();
                }
            }
        }
    }
}
