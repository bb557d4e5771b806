using System.Xml.Linq;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// This class is the core serializer for XElements.
    /// Since XElements are immutable, I've decided to store them with a reader/writer to ensure data consistency.
    /// While serializing, the element's value is serialized as a string.
    /// While deserializing, it is converted back into a XElement for consumption.
    /// </summary>
    internal class XElementSerializer : DataSerializer
    {
        #region Fields
        private DataSerializer m_stringSerializer;
        #endregion

        #region Constructors
        public XElementSerializer() : base(typeof(XElement))
        {
        }
        #endregion

        #region Initialization
        public override void OnInitialize(SerializerCollection serializers)
        {
            // Get the string serializer
            m_stringSerializer = PrimitiveRefSerializer.StringSerializer;            
        }
        #endregion

        #region Serialization
        protected override void SerializeData(SerializerContext context, object value)
        {
            // Serialize the data as a simple string
            XElement element = (XElement)value;
            Serialize(context, element.ToString(), m_stringSerializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            // Deserialize the data as a simple string
            string xmlContent = (string)Deserialize(context, m_stringSerializer);
            return new XElement(XElement.Parse(xmlContent));
        }
        #endregion
    }
}
