/*
 * Caches one rest client per URL and creates it with fixed settings the first time that URL is
 * requested. Get checks for disposal and an empty URL, then calls GetOrAdd, which calls OnCreate
 * only for URLs not yet cached. OnCreate is virtual, so a subclass can change how clients are
 * built. An explicit Dispose disposes and clears every cached client; the finalizer only marks the
 * manager as disposed.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Rest.Configuration;

namespace Rest
{
    public class RestClientManager : IRestClientManager
    {
        private bool disposed;

        protected ILogger Logger { get; }

        private readonly ConcurrentDictionary<string, IRestClient> restClients =
            new ConcurrentDictionary<string, IRestClient>();

        public RestClientManager(ILogger<RestClientManager> logger)
        {
            this.Logger = logger;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual IRestClient Get(string url)
        {
            this.ThrowIfDisposed();

            // The URL is used as the cache key exactly as given, so two strings that differ only
            // in case or a trailing slash get separate clients.
            if (string.IsNullOrEmpty(url))
            {
                throw new RestClientManagerException("Failed to resolve rest client. Url is not set");
            }

            // If two calls race for the same new URL, OnCreate may run for both, but only one
            // client is stored and both callers receive it.
            return this.restClients.GetOrAdd(url, this.OnCreate);
        }

        ~RestClientManager()
        {
            this.Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // Only an explicit Dispose disposes the clients; the finalizer leaves them to
                // whoever still holds them.
                if (disposing && this.restClients != null)
                {
                    foreach (var restClient in this.restClients.Values)
                    {
                        restClient?.Dispose();
                    }

                    this.restClients.Clear();
                }

                // This is set on the finalizer path too, so any later Get throws
                // RestClientManagerException.
                this.disposed = true;
            }
        }

        protected virtual void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new RestClientManagerException("Rest client manager is disposed");
            }
        }

        protected virtual IRestClient OnCreate(string url)
        {
            // Every URL gets the same settings: a three-minute timeout, 100 connections, a
            // 15-minute idle time and up to 3 retries. With a 3-minute first pause and a 3-minute
            // increment, the pauses are 3, 6 and 9 minutes.
            var configuration = new RestClientConfiguration
            {
                Uri = url,
                HttpClient = new HttpClientConfiguration
                {
                    Timeout = new TimeSpan(0, 3, 0),
                    ConnectionLimit = 100,
                    ConnectionMaxIdleTime = new TimeSpan(0, 15, 0)
                },
                RetryPolicy = new RetryPolicyConfiguration
                {
                    MaxRetryCount = 3,
                    RetryInterval = TimeSpan.FromMinutes(3),
                    RetryIncrement = TimeSpan.FromMinutes(3)
                }
            };

            // The client's logger comes from the static RestClientLogging factory, not from the
            // logger injected into this manager.
            return new RestClient(configuration, RestClientLogging.LoggerFactory.CreateLogger<RestClient>());
        }
    }
}
