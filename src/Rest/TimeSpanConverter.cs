/*
 * Converts TimeSpan and nullable TimeSpan values for Json.NET through XmlConvert, which writes and
 * parses ISO 8601 durations.
 */
using System;
using System.Xml;
using Newtonsoft.Json;

namespace Rest
{
    /// <summary>
    /// Writes TimeSpan and TimeSpan? as ISO 8601 durations, e.g. "PT1M30S", and reads them back.
    /// </summary>
    public class TimeSpanConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // For example, TimeSpan.FromSeconds(90) is written as "PT1M30S".
            writer.WriteValue(XmlConvert.ToString((TimeSpan)value));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null value, which only the nullable TimeSpan can hold.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // The token is expected to be a string: "PT1M30S" parses back to 00:01:30, and
            // XmlConvert throws on anything that is not a duration.
            return XmlConvert.ToTimeSpan((string)reader.Value);
        }
    }
}
