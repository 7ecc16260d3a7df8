using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace restClient
{
    /// <summary>
    /// Keeps one handler, and so one connection pool, per base address and gives each caller its
    /// own HttpClient on it, whose headers and timeout are that caller's; logs through Trace.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly ConcurrentDictionary<Uri, HttpMessageHandler> handlers = new ConcurrentDictionary<Uri, HttpMessageHandler>();

        /// <summary>
        /// Refresh token sent to "login/refresh"; the caller sets it after its login and each
        /// refresh replaces it with the rotated value.
        /// </summary>
        public static string Refreshtoken { get; set; }

        public HttpClient GetOrCreate(Uri baseUri)
        {
            return new HttpClient(handlers.GetOrAdd(baseUri, uri => new HttpClientHandler()), false) { BaseAddress = baseUri };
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
