/*
 * Defines the base class for every serializer and the static entry points that frame each value in
 * the stream. Serialize writes either a reference token (for null or an object already registered)
 * or, when needed, LooseObjectInfo type info, then the serializer's TokenType, then the payload
 * from SerializeData. Deserialize reads tokens in a loop, registering assembly and type metadata
 * and switching serializer on LooseObjectInfo, until an ObjectData or ObjectReference token
 * produces a value. Subclasses write and read only the payload, and they obtain the serializers
 * they depend on in OnInitialize, which SerializerCollection calls when it builds them.
 */
using System;
using Lantedor.Reflection;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// Provides serialization logic for a type.
    /// </summary>
    public abstract class DataSerializer
    {
        /// <summary>
        /// Gets the type supported by the serializer.
        /// </summary>
        public Type DataType { get; private set; }

        /// <summary>
        /// Gets the token that describes how the object is serialized.
        /// </summary>
        public TokenTypes TokenType { get; private set; }

        /// <summary>
        /// Gets a boolean value indicating whether reference integrity must be kept . 
        /// </summary>
        public virtual bool KeepReferenceIntegrity { get { return false; } }

        /// <summary>
        /// Writes only the payload; the caller has already written any reference, type info and
        /// token.
        /// </summary>
        protected abstract void SerializeData(SerializerContext context, object value);

        /// <summary>
        /// Reads only the payload; Deserialize has already consumed the token before calling this.
        /// </summary>
        protected abstract object DeserializeData(DeserializerContext context);

        protected DataSerializer(Type serializedType)
        {
            this.DataType = serializedType;
            // ObjectData is the token that Deserialize treats as the start of a payload to be read
            // by the current default serializer.
            this.TokenType = TokenTypes.ObjectData;
        }

        /// <summary>
        /// Called when the serializer collection is initializing.
        /// </summary>
        /// <param name="serializers"></param>
        public virtual void OnInitialize(SerializerCollection serializers)
        {
        }

        /// <summary>
        /// A value whose runtime type is exactly T uses T's serializer as the default; a subclass
        /// instance gets VoidSerializer instead, and the overload below then looks up its own
        /// serializer and writes its type info.
        /// </summary>
        public static void Serialize<T>(SerializerContext context, object value)
        {
            // Note: 
            // Writing null should not be casted to T, so writing null when T is an intrface would be an error.
            DataSerializer serializer = (value != null && value.GetType() == typeof(T)) ? context.Serializers.GetSerializer(typeof(T)) : VoidSerializer.Instance;
            Serialize(context, value, serializer);
        }

        public static void Serialize(SerializerContext context, object value, DataSerializer defaultSerializer)
        {
            // Null needs no serializer and is written as the reserved reference id 0.
            if (value == null)
            {
                ObjectReference.NullReference.Serialize(context.Writer);
                return;
            }

            // Determine if we need to write the type because we need more precision
            DataSerializer serializer;
            bool typeSkipped;

            Type type = value.GetType();
            // For a Dog passed where the default serializer is Animal's, the types differ, so
            // Dog's serializer is looked up and Dog's type id is written as LooseObjectInfo so
            // that the reader can switch serializers.
            if (type == defaultSerializer.DataType)
            {
                serializer = defaultSerializer;
                typeSkipped = true;
            }
            else
            {
                serializer = context.Serializers.GetSerializer(type);
                typeSkipped = false;
            }

            // The reference lookup comes before any type info, so an object seen again costs only
            // a reference token; the shown reference-keeping serializers register the object
            // inside SerializeData, so its first occurrence is written in full.
            if (serializer.KeepReferenceIntegrity)
            {
                ObjectReference reference = context.GetReference(value);
                if (reference != null)
                {
                    reference.Serialize(context.Writer);
                    return;
                }
            }

            if (!typeSkipped)
            {
                uint typeId = context.GetTypeInfo(type).TypeId;
                var info = new LooseObjectInfo(typeId);
                info.Serialize(context.Writer);
            }
            
            // The token is written before the payload because Deserialize reads it to decide how
            // to continue.
            context.Writer.Write(serializer.TokenType);
            serializer.SerializeData(context, value);
        }

        public static T Deserialize<T>(DeserializerContext context)
        {
            // When T is object no specific serializer is known, so the stream must carry
            // LooseObjectInfo naming the actual type.
            DataSerializer serializer = (typeof(T) != typeof(object)) ? context.Serializers.GetSerializer(typeof(T)) : VoidSerializer.Instance;
            return (T)Deserialize(context, serializer);
        }

        public static object Deserialize(DeserializerContext context, DataSerializer defaultSerializer)
        {
            // Metadata tokens may come before the value; each one is registered and the loop
            // continues until a token yields an object.
            while (true)
            {
                TokenTypes tokenType = context.Reader.ReadTokenType();
                if (tokenType == TokenTypes.ObjectReference)
                {
                    ObjectReference reference = ObjectReference.Deserialize(context.Reader);
                    // Returns the object that the context holds for this reference id.
                    return context.GetReference(reference);
                }

                if (tokenType == TokenTypes.ObjectData)
                {
                    return defaultSerializer.DeserializeData(context);
                }

                if (tokenType == TokenTypes.AssemblyInfo)
                {
                    AssemblyData info = AssemblyData.Deserialize(context.Reader);
                    // Assembly and type entries are registered in the context so that later type
                    // ids in the stream can be resolved.
                    context.AddAssembly(info);
                    continue;
                }
                if (tokenType == TokenTypes.TypeInfo)
                {
                    TypeInfo info = TypeInfo.Deserialize(context.Reader);
                    context.AddType(info);
                    continue;
                }
                if (tokenType == TokenTypes.LooseObjectInfo)
                {
                    LooseObjectInfo info = LooseObjectInfo.Deserialize(context.Reader);
                    Type objectType = context.GetType(info.TypeId);
                    // Replaces the default serializer for this value only, so the ObjectData
                    // payload that follows is read with the concrete type's serializer.
                    defaultSerializer = context.Serializers.GetSerializer(objectType);
                    continue;
                }

                // Any other token value means the reader is not positioned at a value this loop
                // understands.
                throw new ArgumentOutOfRangeException();
            }
        }
    }
}
