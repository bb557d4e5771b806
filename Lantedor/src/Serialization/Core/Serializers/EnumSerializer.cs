/*
 * Serializes enum values as their underlying integral value and leaves the bytes to the serializer
 * for that integral type. Create picks the closed generic type by reflection, and OnInitialize
 * fetches the underlying serializer.
 */
using System;

using Lantedor.Utils;

namespace Lantedor.Serialization.Core.Serializers
{
    class EnumSerializer
    {
        /// <summary>
        /// For an enum declared with byte as its underlying type, this builds
        /// EnumSerializer&lt;TheEnum, byte&gt;, which then writes values through the byte
        /// serializer.
        /// </summary>
        public static DataSerializer Create(Type enumType)
        {
            var underlyingType = Enum.GetUnderlyingType(enumType);
            var serializerType = typeof(EnumSerializer<,>).MakeGenericType(enumType, underlyingType);
            // Relies on the public parameterless constructor of the closed type.
            return (DataSerializer)Activator.CreateInstance(serializerType);
        }
    }

    class EnumSerializer<TEnum, TUnderlying>
        : DataSerializer
        where TEnum : struct
        where TUnderlying : struct
    {
        private DataSerializer m_underlyingSerializer;

        public EnumSerializer()
            : base(typeof(TEnum))
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            m_underlyingSerializer = serializers.GetSerializer(typeof(TUnderlying));
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var underlyingValue = FastEnumUnconstrained<TEnum>.FromObject(value);
            // The underlying value is written with the underlying type's serializer as the
            // default, so the stream stores a plain integral value and not the enum's type.
            DataSerializer.Serialize(context, FastEnum.ToBoxedUnderlyingType(underlyingValue), m_underlyingSerializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var underlyingValue = DataSerializer.Deserialize(context, m_underlyingSerializer);
            return FastEnumUnconstrained<TEnum>.FromObject(underlyingValue);
        }
    }
}
