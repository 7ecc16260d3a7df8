/*
 * Holds a static logger factory used to create RetryPolicy loggers; it defaults to a no-op
 * factory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Rest
{
    public static class RestClientLogging
    {
        public static ILoggerFactory LoggerFactory { get; set; } = new NullLoggerFactory();
    }
}
