using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Converters
{
    /// <summary>
    /// Reads and writes a <typeparamref name="T"/> with JsonConvert's own default settings instead of the
    /// web service's (so, for instance, its enums stay numbers although the web service writes enums
    /// as strings).
    /// </summary>
    public class JsonConvertConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            return token.Type == JTokenType.Null ? default(T) : JsonConvert.DeserializeObject<T>(token.ToString(Formatting.None));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteRawValue(JsonConvert.SerializeObject(value));
        }
    }
}
