namespace Rest
{
    /// <summary>
    /// The requested resource does not exist (404).
    /// </summary>
    public class NotFoundException : RestClientException
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The request lacks valid credentials (401).
    /// </summary>
    public class UnauthorizedException : RestClientException
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The credentials do not allow access (403).
    /// </summary>
    public class ForbiddenException : RestClientException
    {
        public ForbiddenException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The request parameters are invalid (400).
    /// </summary>
    public class BadRequestException : RestClientException
    {
        public BadRequestException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The service is unavailable (503).
    /// </summary>
    public class ServiceUnavailableException : RestClientException
    {
        public ServiceUnavailableException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The server failed while handling the request (500).
    /// </summary>
    public class InternalServerException : RestClientException
    {
        public InternalServerException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Any other client error reply (4xx).
    /// </summary>
    public class ClientErrorException : RestClientException
    {
        public ClientErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Any other server error reply (5xx).
    /// </summary>
    public class ServerErrorException : RestClientException
    {
        public ServerErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The service could not be reached.
    /// </summary>
    public class CommunicationException : RestClientException
    {
        public CommunicationException(string message) : base(message)
        {
        }
    }
}
