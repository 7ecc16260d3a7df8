/*
 * Holds the HTTP client settings: a one-minute timeout, 8 connections and a five-minute idle time
 * by default, plus empty request and response listener lists. Configure then overlays any of these
 * three values found in a configuration section.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Microsoft.Extensions.Configuration;

namespace Rest.Configuration
{
    public class HttpClientConfiguration : IHttpClientConfiguration
    {
        public HttpClientConfiguration()
        {
            HttpRequestListeners = new List<IHttpRequestListener>();
            HttpResponseListeners = new List<IHttpResponseListener>();
        }

        /// <summary>
        /// The TimeSpan arguments are hours, minutes and seconds, so this is one minute; the idle
        /// time below is five minutes.
        /// </summary>
        public TimeSpan Timeout { get; set; } = new TimeSpan(0, 1, 0);
        public int ConnectionLimit { get; set; } = 8;
        public TimeSpan ConnectionMaxIdleTime { get; set; } = new TimeSpan(0, 5, 0);
        public IList<IHttpRequestListener> HttpRequestListeners { get; set; }
        public IList<IHttpResponseListener> HttpResponseListeners { get; set; }

        /// <summary>
        /// Only keys that are present and parse are applied; a null section or bad values keep the
        /// current settings.
        /// </summary>
        public void Configure(IConfigurationSection options)
        {
            // The null-conditional index makes a null section count as a missing key, and the
            // short-circuit keeps options[...] from being read on a null section.
            if (!string.IsNullOrEmpty(options?["connectionLimit"])
                && int.TryParse(options["connectionLimit"], out var connectionLimit))
            {
                this.ConnectionLimit = connectionLimit;
            }

            // A value such as "00:02:30" parses to two and a half minutes; a value such as "abc"
            // fails TryParse and leaves Timeout unchanged.
            if (!string.IsNullOrEmpty(options?["timeout"])
                && TimeSpan.TryParse(options["timeout"], out var timeout))
            {
                this.Timeout = timeout;
            }

            if (!string.IsNullOrEmpty(options?["connectionMaxIdleTime"])
                && TimeSpan.TryParse(options["connectionMaxIdleTime"], out var connectionMaxIdleTime))
            {
                this.ConnectionMaxIdleTime = connectionMaxIdleTime;
            }
        }
    }
}
