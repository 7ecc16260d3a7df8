/*
 * XML element mirroring the three retry settings, copied onto a RetryPolicyConfiguration by
 * RestClientConfiguration.ToRetryPolicy.
 */
using System;
using System.Configuration;

namespace Rest.Configuration
{
  public class RetryPolicyConfigurationElement : ConfigurationElement
  {
    [ConfigurationProperty("maxRetryCount", IsRequired = false, DefaultValue = 0)]
    public Int32 MaxRetryCount
    {
      get { return (Int32)base["maxRetryCount"]; }
      set { base["maxRetryCount"] = value; }
    }
    /// <summary>
    /// The configuration system converts the string default to TimeSpan, so an absent attribute
    /// reads as TimeSpan.Zero.
    /// </summary>
    [ConfigurationProperty("retryInterval", IsRequired = false, DefaultValue = "00:00:00")]
    public TimeSpan RetryInterval
    {
      get { return (TimeSpan)base["retryInterval"]; }
      set { base["retryInterval"] = value; }
    }
    [ConfigurationProperty("retryIncrement", IsRequired = false, DefaultValue = "00:00:00")]
    public TimeSpan RetryIncrement
    {
      get { return (TimeSpan)base["retryIncrement"]; }
      set { base["retryIncrement"] = value; }
    }
  }
}
