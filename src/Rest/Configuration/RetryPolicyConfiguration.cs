/*
 * Holds retry settings and can fill them from the keys maxRetryCount, retryInterval and
 * retryIncrement, each parsed independently.
 */
using System;

using Microsoft.Extensions.Configuration;

namespace Rest.Configuration
{
  public class RetryPolicyConfiguration : IRetryPolicyConfiguration
  {
    public Int32 MaxRetryCount { get; set; }
    public TimeSpan RetryInterval { get; set; }
    public TimeSpan RetryIncrement { get; set; }

    public void Configure(IConfigurationSection options)
    {
      // A null section, or a missing, empty or unparsable value, leaves the property unchanged:
      // "abc" keeps MaxRetryCount at 0, while "00:00:05" gives a five-second interval.
      if (!String.IsNullOrEmpty(options?["maxRetryCount"]) && Int32.TryParse(options["maxRetryCount"], out Int32 maxRetryCount))
      {
        MaxRetryCount = maxRetryCount;
      }
      if (!String.IsNullOrEmpty(options?["retryInterval"]) && TimeSpan.TryParse(options["retryInterval"], out TimeSpan retryInterval))
      {
        RetryInterval = retryInterval;
      }
      if (!String.IsNullOrEmpty(options?["retryIncrement"]) && TimeSpan.TryParse(options["retryIncrement"], out TimeSpan retryIncrement))
      {
        RetryIncrement = retryIncrement;
      }
    }
  }
}
