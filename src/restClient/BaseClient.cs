/*
 * Wraps HTTP GET and POST calls against a base address for derived clients, sending and reading
 * JSON with an optional bearer token. A caller sets the token with SetToken, and each request
 * builds a fresh HttpClient through GetClient, which copies the current token into its
 * Authorization header. The request methods catch their own failures. They return a default value
 * or an empty string and leave the reason in ErrorMessage, which each of them clears at its start.
 * GetUrl shares the same URL joining but reports failure only by returning null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace RestClient
{
    public class BaseClient
    {
        string _baseUrl;
        /// <summary>
        /// Stays null until SetToken runs; GetClient copies whatever value is here when it builds a
        /// client, so setting a token later affects only later requests.
        /// </summary>
        AuthenticationHeaderValue _authValue;

        /// <summary>
        /// Shared by all request methods and overwritten by each call, so read it right after the
        /// call it belongs to.
        /// </summary>
        public string ErrorMessage { get; set; }

        public BaseClient(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        public void SetToken(string token)
        {
            _authValue = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Returns null instead of throwing when the joined text is not a valid absolute URI, and
        /// leaves ErrorMessage untouched, so callers must test for null themselves.
        /// </summary>
        protected Uri GetUrl(string relativeUrl)
        {
            try
            {
                return new Uri(_baseUrl + relativeUrl);
            }
            catch (Exception )
            {
                Trace.TraceError($"Invalid url {relativeUrl}");
                return null;
            }
        }

        /// <summary>
        ///  Is just for the GET request
        /// </summary>
        /// <typeparam name="TResult">The Deserialise object type</typeparam>
        /// <param name="relativeUrl"> Relative url for our uri</param>
        /// <returns>It returnes the deserialize object which is on the result of the GET</returns>
        protected async Task<TResult> GetResultAsync<TResult>(string relativeUrl)
        {
            // Cleared first so that a message left over from an earlier call is not taken for this
            // call's failure.
            ErrorMessage = string.Empty;

            Uri url = null;

            try
            {
                url = new Uri(_baseUrl + relativeUrl);
            }
            catch (Exception ex)
            {
                // The cause is kept in ErrorMessage, as on the POST path.
                Trace.TraceError($"Invalid url {relativeUrl}");
                ErrorMessage = ex.Message;
                return default(TResult);
            }

            using (HttpClient client = GetClient())
            {
                try
                {
                    HttpResponseMessage result = await client.GetAsync(url).ConfigureAwait(false);

                    // The body is read before the status check so that both the success path and
                    // the error path below can use it.
                    string responseContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<TResult>(responseContent);
                    }

                    // A 404 returns the default without setting ErrorMessage, so the caller sees
                    // an empty result while ErrorMessage is still empty.
                    if (result.StatusCode == HttpStatusCode.NotFound)
                    {
                        return default(TResult);
                    }

                    // Expects the error body to be a JSON object with a "Message" key; a body that
                    // is not JSON, or that lacks that key, throws and drops into the catch below.
                    try
                    {
                        string Messages = await result.Content.ReadAsStringAsync();
                        Dictionary<string, object> errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(Messages);
                        string ServiceError = string.Empty;
                        if (errors != null)
                        {
                            // If the body deserializes to null, for example an empty body,
                            // ServiceError stays empty and the text becomes just "Error message:
                            // ".
                            ServiceError = (errors["Message"]).ToString();
                        }
                        ErrorMessage = string.Format("Error message: {0}", ServiceError);
                    }
                    catch
                    {
                        // The status is known to be unsuccessful here, so this throws, and the
                        // outer catch then records the HTTP exception text in ErrorMessage.
                        result.EnsureSuccessStatusCode();
                    }

                    return default(TResult);
                }
                catch (Exception ex)
                {
                    // Appends the inner exception's message after ". " so that an underlying
                    // cause, when present, is kept in the log and in ErrorMessage.
                    string Message = ex.Message;
                    if (ex.InnerException != null)
                    {
                        Message += ". " + ex.InnerException.Message;
                    }
                    Trace.TraceError(Message);
                    ErrorMessage = Message;
                    return default(TResult);
                }
            }
        }

        /// <summary>
        /// It does a POST request
        /// </summary>
        /// <typeparam name="TResult">Generic model</typeparam>
        /// <param name="relativeUrl">The relative url for client</param>
        /// <param name="withBaseUrl">A possibility to send url (starts with http)</param>
        /// <param name="body">The input data</param>
        /// <returns>A string json if there is a result. Otherwise an empty string</returns>
        protected async Task<string> PostWithReturnDataAsync<TResult>(string relativeUrl, bool withBaseUrl, TResult body)
        {
            // Returned unchanged on every failure path, so an empty string means no data and the
            // reason is in ErrorMessage.
            string data = string.Empty;

            ErrorMessage = string.Empty;

            Uri url = null;

            try
            {
                // When withBaseUrl is false, relativeUrl must already be a full absolute URL; the
                // login call in GetToken uses this.
                if (withBaseUrl)
                {
                    url = new Uri(_baseUrl + relativeUrl);
                }
                else
                {
                    url = new Uri(relativeUrl);
                }
            }
            catch (Exception ex)
            {
                // The cause is kept in ErrorMessage.
                Trace.TraceError("Invalid url " + relativeUrl);
                ErrorMessage = ex.Message;
                return data;
            }

            using (HttpClient client = GetClient())
            {
                try
                {
                    // Serialized with default Newtonsoft settings, so property names go out
                    // exactly as declared on the model.
                    string json = JsonConvert.SerializeObject(body);
                    HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync(url.ToString(), content).ConfigureAwait(false);
                    //Checking the response
                    if (response.IsSuccessStatusCode)
                    {
                        data = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return data;
                    }

                    // A 404 records the status and the full URL rather than the body.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        ErrorMessage = string.Format("Status code: {0}. Url: {1}", response.StatusCode, url);
                    }
                    else
                    {
                        string errorMessageService = string.Empty;
                        string message = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // An empty body falls back to the HTTP reason phrase, e.g. "Not Found" or
                        // "Internal Server Error".
                        if (string.IsNullOrEmpty(message))
                        {
                            errorMessageService = response.ReasonPhrase;
                        }
                        else
                        {
                            try
                            {
                                Dictionary<string, object> errors = JsonConvert.DeserializeObject<Dictionary<string, object>>(message);
                                errorMessageService = (errors["Message"]).ToString();
                            }
                            catch (Exception)
                            {
                                // Body that is not JSON, is JSON null, or has no "Message" key is
                                // used raw as the message.
                                errorMessageService = message;
                            }
                        }
                        // Produces text such as "Status code: BadRequest. Error message: Invalid
                        // input".
                        ErrorMessage = string.Format("Status code: {0}. Error message: {1}", response.StatusCode, errorMessageService);
                    }

                    return data;
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                    ErrorMessage = ex.Message;
                    return data;
                }
            }
        }

        /// <summary>
        /// Builds a new handler and client for each request; callers dispose the client through
        /// using, which by default also disposes the handler it was built with.
        /// </summary>
        protected HttpClient GetClient()
        {
            var handler = new HttpClientHandler();
            // Accepts a server certificate only when the handler reports no SSL policy errors.
            handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) => { return errors == SslPolicyErrors.None; };

            HttpClient client = new HttpClient(handler);
            // At the moment only JSon will be accepted
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Null when SetToken was never called, in which case no Authorization header is sent.
            client.DefaultRequestHeaders.Authorization = _authValue;

            return client;
        }
    }
}
