/*
 * Exception the rest client manager throws, with or without an inner exception as its cause.
 */
using System;

namespace Rest
{
    public class RestClientManagerException : Exception
    {
        public RestClientManagerException(string message) : base(message)
        {
        }

        public RestClientManagerException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
