/*
 * Json.NET converter that writes byte arrays as Base64 strings and reads them back from either a
 * plain Base64 string or an object holding that string under a "$value" property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Helpers
{
    public class ByteArrayConverter : JsonConverter
    {
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanConvert(System.Type objectType)
        {
            return typeof(byte[]).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JToken jToken = JToken.Load(reader);

            if (jToken == null)
                return null;

            // A string token or a "$value" member is Base64-decoded. An object without "$value"
            // and a null token both give null, while numbers, arrays and any other token throw.
            // Invalid Base64 text makes Convert.FromBase64String throw FormatException.
            switch (jToken.Type)
            {
                case JTokenType.String:
                    return System.Convert.FromBase64String((string)jToken);
                case JTokenType.Object:
                    string val = (string)jToken["$value"];
                    return val != null ? System.Convert.FromBase64String(val) : null;
                case JTokenType.Null:
                    return null;
                default:
                    throw new JsonSerializationException("Unknown byte array format.");
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // For example, the bytes 0x01 0x02 0x03 are written as "AQID".
            var base64String = System.Convert.ToBase64String((byte[])value);
            serializer.Serialize(writer, base64String);
        }
    }
}
