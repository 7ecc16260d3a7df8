/*
 * Formatter for plain text that handles only the string type. WriteContentAsync sends a string as
 * text/plain request content, and ReadContentAsync returns the response body as a string. Both log
 * the text at debug level.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Rest
{
    public class TextMediaTypeFormatter : MediaTypeFormatterBase
    {
        /// <summary>
        /// UTF8Encoding(false) writes no byte order mark before the text.
        /// </summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);

        public TextMediaTypeFormatter(ILogger<TextMediaTypeFormatter> logger) : base(logger)
        {
            this.SupportedMediaTypes.Add("text/plain");
        }

        public override bool CanReadType(Type type)
        {
            return type == typeof(string);
        }

        public override bool CanWriteType(Type type)
        {
            return type == typeof(string);
        }

        public override Task WriteContentAsync(object request, Type type, object content, CancellationToken cancelationToken)
        {
            // A null string leaves the request without any content.
            if (content != null)
            {
                ((HttpRequestMessage) request).Content = new StringContent((string) content, this.Encoding,
                    this.SupportedMediaTypes.First());
            }

            if (this.Logger.IsEnabled(LogLevel.Debug))
            {
                this.Logger.LogDebug((string) content);
            }

            // Nothing here is asynchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }

        public override async Task<object> ReadContentAsync(object response, Type type, CancellationToken cancelationToken)
        {
            // The whole body is read as a string, and the type argument is not used, since string
            // is the only readable type.
            var content = await ((HttpResponseMessage) response).Content.ReadAsStringAsync();

            if (this.Logger.IsEnabled(LogLevel.Debug))
            {
                this.Logger.LogDebug(content);
            }

            return content;
        }
    }
}
