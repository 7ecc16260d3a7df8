using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Rest.Logging;

namespace Rest
{
    /// <summary>
    /// Base of the media type formatters: subclasses fill SupportedMediaTypes and may narrow the
    /// types they take, which by default are all types.
    /// </summary>
    public abstract class MediaTypeFormatterBase : IMediaTypeFormatter
    {
        protected MediaTypeFormatterBase(ILogger logger)
        {
            this.Logger = logger ?? new NullLogger();
        }

        protected ILogger Logger { get; }

        public IList<string> SupportedMediaTypes { get; } = new List<string>();

        public virtual bool CanReadType(Type type)
        {
            return true;
        }

        public virtual bool CanWriteType(Type type)
        {
            return true;
        }

        public abstract Task WriteContentAsync(object request, Type type, object content, CancellationToken cancellationToken);

        public abstract Task<object> ReadContentAsync(object response, Type type, CancellationToken cancellationToken);
    }
}
