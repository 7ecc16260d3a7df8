/*
 * Applies the base class's retry loop to operations that return a value. The typed ExecuteAsync
 * and TryExecuteAsync mirror the base methods, but each attempt's outcome is kept in a
 * RetryContext<TResult>, and the value from the successful attempt is returned. Retries,
 * RetryInterval, LastException and ShouldRetry come from the base class and are reset and used in
 * the same way. Repeats and failures are logged at information level rather than at the base
 * class's levels.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Rest.Configuration;
using Rest.Logging;

namespace Rest
{
    public class RetryPolicy<TResult> : RetryPolicy, IRetryPolicy<TResult>
    {
        public RetryPolicy(ILogger<RetryPolicy<TResult>> logger)
            : base(logger)
        {
        }

        public RetryPolicy(IRetryPolicyConfiguration configuration, ILogger<RetryPolicy<TResult>> logger)
            : base(configuration, logger)
        {
        }

        public async Task<TResult> ExecuteAsync(
            Func<Task<TResult>> func,
            Func<IRetryPolicy, bool> condition,
            CancellationToken cancellationToken)
        {
            this.RetryInterval = this.Configuration.RetryInterval;
            this.Retries = 0;

            // The Func<Task<TResult>> argument selects this typed overload; it is a separate
            // method, not an override of the base TryExecuteAsync.
            var result = await this.TryExecuteAsync(func, cancellationToken);

            if (!result.Succeed && this.ShouldRetry(condition))
            {
                while (true)
                {
                    await Task.Delay(this.RetryInterval, cancellationToken);

                    result = await this.TryExecuteAsync(func, cancellationToken);
                    this.Logger.LogInformation("Operation has been repeated");

                    if (!result.Succeed)
                    {
                        // As in the base class, the pause grows only after a failed repeat: 3, 6,
                        // 9 minutes for a 3-minute interval and increment.
                        this.RetryInterval = this.RetryInterval.Add(this.Configuration.RetryIncrement);
                    }

                    if (result.Succeed)
                    {
                        break;
                    }

                    // Counts before comparing, as the base class does, so MaxRetryCount 3 means at
                    // most 3 repeats after the first attempt.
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

            if (this.LastException != null)
            {
                // A failed last attempt throws here, so a failed context's default Result is never
                // returned to the caller.
                throw this.LastException;
            }

            return result.Result;
        }

        protected virtual async Task<RetryContext<TResult>> TryExecuteAsync(
            Func<Task<TResult>> func,
            CancellationToken cancellationToken)
        {
            this.LastException = null;

            var context = new RetryContext<TResult>
            {
                Succeed = true
            };

            try
            {
                // Result is set only when the call completes; after a failure it keeps the default
                // value of TResult.
                context.Result = await func.Invoke().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    this.Logger.LogDebug("Operation has cancelled");
                    // Once cancellation is requested, the failure is turned into an
                    // OperationCanceledException and not recorded as LastException.
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else
                {
                    this.LastException = e;
                    context.Succeed = false;
                    this.Logger.LogInformation("Operation has failed");
                }
            }

            return context;
        }
    }
}
