/*
 * Serializes arrays of any element type as an encoded length followed by each element, written
 * through DataSerializer.Serialize with the element serializer as the default. OnInitialize checks
 * that the type is an array, fetches the element serializer, and binds the generic methods to the
 * element type as delegates, so it must run before any use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Lantedor.Serialization.Core.Serializers
{
    internal class ObjectArraySerializer : DataSerializer
    {
        private DataSerializer m_itemSerializer;
        private Action<SerializerContext, object> m_serialize;
        private Func<DeserializerContext, object> m_deserialize;

        public ObjectArraySerializer(Type serializedType)
            : base(serializedType)
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            // Any non-array type is rejected here, before GetElementType could return null.
            if (!DataType.IsArray)
                throw new InvalidOperationException("DataType must be an array type.");

            Type itemType = DataType.GetElementType();
            m_itemSerializer = serializers.GetSerializer(itemType);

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
            var array = (T[])value;
            // Every element goes through the full Serialize path, so a string[] holding [null,
            // "a"] is written as the length 2, a null reference, then the string; an item whose
            // runtime type differs from the element type also gets its own type info.
            context.Writer.WriteEncoded((uint)array.Length);
            for (int i = 0; i < array.Length; i++)
            {
                DataSerializer.Serialize(context, array[i], m_itemSerializer);
            }
        }

        private object GenericDeserialize<T>(DeserializerContext context)
        {
            var length = context.Reader.ReadEncodedUInt32();
            // Items are collected in a list and then copied to a T[]; a length of 0 gives an empty
            // array.
            var result = new List<T>();
            for (uint i = 0; i < length; i++)
            {
                // Each item may arrive as a back-reference, as metadata followed by data, or as a
                // null reference, and Deserialize handles all three.
                result.Add((T)DataSerializer.Deserialize(context, m_itemSerializer));
            }
            return result.ToArray();
        }
    }
}
