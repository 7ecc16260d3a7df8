namespace Rest
{
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <summary>
    /// Serializer for JSON request and response bodies sharing one settings instance: camel-case
    /// names, nulls omitted, ISO dates.
    /// </summary>
    public class JsonContentSerializer : IContentSerializer
    {
        private readonly JsonSerializerSettings jsonSerializerSettings;

        private const string JsonContentType = "application/json";

        /// <summary>
        /// Initializes a new instance of the <see cref="JsonContentSerializer"/> class.
        /// </summary>
        public JsonContentSerializer()
        {
            Encoding = Encoding.UTF8;
            ContentType = JsonContentType;
            Accept = JsonContentType;
            jsonSerializerSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = NullValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.None,
                DateTimeZoneHandling = DateTimeZoneHandling.Unspecified
            };

            // Time spans go through TimeSpanConverter instead of the default conversion.
            jsonSerializerSettings.Converters.Add(new TimeSpanConverter());
        }

        /// <summary>
        /// Gets or sets the content type.
        /// </summary>
        /// <value>
        /// The content type.
        /// </value>
        public string ContentType { get; set; }

        /// <summary>
        /// Gets or sets the accept.
        /// </summary>
        /// <value>
        /// The accept.
        /// </value>
        public string Accept { get; set; }

        /// <summary>
        /// Gets or sets the encoding.
        /// </summary>
        /// <value>
        /// The encoding.
        /// </value>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Deserializes the specified value to the specified type.
        /// </summary>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="value">The value.</param>
        /// <returns>The deserialized value.</returns>
        public virtual TResult Deserialize<TResult>(string value)
        {
            // Null, empty or whitespace-only text yields default(TResult), which is null for
            // reference types and zero or false for value types, without calling the JSON reader.
            var result = default(TResult);
            if (!string.IsNullOrWhiteSpace(value))
            {
                result = JsonConvert.DeserializeObject<TResult>(value, this.jsonSerializerSettings);
            }
            return result;
        }

        /// <summary>
        /// Serializes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="indent">if set to <c>true</c> [indent].</param>
        /// <returns>
        /// The serialized result.
        /// </returns>
        public virtual string Serialize(object value, bool indent)
        {
            // A null value returns null rather than the JSON literal "null", so callers can tell
            // there is no body.
            string serialized = null;
            if (value != null)
            {
                // The formatting is chosen for this call only and handed to SerializeObject, so
                // the shared settings object is never changed.
                Formatting formatting = this.jsonSerializerSettings.Formatting;
                if (indent)
                {
                    formatting = Formatting.Indented;
                }

                serialized = JsonConvert.SerializeObject(value, formatting, this.jsonSerializerSettings);
            }

            return serialized;
        }

    }
}
