/*
 * Exception for retry policy setup errors, such as the missing configuration rejected by the
 * RetryPolicy constructor.
 */
using System;

namespace Rest
{
    public class RetryPolicyException : RestClientException
    {
        public RetryPolicyException(string message) : base(message)
        {
        }

        public RetryPolicyException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
