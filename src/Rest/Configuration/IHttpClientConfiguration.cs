/*
 * Describes HTTP client settings (timeout, connection limit, idle time) plus the request and
 * response listeners, and a way to load them from configuration.
 */
using System;
using System.Collections.Generic;

using Microsoft.Extensions.Configuration;

namespace Rest.Configuration
{
  public interface IHttpClientConfiguration
  {
    TimeSpan Timeout { get; set; }
    Int32 ConnectionLimit { get; set; }
    TimeSpan ConnectionMaxIdleTime { get; set; }
    IList<IHttpRequestListener> HttpRequestListeners { get; set; }
    IList<IHttpResponseListener> HttpResponseListeners { get; set; }
    void Configure(IConfigurationSection options);
  }
}
