/*
 * Read-only retry limits and timing, which an implementation can also load from configuration.
 */
using System;

using Microsoft.Extensions.Configuration;

namespace Rest.Configuration
{
  public interface IRetryPolicyConfiguration
  {
    Int32 MaxRetryCount { get; }
    TimeSpan RetryInterval { get; }
    TimeSpan RetryIncrement { get; }
    void Configure(IConfigurationSection options);
  }
}
