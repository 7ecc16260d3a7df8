/*
 * Tests RestClient against an in-process TestServer whose handler builds each reply and records
 * every request: its method, Url, Headers and body Text. Each test checks both what the client
 * returns or throws and what actually went over the wire, in the order it was sent. Clients come
 * from Create, which points a fresh configuration at the server and lets the test change it before
 * the client is built. The tests cover query translation, JSON bodies, ids taken from Location,
 * methods and paths, event streams, mapping of error status codes, timeouts, listeners,
 * authentication headers, sending again after revoked credentials, and each formatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Rest.Configuration;
using Xunit;

namespace Rest.Tests
{
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class RestClientTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// The configuration gets its own HttpClientConfiguration, so callbacks can set Timeout or
        /// add listeners without a null check. The callback runs before the RestClient is built.
        /// </summary>
        internal static RestClient Create(TestServer server, Action<RestClientConfiguration> configure = null)
        {
            var configuration = new RestClientConfiguration { Uri = server.Uri, HttpClient = new HttpClientConfiguration() };
            configure?.Invoke(configuration);
            return new RestClient(configuration, null);
        }

        [Fact]
        public async Task GetAsync_SendsTranslatedQueryAndReadsJson()
        {
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "[{\"id\":1,\"name\":\"a b\"}]")))
            using (var client = Create(server))
            {
                // Skip is null and is left out; PageSize becomes "page_size" and the space in "a
                // b" is escaped as "%20". The expected string assumes the properties come out in
                // the order they are declared.
                var items = await client.GetAsync<List<Item>>("items", new { PageSize = 2, Name = "a b", Skip = (int?) null }, None);

                Assert.Equal("a b", items.Single().Name);
                Assert.True(server.Requests.TryPeek(out var sent));
                Assert.Equal("/items?page_size=2&name=a%20b", sent.Url);
                // The Accept header only has to contain the JSON media type, which leaves room for
                // other formatters to add theirs.
                Assert.Contains("application/json", sent.Headers["Accept"]);
            }
        }

        [Fact]
        public async Task SaveAsync_ReturnsIdFromLocation()
        {
            using (var server = new TestServer(async (request, response) =>
                   {
                       // The reply has no body, so the id can only come from Location: "/items/42"
                       // gives 42.
                       response.AddHeader("Location", "/items/42");
                       await TestServer.Reply(response, 201);
                   }))
            using (var client = Create(server))
            {
                var id = await client.SaveAsync("items", new Item { Name = "x" }, None);

                Assert.Equal(42, id);
                Assert.True(server.Requests.TryPeek(out var sent));
                Assert.Equal("POST", sent.Method);
                // The body is camel-cased and includes Id at its default value of 0.
                Assert.Equal("{\"id\":0,\"name\":\"x\"}", sent.Text);
            }
        }

        [Fact]
        public async Task UpdateDeleteAndInvoke_UseMethodAndPath()
        {
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 204)))
            using (var client = Create(server))
            {
                await client.UpdateAsync("items", 7, new Item { Name = "y" }, None);
                await client.DeleteAsync("items", 7, None);
                await client.InvokeActionAsync("items/7/archive", None);

                // UpdateAsync sends PUT and DeleteAsync sends DELETE to the resource name plus the
                // id, while InvokeActionAsync sends POST to the path exactly as given.
                Assert.Equal(new[] { "PUT /items/7", "DELETE /items/7", "POST /items/7/archive" },
                    server.Requests.Select(x => x.Method + " " + x.Url));
                // The first recorded request is the PUT, and it carries the serialized item.
                Assert.Equal("{\"id\":0,\"name\":\"y\"}", server.Requests.First().Text);
            }
        }

        [Fact]
        public async Task OpenStreamAsync_ReadsEventStream()
        {
            // The reply is sent as "text/event-stream", and the client hands back the raw body as
            // a stream.
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "data: one\n\ndata: two\n\n", "text/event-stream")))
            using (var client = Create(server))
            using (var reader = new StreamReader(await client.OpenStreamAsync("events", "since=1", null, None)))
            {
                Assert.Equal("data: one\n\ndata: two\n\n", await reader.ReadToEndAsync());
                Assert.True(server.Requests.TryPeek(out var sent));
                // "since=1" is appended after "?" as it is, with no translation.
                Assert.Equal("/events?since=1", sent.Url);
                // For a stream the Accept header is exactly the event-stream type, with no JSON
                // alternative.
                Assert.Equal("text/event-stream", sent.Headers["Accept"]);
            }
        }

        [Fact]
        public async Task ErrorReplies_AreMappedToTypedExceptions()
        {
            using (var server = new TestServer((request, response) =>
                   {
                       // The handler uses the last path segment as the status, so "status/404"
                       // answers 404.
                       var status = int.Parse(request.Url.Split('/').Last());
                       // Only the 404 reply carries a structured body with a code and errors.
                       return TestServer.Reply(response, status, status == 404
                           ? "{\"code\":\"missing\",\"message\":\"Item 5 not found\",\"errors\":[{\"propertyName\":\"item.id\",\"message\":\"unknown\"}]}"
                           : "{\"message\":\"ignored\"}");
                   }))
            using (var client = Create(server))
            {
                var notFound = await Assert.ThrowsAsync<NotFoundException>(() => client.GetAsync<Item>("status/404", null, None));
                Assert.Equal("Item 5 not found", notFound.Message);
                Assert.Equal("missing", notFound.Code);
                Assert.Equal(404, notFound.StatusCode);
                // Each dot-separated part of the property name is capitalized: "item.id" becomes
                // "Item.Id".
                Assert.Equal("Item.Id", notFound.Errors.Single().PropertyName);

                // A status code with no class of its own falls into the general classes: 409 gives
                // ClientErrorException and 502 gives ServerErrorException, each keeping the code.
                var clientError = await Assert.ThrowsAsync<ClientErrorException>(() => client.GetAsync<Item>("status/409", null, None));
                Assert.Equal(409, clientError.StatusCode);
                var serverError = await Assert.ThrowsAsync<ServerErrorException>(() => client.GetAsync<Item>("status/502", null, None));
                Assert.Equal(502, serverError.StatusCode);
                await Assert.ThrowsAsync<BadRequestException>(() => client.GetAsync<Item>("status/400", null, None));
                await Assert.ThrowsAsync<ServiceUnavailableException>(() => client.GetAsync<Item>("status/503", null, None));
            }
        }

        [Fact]
        public async Task SlowReply_GivesTimeoutException()
        {
            using (var server = new TestServer(async (request, response) =>
                   {
                       // The reply takes 3000 ms against a client timeout of 300 ms, so the
                       // request has to give up long before the server answers.
                       await Task.Delay(3000);
                       await TestServer.Reply(response, 200, "{}");
                   }))
            using (var client = Create(server, x => x.HttpClient.Timeout = TimeSpan.FromMilliseconds(300)))
            {
                // The expired timeout reaches the caller as TimeoutException.
                await Assert.ThrowsAsync<TimeoutException>(() => client.GetAsync<Item>("slow", null, None));
            }
        }

        /// <summary>
        /// One object serves as both listener kinds; HandleAsync tells the two calls apart by
        /// whether the context has a Response yet.
        /// </summary>
        private class Listener : IHttpRequestListener, IHttpResponseListener
        {
            public readonly List<string> Calls = new List<string>();

            public Task HandleAsync(RestClientContext context, CancellationToken cancellationToken)
            {
                this.Calls.Add(context.Response == null ? "request " + context.Request.Method : "response " + (int) context.Response.StatusCode);
                return Task.FromResult(0);
            }
        }

        [Fact]
        public async Task Listeners_SeeRequestAndResponse()
        {
            var listener = new Listener();
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "{\"id\":3}")))
            using (var client = Create(server, x =>
                   {
                       x.HttpClient.HttpRequestListeners.Add(listener);
                       x.HttpClient.HttpResponseListeners.Add(listener);
                   }))
            {
                await client.GetAsync<Item>("items/3", null, None);

                // The request listener runs before sending and the response listener after, once
                // each for a single GET.
                Assert.Equal(new[] { "request GET", "response 200" }, listener.Calls);
            }
        }

        [Fact]
        public async Task Authentication_SendsBasicAndBearerHeaders()
        {
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 204)))
            {
                using (var client = Create(server, x => x.Authentication = new BasicAuthentication { Username = "user", Password = "secret" }))
                    await client.InvokeActionAsync("basic", None);
                using (var client = Create(server, x => x.Authentication = new JwtAuthentication { AccessToken = "token" }))
                    await client.InvokeActionAsync("jwt", None);
                using (var client = Create(server))
                    await client.InvokeActionAsync("none", None);

                // The Basic value is the one BasicAuthentication builds from "user" and "secret".
                // A client without authentication sends no header at all, which is recorded as
                // null.
                Assert.Equal(new[] { "Basic dXNlcjpzZWNyZXQ=", "Bearer token", null }, server.Requests.Select(x => x.Headers["Authorization"]));
            }
        }

        /// <summary>
        /// Sends "old" until it is revoked and "new" after that, which lets the test see that the
        /// client sends the request again with fresh credentials.
        /// </summary>
        private class RenewingAuthentication : IRevokableAuthentication
        {
            public string Token = "old";

            public Task SetCredentialsAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this.Token);
                return Task.FromResult(0);
            }

            public void Configure(IConfigurationSection options)
            {
            }

            public Task<bool> ShouldRevokeCredentialsAsync(RestClientContext context, CancellationToken cancellationToken)
            {
                // Only a 401 asks for the credentials to be revoked; any other status is returned
                // to the caller as it is.
                return Task.FromResult(context.Response.StatusCode == System.Net.HttpStatusCode.Unauthorized);
            }

            public Task RevokeCredentialsAsync(CancellationToken cancellationToken)
            {
                this.Token = "new";
                return Task.FromResult(0);
            }
        }

        [Fact]
        public async Task RevokableAuthentication_SendsAgainWithNewCredentials()
        {
            // The server accepts only "Bearer new", so the first attempt always gets a 401.
            using (var server = new TestServer((request, response) => request.Headers["Authorization"] == "Bearer new"
                       ? TestServer.Reply(response, 200, "{\"id\":9}")
                       : TestServer.Reply(response, 401)))
            using (var client = Create(server, x => x.Authentication = new RenewingAuthentication()))
            {
                var item = await client.GetAsync<Item>("items/9", null, None);

                Assert.Equal(9, item.Id);
                // There are exactly two requests: one 401 leads to a single send with the renewed
                // token.
                Assert.Equal(new[] { "Bearer old", "Bearer new" }, server.Requests.Select(x => x.Headers["Authorization"]));
            }
        }

        [Fact]
        public async Task Formatters_CarryBodiesBothWays()
        {
            // The echo handler returns the request body under the request's own Content-Type, so
            // every formatter has to read back what it wrote.
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, request.Text, request.Headers["Content-Type"])))
            {
                using (var client = Create(server, x => x.Formatters = new List<IMediaTypeFormatter> { new TextMediaTypeFormatter(null) }))
                    Assert.Equal("héllo", await client.SendAsync<string>("POST", "echo", null, null, "héllo", None));

                var xml = new XmlMediaTypeFormatter(null);
                // The XML formatter's serialize and deserialize methods are checked directly
                // first, with no HTTP involved.
                Assert.Equal(4, ((Item) xml.DeserializeObject(typeof(Item), xml.SerializeObject(typeof(Item), new Item { Id = 4 }))).Id);
                using (var client = Create(server, x => x.Formatters = new List<IMediaTypeFormatter> { xml }))
                    Assert.Equal("x & y", (await client.SendAsync<Item>("POST", "echo", null, null, new Item { Id = 4, Name = "x & y" }, None)).Name);

                // The default configuration handles byte[] and Stream bodies, both sent as
                // application/octet-stream.
                using (var client = Create(server))
                {
                    Assert.Equal(new byte[] { 1, 2, 3 }, await client.SendAsync<byte[]>("POST", "echo", null, null, new byte[] { 1, 2, 3 }, None));
                    var stream = await client.SendAsync<Stream>("POST", "echo", null, null, new MemoryStream(new byte[] { 4, 5 }), None);
                    // The Stream that comes back is a MemoryStream, because FileMediaTypeFormatter
                    // copies the body into memory.
                    Assert.Equal(new byte[] { 4, 5 }, ((MemoryStream) stream).ToArray());
                }

                // Splitting at ';' drops parameters such as a charset, so only the media types are
                // compared, in the order of the four requests.
                Assert.Equal(new[] { "text/plain", "text/xml", "application/octet-stream", "application/octet-stream" },
                    server.Requests.Select(x => x.Headers["Content-Type"].Split(';')[0]));
            }
        }
    }
}
