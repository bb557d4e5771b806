/*
 * Turns a Plate record into one flat JSON object for the web service, keyed by the C# property
 * names. The nested analytics value is handed back to the serializer. CanRead is false, so
 * Newtonsoft.Json does not use this converter when reading, and ReadJson is never reached that
 * way.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
using Newtonsoft.Json;
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Converters
{
    public class JsonConvertPlateConverter : JsonConverter
    {
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            // This is an exact type match, so subclasses of Plate are not handled by this
            // converter.
            return objectType == typeof (Plate);
        }    

        public override bool CanRead => false;
        public override bool CanWrite => true;

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();

            // The start and end of the object sit outside this check, so a value that is not a
            // Plate still produces an empty object {}.
            if (value is Plate)
            {
                var plate = value as Plate;
                // The keys come from nameof, so renaming a Plate property changes the JSON key the
                // web service receives.
                writer.WritePropertyName(nameof(Plate.Id));
                writer.WriteValue(plate.Id);
                writer.WritePropertyName(nameof(Plate.PlateRead));
                writer.WriteValue(plate.PlateRead);
                writer.WritePropertyName(nameof(Plate.TimeStamp));
                writer.WriteValue(plate.TimeStamp);
                writer.WritePropertyName(nameof(Plate.Latitude));
                writer.WriteValue(plate.Latitude);
                writer.WritePropertyName(nameof(Plate.Longitude));
                writer.WriteValue(plate.Longitude);
                writer.WritePropertyName(nameof(Plate.ContextCameraName));
                writer.WriteValue(plate.ContextCameraName);
                writer.WritePropertyName(nameof(Plate.ContextImage));
                writer.WriteValue(plate.ContextImage);
                writer.WritePropertyName(nameof(Plate.LprCameraName));
                writer.WriteValue(plate.LprCameraName);
                writer.WritePropertyName(nameof(Plate.PlateImage));
                writer.WriteValue(plate.PlateImage);
                writer.WritePropertyName(nameof(Plate.SourceUrl));
                writer.WriteValue(plate.SourceUrl);
                writer.WritePropertyName(nameof(Plate.PlateAnalytics));
                // This uses Serialize rather than WriteValue, so the nested object is written with
                // the serializer's own settings and any converters registered on it.
                serializer.Serialize(writer, plate.PlateAnalytics); 
            }

            writer.WriteEndObject();
        }
    }
}
