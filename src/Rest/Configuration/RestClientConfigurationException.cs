using System;

namespace Rest.Configuration
{
    /// <summary>
    /// Thrown when the client configuration is missing.
    /// </summary>
    public class RestClientConfigurationException : Exception
    {
        public RestClientConfigurationException(string message) : base(message)
        {
        }
    }
}
