/*
 * Serializes and deserializes content for the listed media types; request and response are typed
 * as Object, and CanWriteType and CanReadType report whether a type is handled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rest
{
  public interface IMediaTypeFormatter
  {
    IList<String> SupportedMediaTypes { get; }

    Boolean CanWriteType(Type type);
    Boolean CanReadType(Type type);

    Task WriteContentAsync(Object request, Type type, Object content, CancellationToken cancellationToken);
    Task<Object> ReadContentAsync(Object response, Type type, CancellationToken cancellationToken);
  }
}
