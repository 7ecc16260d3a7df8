using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rest.Serialization
{
    /// <summary>
    /// Reads JSON objects into Dictionary instances whose keys go through PropertyNameResolver;
    /// writing is left to the default serializer.
    /// </summary>
    public class DictionaryConverter : JsonConverter
    {
        /// <summary>
        ///     A function that resolves the property name in deserialization.
        /// </summary>
        public Func<string, string> PropertyNameResolver { get; set; }

        public DictionaryConverter()
        {
            // Keys become PascalCase by default; set to null to keep them as sent.
            this.PropertyNameResolver = ToPascalCase;
        }

        /// <summary>
        /// False so the serializer never calls the empty WriteJson.
        /// </summary>
        public override bool CanWrite => false;


        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }

        public override bool CanConvert(Type objectType)
        {
            // Matches only IDictionary<,> and Dictionary<,>, not other dictionary types.
            return
                objectType.GetTypeInfo().IsGenericType &&
                (objectType.GetGenericTypeDefinition() == typeof(IDictionary<,>) ||
                 objectType.GetGenericTypeDefinition() == typeof(Dictionary<,>));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            return this.ReadValue(reader, objectType);
        }

        /// <summary>
        ///     Read token by its token type and convert it to object.
        /// </summary>
        private object ReadValue(JsonReader reader, Type objectType)
        {
            // Comments before a value are skipped; ending inside them is an error.
            while (reader.TokenType == JsonToken.Comment)
            {
                if (!reader.Read())
                {
                    throw new JsonSerializationException("Unexpected end when reading dictionary");
                }
            }

            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    // Nested objects get the key and value types of the dictionary type passed in.
                    return this.ReadObject(reader, objectType);

                case JsonToken.StartArray:
                    return this.ReadList(reader, objectType);

                case JsonToken.Integer:
                    // JSON integers are boxed as Int64. Convert it to an Int32 if this is small enough
                    // to be stored in an Int32 ... this is almost always better since the box is 
                    // smaller and mathematical operations go faster.
                    if (reader.Value is long && (long) reader.Value <= int.MaxValue && (long) reader.Value >= int.MinValue)
                    {
                        return Convert.ToInt32(reader.Value);
                    }

                    return reader.Value;

                case JsonToken.Float:
                    // Decimal keeps decimal fractions such as 0.1 exact; numbers beyond decimal's
                    // range stay double.
                    try
                    {
                        return Convert.ToDecimal(reader.Value);
                    }
                    catch (OverflowException)
                    {
                        return reader.Value;
                    }

                case JsonToken.Date:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                case JsonToken.Undefined:
                case JsonToken.Bytes:
                    return reader.Value;

                default:
                    throw new JsonSerializationException(String.Format("Unexpected token when converting dictionary: '{0}'",
                        reader.TokenType));
            }
        }

        /// <summary>
        ///     Read json list values from reader.
        /// </summary>
        private object ReadList(JsonReader reader, Type objectType)
        {
            // Arrays become List<object> whatever the element type of the dictionary.
            var list = new List<object>();

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Comment:
                        break;

                    default:
                        list.Add(this.ReadValue(reader, objectType));
                        break;

                    // Sits after default, but a switch matches by label, not order, so EndArray
                    // still ends the list.
                    case JsonToken.EndArray:
                        return list;
                }
            }

            throw new JsonSerializationException("Unexpected end when reading dictionary");
        }

        /// <summary>
        ///     Read json object values from reader.
        /// </summary>
        private object ReadObject(JsonReader reader, Type objectType)
        {
            // Built from the declared type's arguments, so a key type other than string will not
            // accept the string keys added below.
            var dictionary = (IDictionary) Activator.CreateInstance(
                typeof(Dictionary<,>).MakeGenericType(
                    new[]
                    {
                        objectType.GenericTypeArguments[0],
                        objectType.GenericTypeArguments[1]
                    }));

            // A nested object is read with the value type when that is a dictionary too, and a
            // value of another type is converted to the value type.
            var valueType = objectType.GenericTypeArguments[1];
            var nestedType = this.CanConvert(valueType) ? valueType : objectType;

            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.PropertyName:
                        // When two names resolve to the same key the later value wins.
                        var propertyName = this.PropertyNameResolver != null 
                            ? this.PropertyNameResolver(reader.Value.ToString())
                            : reader.Value.ToString();

                        // Moves from the property name onto its value.
                        if (!reader.Read())
                        {
                            throw new JsonSerializationException("Unexpected end when reading dictionary");
                        }

                        var value = this.ReadValue(reader, nestedType);

                        dictionary[propertyName] = value == null || valueType.IsInstanceOfType(value) ? value : JToken.FromObject(value).ToObject(valueType);
                        break;

                    case JsonToken.EndObject:
                        return dictionary;
                }
            }

            throw new JsonSerializationException("Unexpected end when reading dictionary");
        }

        /// <summary>
        ///     Convert value text to title case.
        /// </summary>
        private static string ToPascalCase(string value)
        {
            // Empty strings and names not starting with a lower case letter are returned
            // unchanged.
            if (string.IsNullOrEmpty(value) || !char.IsLower(value[0]))
            {
                return value;
            }

            // Only the first letter changes, e.g. "userName" becomes "UserName".
            var result = char.ToUpperInvariant(value[0]).ToString();

            if (value.Length > 1)
            {
                result += value.Substring(1);
            }

            return result;
        }
    }
}
