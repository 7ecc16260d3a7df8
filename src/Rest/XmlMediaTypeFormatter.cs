/*
 * Formatter for XML bodies built on XmlSerializer. WriteContentAsync serializes the content into
 * indented XML and attaches it as text/xml request content. ReadContentAsync reads the response
 * body as a string and deserializes it into the requested type. SerializeObject and
 * DeserializeObject are virtual and do the conversion in each direction. An empty or
 * whitespace-only body gives a null result instead of a parse error.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace Rest
{
    public class XmlMediaTypeFormatter : MediaTypeFormatterBase
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so the serialized string starts with the XML itself.
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);

        public XmlMediaTypeFormatter(ILogger<XmlMediaTypeFormatter> logger) : base(logger)
        {
            this.SupportedMediaTypes.Add("text/xml");
        }

        public override Task WriteContentAsync(object request, Type type, object content,
            CancellationToken cancellationToken)
        {
            var xml = this.SerializeObject(type, content);

            // If serialization yields an empty string, the request keeps no content.
            if (!string.IsNullOrEmpty(xml))
            {
                ((HttpRequestMessage) request).Content = new StringContent(xml, this.Encoding, "text/xml");
            }

            return Task.FromResult(0);
        }

        public override async Task<object> ReadContentAsync(object response, Type type,
            CancellationToken cancellationToken)
        {
            object content = null;
            // The whole body is read as a string first; the debug log below shows that raw XML.
            var xml = await ((HttpResponseMessage) response).Content.ReadAsStringAsync();

            if (!string.IsNullOrEmpty(xml))
            {
                content = this.DeserializeObject(type, xml);
            }

            if (this.Logger.IsEnabled(LogLevel.Debug))
            {
                this.Logger.LogDebug(xml);
            }

            return content;
        }

        public virtual string SerializeObject(Type type, object content)
        {
            string serializedObject = null;

            using (var memoryStream = new MemoryStream())
            {
                // The encoding given here is named in the XML declaration, and it matches the
                // encoding used to turn the bytes back into a string below.
                var xmlSettings = new XmlWriterSettings {Indent = true, Encoding = this.Encoding};

                // The writer is disposed before ToArray is called, so its buffered output has been
                // flushed into the stream.
                using (var writer = XmlWriter.Create(memoryStream, xmlSettings))
                {
                    var xmlSerializer = new XmlSerializer(type);
                    xmlSerializer.Serialize(writer, content);
                }

                // An encoding that writes a byte order mark would put it at the start of the
                // string, where DeserializeObject cannot read it.
                serializedObject = this.Encoding.GetString(memoryStream.ToArray());
            }

            return serializedObject;
        }

        public virtual object DeserializeObject(Type type, string xml)
        {
            object value = null;

            // Whitespace-only input also returns null without creating a serializer.
            if (!string.IsNullOrWhiteSpace(xml))
            {
                using (var textReader = new StringReader(xml))
                {
                    var xmlSerializer = new XmlSerializer(type);
                    value = xmlSerializer.Deserialize(textReader);
                }
            }

            return value;
        }
    }
}
