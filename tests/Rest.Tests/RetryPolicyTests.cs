/*
 * Tests for the retry policy and the client manager, using short fixed intervals so that retries
 * finish quickly. The retry tests count how often a delegate is called. A delegate that keeps
 * throwing a retryable exception must run once plus MaxRetryCount times, and a second run on the
 * same policy must repeat that count. The manager tests check that clients are cached per URL and
 * that they keep working after the manager's non-disposing cleanup path runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;
using Xunit;

namespace Rest.Tests
{
    public class RetryPolicyTests
    {
        /// <summary>
        /// Three retries with 5 ms intervals keep the waits short. The tests below compute their
        /// expected call counts from MaxRetryCount, so changing it changes those numbers.
        /// </summary>
        private static readonly RetryPolicyConfiguration Quick = new RetryPolicyConfiguration
        {
            MaxRetryCount = 3,
            RetryInterval = TimeSpan.FromMilliseconds(5),
            RetryIncrement = TimeSpan.FromMilliseconds(5)
        };

        [Fact]
        public async Task FailingOperation_IsRepeatedMaxRetryCountTimesOnEveryRun()
        {
            var policy = new RetryPolicy(Quick);

            // Two runs on one policy instance: with MaxRetryCount 3, each run must reach 4 calls.
            // This fails if retry state carries over from the first run.
            for (var run = 0; run < 2; run++)
            {
                var calls = 0;
                await Assert.ThrowsAsync<ServiceUnavailableException>(() => policy.ExecuteAsync(() =>
                {
                    calls++;
                    throw new ServiceUnavailableException("down");
                }, null, CancellationToken.None));

                Assert.Equal(1 + Quick.MaxRetryCount, calls);
            }
        }

        [Fact]
        public async Task OtherFailureOrRefusingCondition_StopsRetries()
        {
            var policy = new RetryPolicy(Quick);
            var calls = 0;
            // ArgumentException is not retried, so the delegate runs exactly once and the
            // exception comes out unchanged.
            await Assert.ThrowsAsync<ArgumentException>(() => policy.ExecuteAsync(() =>
            {
                calls++;
                throw new ArgumentException("bad");
            }, null, CancellationToken.None));
            Assert.Equal(1, calls);

            calls = 0;
            // The condition given as the second argument returns true only while calls is below 2.
            // The first failure is therefore retried and the second stops the loop, giving 2 calls
            // instead of 4.
            await Assert.ThrowsAsync<ServiceUnavailableException>(() => policy.ExecuteAsync(() =>
            {
                calls++;
                throw new ServiceUnavailableException("down");
            }, p => calls < 2, CancellationToken.None));
            Assert.Equal(2, calls);
        }

        [Fact]
        public async Task TypedPolicy_ReturnsValueOfSucceedingAttempt()
        {
            var policy = new RetryPolicy<string>(Quick, null);

            for (var run = 0; run < 2; run++)
            {
                var calls = 0;
                // The expression ++calls < 4 throws on calls 1 to 3 and returns on call 4. That is
                // the last attempt that one first try plus three retries allows, so the result is
                // "done 4".
                var result = await policy.ExecuteAsync(() => ++calls < 4 ? throw new TimeoutException() : Task.FromResult("done " + calls), null, CancellationToken.None);
                Assert.Equal("done 4", result);
            }

            var failures = 0;
            // Here the failure arrives as a faulted task instead of a synchronous throw. It must
            // still be retried three times after the first call.
            await Assert.ThrowsAsync<TimeoutException>(() => policy.ExecuteAsync(() => { failures++; return Task.FromException<string>(new TimeoutException()); }, null, CancellationToken.None));
            Assert.Equal(1 + Quick.MaxRetryCount, failures);
        }

        [Fact]
        public void MissingConfiguration_Throws()
        {
            // The cast selects the constructor overload that takes IRetryPolicyConfiguration. A
            // null configuration must raise RetryPolicyException.
            Assert.Throws<RetryPolicyException>(() => new RetryPolicy((IRetryPolicyConfiguration) null));
        }

        [Fact]
        public async Task GetAsync_RetriesAfterServiceUnavailable()
        {
            var replies = 0;
            // Interlocked.Increment is used because the server handles each request on its own
            // task. Only the first reply is 503, so one retry must reach the 200 body.
            using (var server = new TestServer((request, response) => Interlocked.Increment(ref replies) == 1
                       ? TestServer.Reply(response, 503)
                       : TestServer.Reply(response, 200, "{\"id\":5,\"name\":\"later\"}")))
            using (var client = RestClientTests.Create(server, x => x.RetryPolicy = Quick))
            {
                var item = await client.GetAsync<Item>("items/5", null, CancellationToken.None);

                Assert.Equal("later", item.Name);
                // Exactly two requests reach the server: the 503 and the successful retry.
                Assert.Equal(2, replies);
            }
        }
    }

    public class RestClientManagerTests
    {
        /// <summary>
        /// Lets the test call Dispose(false), the path a finalizer would take, without waiting for
        /// garbage collection.
        /// </summary>
        private class FinalizedManager : RestClientManager
        {
            public FinalizedManager() : base(null)
            {
            }

            public void RunFinalizer() => this.Dispose(false);
        }

        [Fact]
        public async Task ManagerDroppedWithoutDispose_LeavesItsClientsWorking()
        {
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "\"ok\"")))
            {
                var manager = new FinalizedManager();
                var client = manager.Get(server.Uri);

                // The client obtained before this call must still send requests afterwards, so
                // Dispose(false) must not dispose the cached clients.
                manager.RunFinalizer();

                Assert.Equal("ok", await client.SendAsync<string>("GET", "", null, null, null, CancellationToken.None));
            }
        }

        [Fact]
        public void Get_CachesClientsPerUrlUntilDisposed()
        {
            var manager = new RestClientManager(null);

            var first = manager.Get("http://127.0.0.1:5080/a");
            Assert.Same(first, manager.Get("http://127.0.0.1:5080/a"));
            Assert.NotSame(first, manager.Get("http://127.0.0.1:5080/b"));
            // An empty URL is rejected with RestClientManagerException instead of being cached.
            Assert.Throws<RestClientManagerException>(() => manager.Get(""));

            manager.Dispose();
            // After Dispose, even a URL that is already in the cache is refused.
            Assert.Throws<RestClientManagerException>(() => manager.Get("http://127.0.0.1:5080/a"));
        }
    }
}
