/*
 * Turns request objects into JSON string content and turns response bodies back into objects
 * through one JsonContentSerializer, whose Accept value is the media type registered here. Because
 * the target type is only known at runtime, reading calls the generic Deserialize through
 * reflection. A null serialization leaves the request without a body, and a blank response body
 * reads as null.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Rest
{
    /// <summary>
    /// Sends and reads bodies as JSON through JsonContentSerializer.
    /// </summary>
    public class JsonMediaTypeFormatter : MediaTypeFormatterBase
    {
        /// <summary>
        /// The generic method definition is looked up once and closed over the requested type on
        /// every read in ReadContentAsync.
        /// </summary>
        private static readonly MethodInfo Deserialize = typeof(JsonContentSerializer).GetMethod(nameof(JsonContentSerializer.Deserialize));

        private readonly JsonContentSerializer serializer = new JsonContentSerializer();

        public JsonMediaTypeFormatter(ILogger<JsonMediaTypeFormatter> logger) : base(logger)
        {
            // The serializer's Accept value is the media type this formatter answers to; the tests
            // check that "application/json" is sent in the Accept header.
            this.SupportedMediaTypes.Add(this.serializer.Accept);
        }

        public override Task WriteContentAsync(object request, Type type, object content, CancellationToken cancellationToken)
        {
            var json = this.serializer.Serialize(content, false);

            // A null value leaves the request without a body.
            if (json != null)
            {
                ((HttpRequestMessage) request).Content = new StringContent(json, this.serializer.Encoding, this.serializer.ContentType);
            }

            return Task.FromResult(0);
        }

        public override async Task<object> ReadContentAsync(object response, Type type, CancellationToken cancellationToken)
        {
            var json = await ((HttpResponseMessage) response).Content.ReadAsStringAsync();

            // The check skips the call entirely when debug logging is off, for example with
            // NullLogger, which is never enabled.
            if (this.Logger.IsEnabled(LogLevel.Debug))
            {
                this.Logger.LogDebug(json);
            }

            // An empty body gives null, whatever the type asked for.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Because the call goes through MethodInfo.Invoke, an exception thrown by Deserialize
            // reaches the caller wrapped in a TargetInvocationException.
            return Deserialize.MakeGenericMethod(type).Invoke(this.serializer, new object[] { json });
        }
    }
}
