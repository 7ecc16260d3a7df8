/*
 * Runs an asynchronous operation and repeats it after retryable failures, with pauses that grow by
 * a fixed increment. ExecuteAsync resets the interval and the counter, makes a first attempt
 * through TryExecuteAsync, and enters the retry loop only if that attempt failed and ShouldRetry
 * accepts the failure. Each attempt clears LastException and records its own failure there, and
 * ExecuteAsync rethrows it when the last attempt failed. Retries, LastException and RetryInterval
 * are instance state written by every run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Rest.Configuration;
using Rest.Logging;

namespace Rest
{
    public class RetryPolicy : IRetryPolicy
    {
        public RetryPolicy(ILogger<RetryPolicy> logger)
        {
            this.Logger = logger;
        }

        public RetryPolicy(IRetryPolicyConfiguration configuration, ILogger<RetryPolicy> logger)
        {
            this.Configuration = configuration ?? throw new RetryPolicyException("Configuration is not set");
            // A null logger is replaced with a NullLogger, so the logging calls below need no null
            // checks.
            this.Logger = logger ?? (ILogger) new NullLogger();
        }

        public RetryPolicy(IRetryPolicyConfiguration configuration) : this(configuration, null)
        {
        }

        public ILogger Logger { get; }

        public IRetryPolicyConfiguration Configuration { get; }

        /// <summary>
        /// Repeats made by the current run; reset at the start of each run.
        /// </summary>
        public int Retries { get; protected set; }

        public Exception LastException { get; protected set; }

        public TimeSpan RetryInterval { get; protected set; }

        public async Task ExecuteAsync(
            Func<Task> func,
            Func<IRetryPolicy, bool> condition,
            CancellationToken cancellationToken)
        {
            // Each run starts again from the configured first pause and no repeats.
            this.RetryInterval = this.Configuration.RetryInterval;
            this.Retries = 0;

            var result = await this.TryExecuteAsync(func, cancellationToken).ConfigureAwait(false);

            // If the first attempt succeeds, or its failure is not retryable, no pause happens and
            // the loop is skipped.
            if (!result.Succeed && this.ShouldRetry(condition))
            {
                while (true)
                {
                    // If the token is cancelled during the pause, Task.Delay throws, and the run
                    // ends with that cancellation instead of with LastException.
                    await Task.Delay(this.RetryInterval, cancellationToken).ConfigureAwait(false);

                    result = await this.TryExecuteAsync(func, cancellationToken).ConfigureAwait(false);
                    this.Logger.LogDebug("Operation has been repeated");

                    if (!result.Succeed)
                    {
                        // The pause grows only after a failure: with a 3-minute interval and a
                        // 3-minute increment, successive pauses are 3, 6 and 9 minutes.
                        this.RetryInterval = this.RetryInterval.Add(this.Configuration.RetryIncrement);
                    }

                    if (result.Succeed)
                    {
                        break;
                    }

                    // Retries is increased before the comparison. With MaxRetryCount 3, the first
                    // attempt is followed by at most 3 repeats. A value of 0 or less still allows
                    // one repeat, because the check comes after it.
                    if (++this.Retries >= this.Configuration.MaxRetryCount)
                    {
                        break;
                    }

                    if (!this.ShouldRetry(condition) || cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }

            // Each attempt clears LastException first, so it is non-null only when the last
            // attempt failed; after a final success the method returns normally.
            if (this.LastException != null)
            {
                throw this.LastException;
            }
        }

        protected virtual async Task<RetryContext> TryExecuteAsync(Func<Task> func, CancellationToken cancellationToken)
        {
            this.LastException = null;

            var context = new RetryContext
            {
                Succeed = true
            };

            try
            {
                await func.Invoke();
            }
            catch (Exception e)
            {
                // A failure that happens once cancellation is requested becomes an
                // OperationCanceledException; it is not recorded, so it is never retried.
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Logger.LogDebug("Operation has been cancelled");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    this.LastException = e;
                    context.Succeed = false;
                    this.Logger.LogError("Operation has failed");
                }
            }

            return context;
        }

        protected virtual bool ShouldRetry(Func<IRetryPolicy, bool> condition)
        {
            if (condition != null)
            {
                // The condition receives the policy itself, so it can inspect LastException or
                // Retries to decide whether to repeat.
                return condition.Invoke(this);
            }

            // With no condition, only these four exception types count as retryable, and any other
            // failure ends the run at once.
            return this.LastException is ServiceUnavailableException ||
                   this.LastException is InternalServerException ||
                   this.LastException is TimeoutException ||
                   this.LastException is CommunicationException;
        }
    }
}
