/*
 * Tests for the generic Client<T> and for GetQ2PreCorrectionClient, each run against a TestServer.
 * Client calls return a tuple of the parsed body, a flag that is true when the request was sent
 * again after a token refresh, and the HTTP status. The tests cover each verb, the 401 refresh
 * flow that replaces the static HttpClientFactory.Refreshtoken, separate headers per client on a
 * shared factory, and BadGateway for an unreachable address. The Q2 tests log in for a bearer
 * token and then read a correction only from a successful reply.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Rest.Tests;
using restClient;
using RestClient;
using Xunit;

namespace restClient.Tests
{
    public class Echo
    {
        public string Method { get; set; }
        public string Body { get; set; }
    }

    public class ClientTests
    {
        /// <summary>
        /// Answers 201 for POST and 200 otherwise, echoing the method and the raw body text so a
        /// test can see exactly what the client sent.
        /// </summary>
        private static Task EchoReply(TestServer.Received request, HttpListenerResponse response)
        {
            return TestServer.Reply(response, request.Method == "POST" ? 201 : 200,
                Newtonsoft.Json.JsonConvert.SerializeObject(new Echo { Method = request.Method, Body = request.Text }));
        }

        [Fact]
        public async Task Verbs_ReturnParsedBodyAndStatus()
        {
            using (var server = new TestServer(EchoReply))
            {
                var client = new Client<Echo>(new HttpClientFactory(), new Uri(server.Uri), "Bearer t1");

                // A GET answered on the first try reports retried as false.
                var (got, getRetried, getStatus) = await client.Get("items/1");
                var (posted, _, postStatus) = await client.Post("items", new { name = "a" });
                var (patched, _, _) = await client.Patch("items/1", new { name = "b" });
                var (put, _, _) = await client.Put("items/1", new { name = "c" });
                var (deleted, _, deleteStatus) = await client.Delete("items/1");

                Assert.Equal((HttpStatusCode.OK, false), (getStatus, getRetried));
                Assert.Equal(HttpStatusCode.Created, postStatus);
                Assert.Equal(HttpStatusCode.OK, deleteStatus);
                Assert.Equal(new[] { "GET", "POST", "PATCH", "PUT", "DELETE" }, new[] { got, posted, patched, put, deleted }.Select(x => x.Method));
                // GET and DELETE send no body, so their echoed text is empty. The other verbs send
                // the anonymous object as JSON, keeping its lowercase property name.
                Assert.Equal(new[] { "", "{\"name\":\"a\"}", "{\"name\":\"b\"}", "{\"name\":\"c\"}", "" }, new[] { got, posted, patched, put, deleted }.Select(x => x.Body));
                // Here the token already includes the Bearer scheme and is sent unchanged on every
                // request.
                Assert.All(server.Requests, x => Assert.Equal("Bearer t1", x.Headers["Authorization"]));
            }
        }

        [Fact]
        public async Task Unauthorized_RefreshesTokenOnceAndSendsAgain()
        {
            using (var server = new TestServer((request, response) =>
                   {
                       // The refresh path accepts only a body carrying refresh token r1 and
                       // answers with a new token pair. Every other path answers 401 unless the
                       // token is t2.
                       if (request.Url == "/login/refresh")
                           return request.Text == "{\"Refresh\":\"r1\"}"
                               ? TestServer.Reply(response, 200, "{\"data\":{\"token\":\"t2\",\"refreshToken\":\"r2\"}}")
                               : TestServer.Reply(response, 500);
                       return request.Headers["Authorization"] == "Bearer t2" ? EchoReply(request, response) : TestServer.Reply(response, 401);
                   }))
            {
                // Refreshtoken is static on HttpClientFactory: the refresh request reads it and
                // the refresh reply replaces it.
                HttpClientFactory.Refreshtoken = "r1";
                // Given a bare token, the client must add the Bearer scheme, as the first recorded
                // header shows.
                var client = new Client<Echo>(new HttpClientFactory(), new Uri(server.Uri), "t1");

                var (echo, retried, status) = await client.Put("items/1", new { name = "c" });

                Assert.Equal((HttpStatusCode.OK, true, "PUT"), (status, retried, echo.Method));
                Assert.Equal("r2", HttpClientFactory.Refreshtoken);
                // Three requests are recorded: the PUT with t1 gets 401, the refresh call still
                // carries t1, and the repeated PUT carries t2. Only one refresh takes place.
                Assert.Equal(new[] { "Bearer t1", "Bearer t1", "Bearer t2" }, server.Requests.Select(x => x.Headers["Authorization"]));

                // r2 is not known to this server, so the next refresh fails with its own status.
                var second = new Client<Echo>(new HttpClientFactory(), new Uri(server.Uri), "t3");
                var (none, secondRetried, secondStatus) = await second.Get("items/1");
                // With r2, the refresh gets 500, so the request is not sent again: the body is
                // null, retried is false and the refresh's status is returned.
                Assert.Equal((null, false, HttpStatusCode.InternalServerError), (none, secondRetried, secondStatus));
            }
        }

        [Fact]
        public async Task ClientsOnOneBaseAddress_KeepTheirOwnTokenVersionAndTimeout()
        {
            using (var server = new TestServer(EchoReply))
            {
                var factory = new HttpClientFactory();
                // Both clients share the factory and base address but differ in token, version and
                // timeout. The third call checks that the second client did not overwrite the
                // first client's headers.
                var first = new Client<Echo>(factory, new Uri(server.Uri), "t1", "1", 30000);
                await first.Get("items/1");
                var second = new Client<Echo>(factory, new Uri(server.Uri), "t2", "2", 20000);
                await second.Get("items/1");
                await first.Get("items/1");

                // The X-version header carries the version argument given to each client.
                Assert.Equal(new[] { "Bearer t1 1", "Bearer t2 2", "Bearer t1 1" },
                    server.Requests.Select(x => x.Headers["Authorization"] + " " + x.Headers["X-version"]));
            }
        }

        [Fact]
        public async Task UnreachableServer_GivesBadGateway()
        {
            // Nothing listens on the port that FreePort returns, so the connection fails and the
            // client must report BadGateway with no body.
            var client = new Client<Echo>(new HttpClientFactory(), new Uri($"http://127.0.0.1:{TestServer.FreePort()}/"));

            Assert.Equal((null, false, HttpStatusCode.BadGateway), await client.Get("items/1"));
        }

        [Fact]
        public async Task GetFile_ReturnsBytes()
        {
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "file " + request.Url, "application/octet-stream")))
            {
                var client = new Client<Echo>(new HttpClientFactory(), new Uri(server.Uri));

                // The u8 literal gives the UTF-8 bytes the server wrote, and those include the raw
                // request path.
                Assert.Equal("file /files/a.bin"u8.ToArray(), await client.GetFile("files/a.bin"));
            }
        }
    }

    public class Q2PreCorrectionClientTests
    {
        /// <summary>
        /// Login accepts only user with password secret and returns the token abc. Other paths need
        /// Bearer abc and then answer with the status and body given as "status body".
        /// </summary>
        private static TestServer Start(string correctionStatusAndBody) => new TestServer((request, response) =>
        {
            if (request.Url == "/login")
                return request.Text == "{\"Name\":\"user\",\"Password\":\"secret\"}"
                    ? TestServer.Reply(response, 200, "{\"access_token\":\"abc\",\"token_type\":\"bearer\",\"expires_in\":60}")
                    : TestServer.Reply(response, 401, "{\"Message\":\"Wrong user or password\"}");
            if (request.Headers["Authorization"] != "Bearer abc")
                return TestServer.Reply(response, 401);
            // Splitting into at most two parts keeps the JSON body whole even if it contains
            // spaces.
            var parts = correctionStatusAndBody.Split(' ', 2);
            return TestServer.Reply(response, int.Parse(parts[0]), parts[1]);
        });

        [Theory]
        [InlineData("200 {\"areDataCalculated\":true,\"right\":12,\"left\":-7}", true, 12, -7)]
        [InlineData("500 {\"areDataCalculated\":true,\"right\":12,\"left\":-7}", false, 0, 0)]
        public async Task GetToken_ThenGetQ2Correction_ReadsCorrectionOfSuccessOnly(string reply, bool calculated, int right, int left)
        {
            using (var server = Start(reply))
            {
                var client = new GetQ2PreCorrectionClient(server.Uri.TrimEnd('/'));
                await client.GetToken("user", "secret", server.Uri + "login");

                var correction = await client.GetQ2Correction("/correction");

                // The second case sends the same body with status 500 and expects default values,
                // so the body must be read only on success. In the JSON, right maps to CorrLR and
                // left to CorrRL.
                Assert.Equal((calculated, right, left), (correction.AreDataCalculated, correction.CorrLR, correction.CorrRL));
            }
        }

        [Fact]
        public async Task RefusedLogin_ThrowsWithServerMessage()
        {
            using (var server = Start("200 {}"))
            {
                var client = new GetQ2PreCorrectionClient(server.Uri.TrimEnd('/'));

                // A refused login must throw a plain Exception whose message contains the server's
                // Message field.
                var error = await Assert.ThrowsAsync<Exception>(() => client.GetToken("user", "wrong", server.Uri + "login"));

                Assert.Contains("Wrong user or password", error.Message);
            }
        }
    }
}
