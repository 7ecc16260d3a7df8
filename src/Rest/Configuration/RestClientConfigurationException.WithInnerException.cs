/*
 * Adds a constructor that keeps the underlying cause alongside the configuration error message.
 */
using System;

namespace Rest.Configuration
{
  public partial class RestClientConfigurationException : RestClientException
  {
    public RestClientConfigurationException(String message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
