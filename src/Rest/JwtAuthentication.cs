/*
 * Adds a Bearer Authorization header carrying the access token, and reads that token from the
 * "accessToken" key of a configuration section.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Rest
{
    /// <summary>
    /// Sends "Authorization: Bearer &lt;token&gt;" when an access token is set.
    /// </summary>
    public class JwtAuthentication : IAuthentication
    {
        public string AccessToken { get; set; }

        public Task SetCredentialsAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A null or empty token sends no Authorization header, so the request goes out
            // unauthenticated.
            if (!string.IsNullOrEmpty(this.AccessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.AccessToken);
            }

            return Task.FromResult(0);
        }

        public void Configure(IConfigurationSection options)
        {
            this.AccessToken = options["accessToken"];
        }
    }
}
