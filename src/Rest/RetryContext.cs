/*
 * Outcome of one attempt: a success flag, plus the returned value in the generic form.
 */
namespace Rest
{
    public class RetryContext
    {
        public bool Succeed { get; set; }
    }

    public class RetryContext<TResult> : RetryContext
    {
        public TResult Result { get; set; }
    }
}
