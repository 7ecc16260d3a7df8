using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace restClient
{
    /// <summary>
    /// Keeps one HttpClient per base address for later calls and logs through Trace.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly ConcurrentDictionary<Uri, HttpClient> clients = new ConcurrentDictionary<Uri, HttpClient>();

        /// <summary>
        /// Refresh token sent to "login/refresh"; the caller sets it after its login and each
        /// refresh replaces it with the rotated value.
        /// </summary>
        public static string Refreshtoken { get; set; }

        public HttpClient GetOrCreate(Uri baseUri)
        {
            return clients.GetOrAdd(baseUri, uri => new HttpClient { BaseAddress = uri });
        }

        public void LogError(Exception ex, string message)
        {
            Trace.TraceError($"{message} {ex}");
        }

        public void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
