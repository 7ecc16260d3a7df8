/*
 * Sends JSON requests through an HttpClient that a factory supplies for one base address, and
 * deserializes each response body into T. The constructor sets up that client with an optional
 * bearer token, version header and timeout. Each verb method sends its request once. On a 401 it
 * calls RefreshToken, which posts the refresh token stored statically on HttpClientFactory, writes
 * the new refresh token back there and replaces the authorization header, and then the method
 * resends once. Every call returns a tuple of the body, whether a resend happened, and a status.
 * Most exceptions become BadGateway with default T.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace restClient
{
    public class Client<T> where T : class
    {

        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// The Authorization header on this client is changed both at construction and after each
        /// successful token refresh, so later requests use the newest access token.
        /// </summary>
        private HttpClient client;
        private Type type;

        private string GetRequestUrl(string uri)
        {
            return new Uri(client.BaseAddress, uri).ToString();
        }

        private void MakeAuthHeader(string token)
        {
            // A null or empty token leaves any existing Authorization header as it is.
            if (!string.IsNullOrEmpty(token))
            {
                // A value such as "Bearer abc" is cut down to "abc", the second space-separated
                // piece, so the scheme is not doubled when the header is rebuilt as "Bearer abc".
                if (token.StartsWith("Bearer"))
                {
                    token = token.Split(' ')[1];
                }
                this.client.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Bearer", token);
            }
        }

        /// <summary>
        /// The timeout is in milliseconds, so 5000 gives a 5-second timeout; 0 or a negative value
        /// keeps the client's current timeout. A non-empty Version is sent on every request as an
        /// X-version header.
        /// </summary>
        public Client(IHttpClientFactory httpClient, Uri baseUri, string token = null, string Version = null, int timeout = 0)
        {
            _httpClientFactory = httpClient;

            type = this.GetType();
            client = httpClient.GetOrCreate(baseUri);

            MakeAuthHeader(token);

            if (!string.IsNullOrEmpty(Version))
            {
                client.DefaultRequestHeaders.Add("X-version", Version);
            }

            if (timeout > 0)
            {
                client.Timeout = new TimeSpan(0, 0, 0, 0, timeout);
            }
        }

        /// <summary>
        /// Returns null data with the response status on 500, on 401, or when the body deserializes
        /// to null. Any other status goes on to read data.Data. A thrown exception is logged and
        /// reported as BadGateway with null data.
        /// </summary>
        private async Task<(LoginSerializer, HttpStatusCode)> RefreshToken()
        {
            try
            {
                RefreshSerializer refreshBody = new RefreshSerializer() { Refresh = HttpClientFactory.Refreshtoken };
                StringContent content = MakeBodyContent(refreshBody);
                // The relative path resolves against the client's base address, and the body is
                // the JSON-serialized refresh token.
                HttpResponseMessage refreshResponse = await client.PostAsync("login/refresh", content);

                if (refreshResponse.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return (null, refreshResponse.StatusCode);
                }
                if (refreshResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return (null, refreshResponse.StatusCode);
                }

                LoginSerializer data = JsonConvert.DeserializeObject<LoginSerializer>(await refreshResponse.Content.ReadAsStringAsync());

                if (data == null)
                {
                    return (null, refreshResponse.StatusCode);
                }

                // The stored refresh token is replaced before the header is rebuilt, so the next
                // refresh sends the token just issued.
                HttpClientFactory.Refreshtoken = data.Data.RefreshToken;
                MakeAuthHeader(data.Data.Token);
                return (data, refreshResponse.StatusCode);
            }
            catch (Exception ex)
            {
                _httpClientFactory.LogError(ex, "Remote API token refresh failed.");
                return (null, HttpStatusCode.BadGateway);
            }
        }

        /// <summary>
        /// When the refresh fails, the result carries the refresh call's status, not the original
        /// 401, and retried stays false. After a successful refresh the GET is sent exactly once
        /// more.
        /// </summary>
        public async Task<(T, bool, HttpStatusCode)> Get(string uri)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(uri);

                bool retried = false;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var (refresh, refreshStatus) = await RefreshToken();
                    if (refresh == null)
                    {
                        return (default(T), retried, refreshStatus);
                    }
                    response = await client.GetAsync(uri);
                    retried = true;
                }
                // The body is deserialized whatever the status is, so an error payload fills T if
                // its shape fits. An empty body gives null.
                return (JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()), retried, response.StatusCode);
            }
            catch (Exception ex)
            {
                _httpClientFactory.LogError(ex, "Remote API GET failed: " + GetRequestUrl(uri));
                return (default(T), false, HttpStatusCode.BadGateway);
            }
        }

        /// <summary>
        /// Makes no status check and no token refresh, so the bytes of an error response are
        /// returned just like a file. Any exception yields null and is not logged.
        /// </summary>
        public async Task<byte[]> GetFile(string uri)
        {
            try
            {
                HttpResponseMessage file = await client.GetAsync(uri);

                return await file.Content.ReadAsByteArrayAsync();

            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes any object to a UTF-8 JSON body; the verb methods and RefreshToken both use
        /// it.
        /// </summary>
        private StringContent MakeBodyContent(object data)
        {
            return new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// A 500, whether from the first send or from the resend, returns default T with retried
        /// false. Other non-success statuses are logged but still return the deserialized body.
        /// </summary>
        public async Task<(T, bool, HttpStatusCode)> Post(string uri, object data)
        {
            try
            {
                StringContent postData = MakeBodyContent(data);

                HttpResponseMessage response = await client.PostAsync(uri, postData);

                bool retried = false;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var (refresh, refreshStatus) = await RefreshToken();
                    if (refresh == null)
                    {
                        return (default(T), retried, refreshStatus);
                    }
                    // The same serialized content object is sent again on the resend.
                    response = await client.PostAsync(uri, postData);
                    retried = true;
                }

                if (response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    _httpClientFactory.LogWarning("Remote API POST returned 500: " + GetRequestUrl(uri));
                    return (default(T), false, HttpStatusCode.InternalServerError);
                }

                var responseBody = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                // Deserialization has already run above, so the warning does not prevent the error
                // body from being returned.
                if (!response.IsSuccessStatusCode)
                {
                    _httpClientFactory.LogWarning($"Remote API POST returned {(int)response.StatusCode}: {GetRequestUrl(uri)}");
                }

                return (responseBody, retried, response.StatusCode);
            }
            catch (Exception ex)
            {
                _httpClientFactory.LogError(ex, "Remote API POST failed: " + GetRequestUrl(uri));
                return (default(T), false, HttpStatusCode.BadGateway);
            }
        }

        /// <summary>
        /// PATCH goes through SendAsync with an explicit HttpRequestMessage. Exceptions are turned
        /// into BadGateway without being logged.
        /// </summary>
        public async Task<(T, bool, HttpStatusCode)> Patch(string uri, object data)
        {
            try
            {
                StringContent patchData = MakeBodyContent(data);

                HttpResponseMessage response;
                HttpRequestMessage patchRequest = new HttpRequestMessage(HttpMethod.Patch, uri);
                patchRequest.Content = patchData;
                response = await client.SendAsync(patchRequest);

                bool retried = false;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var (refresh, refreshStatus) = await RefreshToken();
                    if (refresh == null)
                    {
                        return (default(T), retried, refreshStatus);
                    }
                    // A fresh request message is needed here, because HttpClient refuses to send
                    // the same HttpRequestMessage twice. The serialized content is reused.
                    patchRequest = new HttpRequestMessage(HttpMethod.Patch, uri);
                    patchRequest.Content = patchData;
                    response = await client.SendAsync(patchRequest);
                    retried = true;
                }

                return (JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()), retried, response.StatusCode);
            }
            catch (Exception)
            {
                return (default(T), false, HttpStatusCode.BadGateway);
            }
        }

        /// <summary>
        /// A null data argument sends the PUT with no body at all, rather than a JSON "null" body.
        /// </summary>
        public async Task<(T, bool, HttpStatusCode)> Put(string uri, object data)
        {
            try
            {
                StringContent putData = null;
                if (data != null)
                {
                    putData = MakeBodyContent(data);
                }

                HttpResponseMessage response = await client.PutAsync(uri, putData);

                bool retried = false;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var (refresh, refreshStatus) = await RefreshToken();
                    if (refresh == null)
                    {
                        return (default(T), retried, refreshStatus);
                    }
                    // The resend reuses the same content, or no content when data was null.
                    response = await client.PutAsync(uri, putData);
                    retried = true;
                }

                return (JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()), retried, response.StatusCode);
            }
            catch (Exception)
            {
                return (default(T), false, HttpStatusCode.BadGateway);
            }
        }

        /// <summary>
        /// Sends no body and follows the same single refresh-and-resend on 401. Exceptions map to
        /// BadGateway without logging.
        /// </summary>
        public async Task<(T, bool, HttpStatusCode)> Delete(string uri)
        {
            try
            {
                HttpResponseMessage response = await client.DeleteAsync(uri);

                bool retried = false;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var (refresh, refreshStatus) = await RefreshToken();
                    if (refresh == null)
                    {
                        return (default(T), retried, refreshStatus);
                    }
                    response = await client.DeleteAsync(uri);
                    retried = true;
                }

                // As with the other verbs, the body is parsed into T no matter the status, and an
                // empty body gives null.
                return (JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()), retried, response.StatusCode);
            }
            catch (Exception)
            {
                return (default(T), false, HttpStatusCode.BadGateway);
            }
        }

    }
}
