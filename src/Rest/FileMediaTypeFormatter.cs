/*
 * Carries raw file bodies as application/octet-stream. On write, a byte[] goes into
 * ByteArrayContent and any other content is treated as a Stream. On read, the caller gets a byte[]
 * if it asked for byte[], and a MemoryStream rewound to the start for any Stream type.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Rest
{
    /// <summary>
    /// Sends and reads file bodies; handles only byte[] and Stream types.
    /// </summary>
    public class FileMediaTypeFormatter : MediaTypeFormatterBase
    {
        public FileMediaTypeFormatter(ILogger<FileMediaTypeFormatter> logger) : base(logger)
        {
            // WriteContentAsync uses entry 0 as the Content-Type, so this has to stay the first
            // media type in the list.
            this.SupportedMediaTypes.Add("application/octet-stream");
        }

        public override bool CanReadType(Type type)
        {
            // The check accepts any Stream subclass, so asking for Stream or for MemoryStream both
            // end in the MemoryStream branch of ReadContentAsync.
            return type == typeof(byte[]) || typeof(Stream).IsAssignableFrom(type);
        }

        public override bool CanWriteType(Type type)
        {
            return this.CanReadType(type);
        }

        public override Task WriteContentAsync(object request, Type type, object content, CancellationToken cancellationToken)
        {
            // Anything that is not a byte[] is cast to Stream; CanWriteType is what keeps other
            // types out of this method.
            HttpContent httpContent = content is byte[] bytes ? new ByteArrayContent(bytes) : (HttpContent) new StreamContent((Stream) content);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue(this.SupportedMediaTypes[0]);
            ((HttpRequestMessage) request).Content = httpContent;

            return Task.FromResult(0);
        }

        public override async Task<object> ReadContentAsync(object response, Type type, CancellationToken cancellationToken)
        {
            var content = ((HttpResponseMessage) response).Content;

            if (type == typeof(byte[]))
            {
                return await content.ReadAsByteArrayAsync();
            }

            // The response is disposed after reading, so the body is copied into memory.
            var stream = new MemoryStream();
            // The copy leaves the position at the end of the stream.
            await content.CopyToAsync(stream);
            // Rewinding lets the caller read from the first byte; without it, the caller would
            // read nothing.
            stream.Position = 0;

            return stream;
        }
    }
}
