/*
 * Defines authenticators that add credentials to an outgoing HttpRequestMessage and take their
 * settings from configuration; revokable ones can also use a request context to decide whether to
 * revoke those credentials.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;

namespace Rest
{
  public interface IAuthentication
  {
    Task SetCredentialsAsync(HttpRequestMessage request, CancellationToken cancellationToken);
    void Configure(IConfigurationSection options);
  }
  public interface IRevokableAuthentication : IAuthentication
  {
    Task<bool> ShouldRevokeCredentialsAsync(RestClientContext context, CancellationToken cancellationToken);
    Task RevokeCredentialsAsync(CancellationToken cancellationToken);
  }
}
