/*
 * Checks how RestClientConfiguration is built from a JSON file, from a configuration section, and
 * from the application configuration used by the parameterless RestClient constructor. JSON is
 * written to a temporary file that is deleted as soon as From returns, so the returned
 * configuration must not depend on the file after loading. One test runs a real round trip through
 * TestServer on a fixed port. The tests also pin a difference in how the two sources handle an
 * authentication type that cannot be resolved.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rest.Configuration;
using Xunit;

namespace Rest.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// This empty subclass exists only so From&lt;T&gt; can be checked to return the type it
        /// was asked for.
        /// </summary>
        private class CustomConfiguration : RestClientConfiguration
        {
        }

        /// <summary>
        /// Each call uses a unique file name, so tests that run in parallel never share a file.
        /// </summary>
        private static IRestClientConfiguration FromJson(string json)
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            File.WriteAllText(file, json);
            try
            {
                return RestClientConfiguration.From(file);
            }
            finally
            {
                // The file is deleted in finally, so it is removed even when From throws, and the
                // asserts that follow only see what was read eagerly.
                File.Delete(file);
            }
        }

        [Fact]
        public void FromJsonFile_ReadsEverySetting()
        {
            // Numbers and durations are given as strings; durations use the "hh:mm:ss" form, so
            // "00:02:00" is two minutes.
            var configuration = FromJson(@"{
                ""uri"": ""http://127.0.0.1:5080/api"",
                ""httpClient"": { ""timeout"": ""00:00:30"", ""connectionLimit"": ""4"", ""connectionMaxIdleTime"": ""00:02:00"" },
                ""retryPolicy"": { ""maxRetryCount"": ""5"", ""retryInterval"": ""00:00:02"", ""retryIncrement"": ""00:00:03"" },
                ""authentication"": { ""type"": ""basic"", ""username"": ""user"", ""password"": ""secret"" },
                ""formatters"": [ { ""type"": ""Rest.TextMediaTypeFormatter, Rest"" } ],
                ""queryTranslator"": { ""type"": ""Rest.UnderscoreQueryTranslator, Rest"" }
            }");

            Assert.Equal("http://127.0.0.1:5080/api", configuration.Uri);
            // The three HttpClient settings are compared as one tuple: 30 seconds, 4 connections
            // and 2 minutes of idle time.
            Assert.Equal((TimeSpan.FromSeconds(30), 4, TimeSpan.FromMinutes(2)),
                (configuration.HttpClient.Timeout, configuration.HttpClient.ConnectionLimit, configuration.HttpClient.ConnectionMaxIdleTime));
            Assert.Equal((5, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3)),
                (configuration.RetryPolicy.MaxRetryCount, configuration.RetryPolicy.RetryInterval, configuration.RetryPolicy.RetryIncrement));
            // The "basic" type gives BasicAuthentication with the username and password taken from
            // the same object.
            var basic = Assert.IsType<BasicAuthentication>(configuration.Authentication);
            Assert.Equal(("user", "secret"), (basic.Username, basic.Password));
            Assert.IsType<TextMediaTypeFormatter>(configuration.Formatters.Single());
            Assert.IsType<UnderscoreQueryTranslator>(configuration.QueryTranslator);

            var jwt = FromJson(@"{ ""uri"": ""http://127.0.0.1:5080"", ""authentication"": { ""type"": ""jwt"", ""accessToken"": ""token"" } }");
            Assert.Equal("token", Assert.IsType<JwtAuthentication>(jwt.Authentication).AccessToken);

            // With no type given, the credentials alone still lead to BasicAuthentication.
            var untyped = FromJson(@"{ ""uri"": ""http://127.0.0.1:5080"", ""authentication"": { ""username"": ""user"", ""password"": ""secret"" } }");
            var untypedBasic = Assert.IsType<BasicAuthentication>(untyped.Authentication);
            Assert.Equal(("user", "secret"), (untypedBasic.Username, untypedBasic.Password));
        }

        [Fact]
        public void FromMissingFile_GivesRequestedType()
        {
            // A file that does not exist still gives an instance of the requested type instead of
            // an exception.
            Assert.IsType<CustomConfiguration>(RestClientConfiguration.From<CustomConfiguration>(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
        }

        [Fact]
        public void UnknownAuthenticationType_IsSkippedInJsonButThrowsInSection()
        {
            // In JSON, a type that cannot be resolved falls back to BasicAuthentication rather
            // than failing.
            var configuration = FromJson(@"{ ""uri"": ""http://127.0.0.1:5080"", ""authentication"": { ""type"": ""No.Such.Authentication"" } }");
            Assert.IsType<BasicAuthentication>(configuration.Authentication);

            var section = new RestClientConfigurationSection
            {
                Uri = "http://127.0.0.1:5080",
                Authentication = new AuthenticationConfigurationElement { Type = "No.Such.Authentication" }
            };
            // The same type in a section makes From throw, which is the opposite of the JSON case
            // above.
            Assert.Throws<RestClientConfigurationException>(() => RestClientConfiguration.From(section));
        }

        [Fact]
        public async Task RestClientFromAppConfig_SendsToConfiguredUri()
        {
            // The server echoes the Authorization header it received, so the reply shows which
            // credentials the client picked up from its configuration.
            using (var server = new TestServer((request, response) => TestServer.Reply(response, 200, "hello " + request.Headers["Authorization"], "text/plain"), 47811))
            using (var client = new RestClient(null))
            {
                Assert.Equal("hello Bearer from-config", await client.SendAsync<string>("GET", "greeting", null, null, null, CancellationToken.None));
                Assert.True(server.Requests.TryPeek(out var sent));
                // The recorded path starts with "/api", so the configured uri's path is put in
                // front of the relative path "greeting".
                Assert.Equal("/api/greeting", sent.Url);
            }
        }

        [Fact]
        public void MissingClientCertificate_Throws()
        {
            var section = (RestClientConfigurationSection) ConfigurationManager.GetSection("RestWithCertificate");

            var error = Assert.Throws<RestClientConfigurationException>(() => RestClientConfiguration.From(section));
            // The error message has to contain this thumbprint text.
            Assert.Contains("0000000000000000000000000000000000000000", error.Message);
        }
    }
}
