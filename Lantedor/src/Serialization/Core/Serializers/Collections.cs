/*
 * Serializes Dictionary<,>, List<> and HashSet<> values by turning their contents into arrays and
 * passing those arrays to the array serializers obtained from the SerializerCollection. In
 * OnInitialize, each serializer looks up the array serializers it needs and binds its private
 * generic GenericSerialize and GenericDeserialize methods to the closed element types, storing
 * them as delegates. SerializeData and DeserializeData only call those delegates, so OnInitialize
 * must run before any value is written or read. On reading, dictionaries and sets are rebuilt with
 * LantedorEqualityComparer.Default for the element type, not with whatever comparer the original
 * collection used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lantedor.Utils;

namespace Lantedor.Serialization.Core.Serializers
{
    internal class GenericDictionarySerializer : DataSerializer
    {
        /// <summary>
        /// Serializer for TKey[], fetched in OnInitialize and passed as the default when writing
        /// the key array, so an array whose runtime type matches its DataType is written without
        /// type info.
        /// </summary>
        private DataSerializer m_keyArraySerializer;
        private DataSerializer m_valueArraySerializer;
        /// <summary>
        /// Delegate to GenericSerialize closed over the dictionary's key and value types; it is
        /// null until OnInitialize runs.
        /// </summary>
        private Action<SerializerContext, object> m_serialize;
        private Func<DeserializerContext, object> m_deserialize;

        public GenericDictionarySerializer(Type serializedType)
            : base(serializedType)
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            // For Dictionary<string, int>, keyType is string and valueType is int, and the
            // serializers below are requested for string[] and int[].
            Type[] genericArguments = DataType.GetGenericArguments();
            Type keyType = genericArguments[0];
            Type valueType = genericArguments[1];

            Type keyArrayType = keyType.MakeArrayType();
            Type valueArrayType = valueType.MakeArrayType();

            m_keyArraySerializer   = serializers.GetSerializer(keyArrayType);
            m_valueArraySerializer = serializers.GetSerializer(valueArrayType);

            // The generic method is resolved and closed once here, so each SerializeData call is a
            // plain delegate call rather than a reflection invoke; GetType() looks the method up
            // on the runtime class.
            MethodInfo serialize = GetType().GetMethod("GenericSerialize", BindingFlags.Instance | BindingFlags.NonPublic);
            serialize = serialize.MakeGenericMethod(keyType, valueType);
            m_serialize = (Action<SerializerContext, object>)Delegate.CreateDelegate(typeof(Action<SerializerContext, object>), this, serialize);

            MethodInfo deserialize = GetType().GetMethod("GenericDeserialize", BindingFlags.Instance | BindingFlags.NonPublic);
            deserialize = deserialize.MakeGenericMethod(keyType, valueType);
            m_deserialize = (Func<DeserializerContext, object>)Delegate.CreateDelegate(typeof(Func<DeserializerContext, object>), this, deserialize);
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            m_serialize(context, value);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return m_deserialize(context);
        }

        private void GenericSerialize<TKey, TValue>(SerializerContext context, object value)
        {
            // Dictionary enumerates Keys and Values in matching order, so index i of both arrays
            // forms one pair, and GenericDeserialize pairs them back by index.
            var dic = (Dictionary<TKey, TValue>)value;
            // The pair count comes before the two arrays: for {a:1, b:2} the stream holds 2, then
            // the key array, then the value array.
            context.Writer.WriteEncoded((uint)dic.Count);
            DataSerializer.Serialize(context, dic.Keys.ToArray(), m_keyArraySerializer);
            DataSerializer.Serialize(context, dic.Values.ToArray(), m_valueArraySerializer);
        }

        private object GenericDeserialize<TKey, TValue>(DeserializerContext context)
        {
            // Consumes the count so that the reader is positioned at the key array; the loop below
            // takes its bound from the key array's length.
            context.Reader.ReadEncodedUInt32();
            var keyArray = (TKey[])DataSerializer.Deserialize(context, m_keyArraySerializer);
            var valueArray = (TValue[])DataSerializer.Deserialize(context, m_valueArraySerializer);
            // Add throws ArgumentException when two keys are equal under LantedorEqualityComparer,
            // so a stream holding such keys fails here.
            var dic = new Dictionary<TKey, TValue>(keyArray.Length, LantedorEqualityComparer<TKey>.Default);
            for (int i = 0; i < keyArray.Length; i++)
            {
                dic.Add(keyArray[i], valueArray[i]);
            }
            return dic;
        }
    }

    internal class GenericListSerializer : DataSerializer
    {
        private DataSerializer m_arraySerializer;
        private Action<SerializerContext, object> m_serialize;
        private Func<DeserializerContext, object> m_deserialize;

        public GenericListSerializer(Type serializedType) 
            : base(serializedType)
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            Type itemType   = DataType.GetGenericArguments()[0];
            var itemsType   = itemType.MakeArrayType();
            m_arraySerializer = serializers.GetSerializer(itemsType);

            MethodInfo serialize = GetType().GetMethod("GenericSerialize", BindingFlags.Instance | BindingFlags.NonPublic);
            serialize = serialize.MakeGenericMethod(itemType);
            m_serialize = (Action<SerializerContext, object>)Delegate.CreateDelegate(typeof(Action<SerializerContext, object>), this, serialize);

            MethodInfo deserialize = GetType().GetMethod("GenericDeserialize", BindingFlags.Instance | BindingFlags.NonPublic);
            deserialize = deserialize.MakeGenericMethod(itemType);
            m_deserialize = (Func<DeserializerContext, object>)Delegate.CreateDelegate(typeof(Func<DeserializerContext, object>), this, deserialize);
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            m_serialize(context, value);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return m_deserialize(context);
        }

        private void GenericSerialize<T>(SerializerContext context, object value)
        {
            // ToArray copies exactly Count items, so the written array length equals the list's
            // count; the list's capacity is not recorded.
            var collection = (List<T>)value;
            DataSerializer.Serialize(context, collection.ToArray(), m_arraySerializer);
        }

        private object GenericDeserialize<T>(DeserializerContext context)
        {
            var collection = new List<T>(0);
            var array = (T[])DataSerializer.Deserialize(context, m_arraySerializer);
            // Capacity is set once the array length is known, so the list allocates its storage a
            // single time; for a 5-item array Capacity becomes 5 and the five Adds never grow it.
            collection.Capacity = array.Length;
            for (int i = 0; i < array.Length; i++)
            {
                collection.Add(array[i]);
            }
            return collection;
        }
    }

    internal class HashSetSerializer : DataSerializer
    {
        private DataSerializer m_arraySerializer;
        private Action<SerializerContext, object> m_serialize;
        private Func<DeserializerContext, object> m_deserialize;

        public HashSetSerializer(Type serializedType)
            : base(serializedType)
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            Type itemType = DataType.GetGenericArguments()[0];
            var itemsType = itemType.MakeArrayType();
            m_arraySerializer = serializers.GetSerializer(itemsType);

            MethodInfo serialize = GetType().GetMethod("GenericSerialize", BindingFlags.Instance | BindingFlags.NonPublic);
            serialize = serialize.MakeGenericMethod(itemType);
            m_serialize = (Action<SerializerContext, object>)Delegate.CreateDelegate(typeof(Action<SerializerContext, object>), this, serialize);

            MethodInfo deserialize = GetType().GetMethod("GenericDeserialize", BindingFlags.Instance | BindingFlags.NonPublic);
            deserialize = deserialize.MakeGenericMethod(itemType);
            m_deserialize = (Func<DeserializerContext, object>)Delegate.CreateDelegate(typeof(Func<DeserializerContext, object>), this, deserialize);
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            m_serialize(context, value);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return m_deserialize(context);
        }

        private void GenericSerialize<T>(SerializerContext context, object value)
        {
            var collection = (HashSet<T>)value;
            // The array is sized to Count and filled by CopyTo, so it holds each element once, in
            // the set's enumeration order.
            var items = new T[collection.Count];
            collection.CopyTo(items);
            DataSerializer.Serialize(context, items, m_arraySerializer);
        }

        private object GenericDeserialize<T>(DeserializerContext context)
        {
            var items = (T[])DataSerializer.Deserialize(context, m_arraySerializer);
            // Elements that are equal under the new comparer collapse into one: a set rebuilt from
            // [x, y] where x equals y has Count 1.
            return new HashSet<T>(items, LantedorEqualityComparer<T>.Default);
        }
    }
}
