/*
 * Adds a constructor that passes a message to the base exception.
 */
using System;

namespace Rest.Configuration
{
    public partial class RestClientConfigurationException
    {
        public RestClientConfigurationException(string message) : base(message)
        {
        }
    }
}
