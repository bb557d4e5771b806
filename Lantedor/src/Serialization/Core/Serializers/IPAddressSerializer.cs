/*
 * Serializes IPAddress as its address bytes, and IPEndPoint as those bytes followed by the port.
 * Both use the static byte-array and UInt32 primitive serializers directly instead of ones looked
 * up in the collection.
 */
using System.Net;

namespace Lantedor.Serialization.Core.Serializers
{
    class IPAddressSerializer : DataSerializer
    {
        private DataSerializer m_byteArraySerializer;

        public IPAddressSerializer()
            : base(typeof(IPAddress))
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            // Takes the static byte-array serializer and ignores the collection passed in.
            m_byteArraySerializer = PrimitiveSerializer.ByteArraySerializer;
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var address = (IPAddress)value;
            // GetAddressBytes returns 4 bytes for IPv4 and 16 for IPv6, and the IPAddress(byte[])
            // constructor accepts either length, so both address families are read back.
            DataSerializer.Serialize(context, address.GetAddressBytes(), m_byteArraySerializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var bytes = (byte[])DataSerializer.Deserialize(context, m_byteArraySerializer);
            return new IPAddress(bytes);
        }
    }

    class IPEndPointSerializer : DataSerializer
    {
        private DataSerializer m_byteArraySerializer;
        private DataSerializer m_uint32Serializer;

        public IPEndPointSerializer()
            : base(typeof(IPEndPoint))
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            m_byteArraySerializer = PrimitiveSerializer.ByteArraySerializer;
            m_uint32Serializer = PrimitiveSerializer.UInt32Serializer;
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var endPoint = (IPEndPoint)value;

            var addressBytes = endPoint.Address.GetAddressBytes();
            DataSerializer.Serialize(context, addressBytes, m_byteArraySerializer);

            // Ports lie between 0 and 65535, so the cast to uint and back to int keeps the value;
            // port 8080 is written as the uint 8080.
            var port = (uint)endPoint.Port;
            DataSerializer.Serialize(context, port, m_uint32Serializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var bytes = (byte[])DataSerializer.Deserialize(context, m_byteArraySerializer);
            var address = new IPAddress(bytes);

            // The unboxing cast needs the deserialized object to be a boxed uint; any other type
            // throws InvalidCastException.
            var port = (uint)DataSerializer.Deserialize(context, m_uint32Serializer);

            return new IPEndPoint(address, (int)port);
        }
    }
}
