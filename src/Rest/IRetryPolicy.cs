/*
 * Runs an asynchronous operation under retry and passes the policy itself to the condition, so the
 * condition can inspect LastException; the generic form also returns the operation's result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rest
{
  public interface IRetryPolicy
  {
    Exception LastException { get; }
    Task ExecuteAsync(Func<Task> func, Func<IRetryPolicy, Boolean> condition, CancellationToken cancellationToken);
  }

  public interface IRetryPolicy<TResult> : IRetryPolicy
  {
    Task<TResult> ExecuteAsync(Func<Task<TResult>> func, Func<IRetryPolicy, Boolean> condition, CancellationToken cancellationToken);
  }
}
