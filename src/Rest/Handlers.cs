/*
 * Listener hooks that receive a RestClientContext, one for requests and one for responses, each
 * asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Rest
{
  public interface IHttpRequestListener
  {
    Task HandleAsync(RestClientContext context, CancellationToken cancellationToken);
  }

  public interface IHttpResponseListener
  {
    Task HandleAsync(RestClientContext context, CancellationToken cancellationToken);
  }
}
