using System;
using Microsoft.Extensions.Logging;

namespace Rest.Logging
{
    /// <summary>
    /// Logger that is never enabled and drops every entry; used when no logger is given.
    /// </summary>
    public class NullLogger : ILogger
    {
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return false;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
        }
    }
}
