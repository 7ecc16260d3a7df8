/*
 * Adds HTTP Basic credentials to an outgoing request, built as base64 of "username:password" in
 * UTF-8, and reads both values from the "username" and "password" keys of a configuration section.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace Rest
{
    /// <summary>
    /// Sends "Authorization: Basic base64(username:password)" when a username is set; without one
    /// the request is left alone.
    /// </summary>
    public class BasicAuthentication : IAuthentication
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public Task SetCredentialsAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(this.Username))
            {
                // A null Password becomes an empty string inside the interpolation, so Username
                // "user" with no password encodes "user:".
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{this.Username}:{this.Password}"));
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }

            // Nothing here is asynchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }

        public void Configure(IConfigurationSection options)
        {
            // A key that is missing from the section reads as null, and a null Username means no
            // header is sent at all.
            this.Username = options["username"];
            this.Password = options["password"];
        }
    }
}
