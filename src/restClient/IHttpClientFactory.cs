using System;
using System.Net.Http;

namespace restClient
{
    /// <summary>
    /// Hands Client&lt;T&gt; its HttpClient for a base address and takes its log lines.
    /// </summary>
    public interface IHttpClientFactory
    {
        HttpClient GetOrCreate(Uri baseUri);
        void LogError(Exception ex, string message);
        void LogWarning(string message);
    }
}
