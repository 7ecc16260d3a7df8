/*
 * Sends HTTP requests to one configured base URI through a single HttpClient built at
 * construction, and turns responses into typed results or typed exceptions. GetAsync, SaveAsync,
 * UpdateAsync, DeleteAsync and InvokeActionAsync all funnel into SendAsync, and streaming goes
 * through OpenStreamAsync. Each of those two methods builds the URI and the request, runs the
 * request listeners, applies authentication with one revoke-and-resend retry, runs the response
 * listeners, and then handles the status code. A RestClientContext carries the request, the
 * response and the cancel or timeout flags between these steps and the listeners. Configuration
 * and logger are fixed per instance, and Dispose releases the shared HttpClient.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Serialization;
using Rest.Configuration;
using Rest.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rest
{
    
    /// <summary>
    /// Implements IRestClient over one HttpClient per instance. Both constructors create that
    /// client in Initialize, and every request shares it until Dispose.
    /// </summary>
    public class RestClient : IRestClient, IDisposable
    { 
        #region Fields
        /// <summary>
        /// Guards Dispose(bool) so a second call does nothing.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Created once by Initialize with the configured handler and default headers; set to null
        /// when the client is disposed.
        /// </summary>
        private HttpClient httpClient;
        #endregion

        #region Properties
        /// <summary>
        /// Supplies the base URI, formatters, authentication, listeners, retry policy and
        /// suppression flags read on every request. It is get-only, so it is never replaced after
        /// construction.
        /// </summary>
        protected IRestClientConfiguration Configuration { get; }
        /// <summary>
        /// Never null, because both constructors substitute a NullLogger when none is given.
        /// </summary>
        protected ILogger Logger { get; }
        #endregion

        #region Constructors
        /// <summary>
        /// Reads settings from the application configuration section named "Rest". A missing
        /// section, or one of another type, fails with RestClientConfigurationException before any
        /// HTTP client is built.
        /// </summary>
        public RestClient(ILogger<RestClient> logger)
        {
            var section = ConfigurationManager.GetSection("Rest") as RestClientConfigurationSection;
            if(section == null)
                throw new RestClientConfigurationException("Configuration is not set");
            Configuration = RestClientConfiguration.From(section);

            Logger = (ILogger)logger ?? new NullLogger();
            // Initialize must run after Configuration is set, because it reads the base URI and
            // the client settings.
            Initialize();
        }

        /// <summary>
        /// Uses the given configuration as is; a null configuration fails here rather than at the
        /// first request.
        /// </summary>
        public RestClient(IRestClientConfiguration configuration, ILogger<RestClient> logger)
        {
            Configuration = configuration ?? throw new RestClientConfigurationException("Configuration is not set");
            Logger = (ILogger)logger ?? new NullLogger();
            Initialize();
        }
        #endregion

        #region IRestClient
        /// <summary>
        /// Core request path for every verb method except OpenStreamAsync. It returns
        /// default(TResult) for a 204 response or when the formatter reads null. Non-success
        /// statuses surface as exceptions, caller cancellation as OperationCanceledException, and
        /// an HttpClient timeout as TimeoutException.
        /// </summary>
        public virtual async Task<TResult> SendAsync<TResult>(string method, string path, string query, IDictionary<string, string> headers, 
            object content, CancellationToken cancellationToken)
        {
            var result = default(TResult); 
            // Shared with listeners and authentication. It also records the cancel and timeout
            // state that the outer catch uses to choose which exception to throw.
            var context = new RestClientContext();
            // Declared outside the try so the outer catch can put the raw error body into its
            // message.
            string responseContent = null;
            
            try {
               
                
               
                var uri = string.IsNullOrEmpty(path) ? Configuration.Uri : Configuration.Uri.TrimEnd('/') + "/" + path.TrimStart('/');
                var uriBuilder = new UriBuilder(uri);
                // A non-empty query string replaces any query already on the base URI; GetAsync
                // passes its translated query object here.
                if(!string.IsNullOrEmpty(query)) 
                    uriBuilder.Query = query;

                    
                
                // The first formatter in configuration order that can read TResult wins. It also
                // supplies the Accept headers, so it has to be chosen before the request is built.
                var responseFormatter = Configuration.Formatters.FirstOrDefault(x => x.CanReadType(typeof(TResult)));
                if(responseFormatter == null)
                    throw new RestClientException("Media type formatter is not defined");

                // Building the request can already fail when no formatter can write the content.
                // That RestClientException reaches the outer catch and is rethrown unchanged.
                context.Request = await GetRequestAsync<TResult>(method, uriBuilder.Uri, content, headers, responseFormatter, cancellationToken);

                // Timing starts before the request listeners and stops after the result is read,
                // so the logged duration includes listener and deserialization time.
                var watch = Stopwatch.StartNew();
                
                // Request listeners see the request before authentication is applied, and they are
                // not run again for the resend below.
                await BeforeSendAsync(context, cancellationToken);

                try {
                    try {
                        // Credentials are applied to each request message, so the rebuilt request
                        // below needs them applied again.
                        if(Configuration?.Authentication != null)
                            await Configuration.Authentication.SetCredentialsAsync(context.Request, cancellationToken);

                        // ResponseContentRead waits for the whole body. That lets the body be read
                        // twice later: once as raw text and once through a formatter.
                        context.Response = await httpClient.SendAsync(context.Request, HttpCompletionOption.ResponseContentRead, cancellationToken);

                        //check if credentials are expired
                        if(Configuration?.Authentication is IRevokableAuthentication revokableAuthentication && await revokableAuthentication.ShouldRevokeCredentialsAsync(context, cancellationToken)) {
                            // Allows one retry only. The credentials are dropped, and a new
                            // message is built because an HttpRequestMessage cannot be sent twice.
                            // Fresh credentials are applied, and the second response replaces the
                            // first without another revocation check.
                            await revokableAuthentication.RevokeCredentialsAsync(cancellationToken);
                            context.Request = await GetRequestAsync<TResult>(method, uriBuilder.Uri, content, headers, responseFormatter, cancellationToken);
                            await revokableAuthentication.SetCredentialsAsync(context.Request, cancellationToken);
                            context.Response = await httpClient.SendAsync(context.Request, HttpCompletionOption.ResponseContentRead, cancellationToken);
                        }
                        
                    }
                    catch(Exception tex) {
                        // Caller cancellation is checked first. An OperationCanceledException
                        // raised while the caller's token is not cancelled comes from HttpClient's
                        // own timeout, so it is flagged as a timeout instead.
                        if(cancellationToken.IsCancellationRequested)
                            context.IsCanceled = true;
                        else if(tex is OperationCanceledException || tex is TaskCanceledException)
                            context.IsTimedOut = true;

                        context.ErrorMessage = tex.Message;

                        // Rethrown so AfterSendAsync still runs and the outer catch can translate
                        // the failure using the flags just set.
                        throw;
                    }
                }
                finally {
                    // Response listeners run on success and failure alike, and see either the
                    // response or the error flags and message.
                    await AfterSendAsync(context, cancellationToken);
                }

                if(context.Response != null) {
                    // A 204 response is skipped because it has no body to deserialize. Other 2xx
                    // bodies go through the formatter chosen earlier, and a null read leaves
                    // default(TResult).
                    if(context.Response.IsSuccessStatusCode && context.Response.StatusCode != HttpStatusCode.NoContent) {
                        var tempResult = await responseFormatter.ReadContentAsync(context.Response, typeof(TResult), cancellationToken);
                        if(tempResult != null)
                            result = (TResult)tempResult;
                    }

                    if(Logger.IsEnabled(LogLevel.Information)) {
                        watch.Stop();

                        // For example, 850 ms is logged as "850ms" and 2500 ms as "2.5s".
                        var duration = watch.ElapsedMilliseconds < 1000 ? $"{watch.ElapsedMilliseconds}ms" : $"{watch.ElapsedMilliseconds / 1000.0}s";

                        var info = $"{(int)context.Response.StatusCode} {context.Response.StatusCode} {context.Response.RequestMessage.RequestUri} (duration: {duration})";

                        if(context.Response.Headers != null)
                            info += $"\r\n{context.Response.Headers.ToString().Trim()}";

                        Logger.LogInformation(info);
                    }


                    // Every non-success status ends in a throw inside this block, so the Location
                    // handling below runs only for 2xx responses.
                    if(!context.Response.IsSuccessStatusCode) {
                        ServerError serverError = null;
                        // Read before deserialization so the raw body reaches the exception and
                        // the outer log message even when it cannot be parsed.
                        responseContent = await context.Response.Content.ReadAsStringAsync();
                        if(!string.IsNullOrEmpty(responseContent)) {
                            // Any failure in here, including a missing ServerError formatter, is
                            // swallowed. The status-based exception is still thrown, carrying only
                            // the raw content.
                            try {
                                var serverErrorFormatter = Configuration.Formatters.FirstOrDefault(x => x.CanReadType(typeof(ServerError)));
                                if(serverErrorFormatter == null)
                                    throw new RestClientException("Media type formatter is not defined");

                                serverError = (ServerError)await serverErrorFormatter.ReadContentAsync(context.Response, typeof(ServerError), 
                                    cancellationToken);

                                // Each model error's property name is Pascal-cased segment by
                                // segment, e.g. "address.street" becomes "Address.Street".
                                if(serverError?.Errors != null) {
                                    foreach(var modelError in serverError.Errors)
                                        modelError.PropertyName = ToPascalCased(modelError.PropertyName);
                                }
                            }
                            catch {
                                // Setting SupressServerErrorDeserializationException only silences
                                // this log entry; it never turns the failure into an exception.
                                if(!Configuration.SupressServerErrorDeserializationException)
                                    Logger.LogError($"Failed to deserialize server error [responseContent: '{responseContent}']");
                            }
                        }

                        // The server-supplied message wins, and each specific branch below falls
                        // back to its own text only when it is null or empty. The generic 4xx and
                        // 5xx exceptions use fixed messages instead.
                        var errorMessage = serverError?.Message;
                        var statusCode = (int)context.Response.StatusCode;
                        // Turns the enum name into words, e.g. ServiceUnavailable becomes "Service
                        // unavailable".
                        var statusDescription = GetStatusDescription(context.Response.StatusCode);

                        // Specific statuses are checked before the generic 4xx and 5xx ranges, so
                        // 404, 401, 403, 400, 503 and 500 each get their own exception type. The
                        // default message here names the built URI without its query string.
                        if(context.Response.StatusCode == HttpStatusCode.NotFound) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Resource '{uri}' not found";

                            throw new NotFoundException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }
                        
                        // This fallback names the URI actually sent, query included, unlike the
                        // 404, 403, 400 and 500 branches.
                        if(context.Response.StatusCode == HttpStatusCode.Unauthorized) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Access to resource '{context.Response.RequestMessage.RequestUri}' is unauthorized";

                            throw new UnauthorizedException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }
                        
                        if(context.Response.StatusCode == HttpStatusCode.Forbidden) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Access to resource '{uri}' is forbidden";

                            throw new ForbiddenException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }

                        if(context.Response.StatusCode == HttpStatusCode.BadRequest) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Parameters are invalid while accessing resource '{uri}'";

                            throw new BadRequestException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }

                        // The 503 fallback names only the base service URI, not the requested
                        // resource.
                        if(context.Response.StatusCode == HttpStatusCode.ServiceUnavailable) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Service '{Configuration.Uri}' is unavailable";

                            throw new ServiceUnavailableException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }

                        if(context.Response.StatusCode == HttpStatusCode.InternalServerError) {
                            if(string.IsNullOrEmpty(errorMessage))
                                errorMessage = $"Internal server error has occurred while accessing resource '{uri}'";

                            throw new InternalServerException(errorMessage) {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                Errors = serverError?.Errors,
                                RawResponseContent = responseContent
                            };
                        }

                        // Remaining 4xx codes, e.g. 409 or 422, share ClientErrorException. The
                        // outer catch logs these unless SupressClientErrorException is set.
                        if(statusCode >= 400 && statusCode < 500) {
                            throw new ClientErrorException("Client error has occured") {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                RawResponseContent = responseContent,
                                Errors = serverError?.Errors
                            };
                        }

                        // Remaining codes of 500 and above, e.g. 502, share ServerErrorException,
                        // which is logged unless SupressServerErrorException is set.
                        if(statusCode >= 500) {
                            throw new ServerErrorException("Server error has occured") {
                                Code = serverError?.Code,
                                StatusCode = statusCode,
                                StatusDescription = statusDescription,
                                RawResponseContent = responseContent,
                                Errors = serverError?.Errors
                            };
                        }

                        // Reached only for non-success codes below 400, such as a 3xx status
                        // returned to the client.
                        if(string.IsNullOrEmpty(errorMessage))
                            errorMessage = $"Unhandled error has occurred while accessing resource '{uri}'";

                        throw new RestClientException(errorMessage) {
                            Code = serverError?.Code,
                            StatusCode = statusCode,
                            StatusDescription = statusDescription,
                            RawResponseContent = responseContent,
                            Errors = serverError?.Errors
                        };
                    }

                    // After a successful POST that expects an int, the id is taken from the last
                    // segment of the Location header: "/api/items/42" gives 42, overriding
                    // anything the formatter read. A trailing slash leaves an empty last segment,
                    // so parsing fails and the earlier result stays.
                    if (method == "POST" && typeof(TResult) == typeof(int) && context.Response.Headers.TryGetValues("Location", out var locations)) {
                        var location = locations.FirstOrDefault();
                        if (!string.IsNullOrEmpty(location)) {
                            var tokens = location.Split('/');
                            if (tokens.Length > 0 && int.TryParse(tokens.Last(), out var id))
                                result = (TResult)(object)id;
                        }
                    }
                }
            }
            catch(Exception ex) {
                // Cancellation is reported as the caller's OperationCanceledException. The token
                // is already cancelled whenever this flag is set, so this call always throws.
                if(context.IsCanceled) {
                    Logger.LogInformation(ex, "Request has been canceled");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else if(context.IsTimedOut) {
                    // An HttpClient timeout surfaces as a TimeoutException that wraps the original
                    // cancellation exception.
                    Logger.LogInformation(ex, "Request timed out");
                    throw new TimeoutException("Request timed out", ex);
                }
                else {
                    // Includes the status and raw body when a response was received; both are
                    // empty when no response arrived.
                    var errorMessage = $"Failed to connect to the server [method: '{method}', uri: '{Configuration.Uri}', path: '{path}', " + 
                        $"status: '{context.Response?.StatusCode}, responseContent: '{responseContent}']";

                    // Only the generic client and server error exceptions are logged here, each
                    // controlled by its own suppression flag. Other failures are not logged by
                    // this method.
                    if((ex is ClientErrorException && !Configuration.SupressClientErrorException)
                        || (ex is ServerErrorException && !Configuration.SupressServerErrorException))
                            Logger.LogError(ex,errorMessage);

                    // RestClientException and its subclasses are rethrown unchanged, so they keep
                    // their status details. Anything else, such as a network error, is wrapped
                    // together with the request description.
                    if(ex is RestClientException)
                        throw;

                    throw new RestClientException(errorMessage, ex);
                }
            }
            finally {
                // The result is fully read before this point, so request and response are released
                // on every path, including after a throw.
                context.Request?.Dispose();
                context.Response?.Dispose();
            }

            return result;
        }

        public virtual async Task<TResult> GetAsync<TResult>(string path, object query, CancellationToken cancellationToken) 
            where TResult : class
        {
           

            // Overload without extra headers.
            return await GetAsync<TResult>(path, query, null, cancellationToken);
        }

        public virtual async Task<TResult> GetAsync<TResult>(string path, object query, IDictionary<string, string> headers, CancellationToken cancellationToken) 
            where TResult : class
        {
            

            // Wrapping the send in a local function lets the retry policy call it again. Each
            // attempt rebuilds the request from scratch through SendAsync.
            async Task<TResult> func()  => await SendAsync<TResult>("GET", path, SerializeQuery(query), headers, null, cancellationToken);

            // Of the public methods, only GET goes through the retry policy. The policy's logger
            // comes from the static RestClientLogging.LoggerFactory, not from this client's
            // logger.
            if(Configuration.RetryPolicy != null) {
                var policyExecutor = new RetryPolicy<TResult>(Configuration.RetryPolicy, RestClientLogging.LoggerFactory.CreateLogger<RetryPolicy<TResult>>());
                return await policyExecutor.ExecuteAsync(func, null, cancellationToken);
            }

            return await func();
        }

        public virtual async Task<int> SaveAsync(string path, object data, CancellationToken cancellationToken)
        {


            return await SaveAsync(path, null, data, cancellationToken);
        }

        /// <summary>
        /// POST with an int result: the id parsed from the Location header when present, otherwise
        /// what the formatter read from the body.
        /// </summary>
        public virtual async Task<int> SaveAsync(string path, IDictionary<string, string> headers, object data, CancellationToken cancellationToken)
        {
            return await SendAsync<int>("POST", path, null, headers, data, cancellationToken);
        }

        public virtual async Task UpdateAsync(string path, int id, object data, CancellationToken cancellationToken)
        {
            await UpdateAsync(path, null, id, data, cancellationToken);
        }

        public virtual async Task UpdateAsync(string path, IDictionary<string, string> headers, int id, object data, CancellationToken cancellationToken)
        {
            // Appends the id to the path, e.g. "items" and 5 give "items/5". The response body is
            // read as object and discarded.
            await SendAsync<object>("PUT", $"{path}/{id}", null, headers, data, cancellationToken);
        }

        public virtual async Task DeleteAsync(string path, int id, CancellationToken cancellationToken)
        {
            await DeleteAsync(path, null, id, cancellationToken);
        }

        public virtual async Task DeleteAsync(string path, IDictionary<string, string> headers, int id, CancellationToken cancellationToken)
        {
            // Sends DELETE without a body, using the same path/id form as UpdateAsync.
            await SendAsync<object>("DELETE", $"{path}/{id}", null, headers, null, cancellationToken);
        }

        public virtual async Task InvokeActionAsync(string path, CancellationToken cancellationToken)
        {
            await InvokeActionAsync(path, null, cancellationToken);
        }

        /// <summary>
        /// Streaming counterpart of SendAsync. It uses no formatters, asks for text/event-stream,
        /// and reads with ResponseHeadersRead so the body is not buffered before returning.
        /// </summary>
        public virtual async Task<Stream> OpenStreamAsync(string path, string query, IDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            Stream stream = null;
            var context = new RestClientContext();

            try {
                var uri = string.IsNullOrEmpty(path) ? Configuration.Uri : Configuration.Uri.TrimEnd('/') + "/" + path.TrimStart('/');
                var uriBuilder = new UriBuilder(uri);
                if(!string.IsNullOrEmpty(query))
                    uriBuilder.Query = query;

                // Uses the GET-only builder below, so there is no content and no formatter-derived
                // Accept header.
                context.Request = await GetRequestAsync(uriBuilder.Uri, headers);

                var watch = Stopwatch.StartNew();

                await BeforeSendAsync(context, cancellationToken);

                try {
                    try {
                        if(Configuration?.Authentication != null)
                            await Configuration.Authentication.SetCredentialsAsync(context.Request, cancellationToken);

                        // ResponseHeadersRead returns as soon as the headers arrive and leaves the
                        // body to be read from the returned stream.
                        context.Response = await httpClient.SendAsync(context.Request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                        //check if credentials are expired
                        if(Configuration?.Authentication is IRevokableAuthentication revokableAuthentication && await revokableAuthentication.ShouldRevokeCredentialsAsync(context, cancellationToken)) {
                            await revokableAuthentication.RevokeCredentialsAsync(cancellationToken);
                            context.Request = await GetRequestAsync(uriBuilder.Uri, headers);
                            await revokableAuthentication.SetCredentialsAsync(context.Request, cancellationToken);
                            context.Response = await httpClient.SendAsync(context.Request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                        }
                        
                    }
                    catch(Exception ex) {
                        // Unlike SendAsync, timeouts are not flagged here, so an HttpClient
                        // timeout is reported as a connection failure rather than a
                        // TimeoutException.
                        if(cancellationToken.IsCancellationRequested)
                            context.IsCanceled = true;

                        context.ErrorMessage = ex.Message;

                        throw;
                    }
                }
                finally {
                    await AfterSendAsync(context, cancellationToken);
                }

                if(context.Response != null) {
                    // A non-success status throws HttpRequestException here, which the outer catch
                    // wraps in RestClientException. The response is not disposed on this path, so
                    // the returned stream stays readable.
                    stream = await context.Response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync();

                    if(Logger.IsEnabled(LogLevel.Information)) {
                        watch.Stop();

                        var duration = watch.ElapsedMilliseconds < 1000 ? $"{watch.ElapsedMilliseconds}ms" : $"{watch.ElapsedMilliseconds / 1000.0}s";

                        var info = $"{(int)context.Response.StatusCode} {context.Response.StatusCode} {context.Response.RequestMessage.RequestUri} (duration: {duration})";

                        if(context.Response.Headers != null)
                            info += $"\r\n{context.Response.Headers.ToString().Trim()}";

                        Logger.LogInformation(info);
                    }
                }
            }
            catch(Exception ex) {
                if(context.IsCanceled) {
                    Logger.LogInformation(ex, "Request has been canceled");
                    cancellationToken.ThrowIfCancellationRequested();
                }
                else {
                    // Unlike SendAsync, every non-cancel failure is logged here, regardless of the
                    // suppression flags.
                    Logger.LogError(ex, $"Failed to connect to the server");
                    if(ex is RestClientException)
                        throw;

                    throw new RestClientException($"Failed to connect to the server", ex);
                }
            }

            return stream;
        }
        
        /// <summary>
        /// Builds an HTTP/1.1 request whose Accept header lists every media type of the response
        /// formatter. It then applies the caller's headers, serializes the content with the first
        /// formatter that can write its runtime type, and logs the request.
        /// </summary>
        private async Task<HttpRequestMessage> GetRequestAsync<TResult>(string method, Uri uri, object content, IDictionary<string, string> headers, 
            IMediaTypeFormatter responseFormatter, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), uri) { Version = new Version(1, 1) };

            // Each supported type is parsed by hand: "application/json; charset=utf-8" becomes
            // media type application/json with parameter charset=utf-8. A parameter without '=' is
            // added by name only.
            foreach(var t in responseFormatter.SupportedMediaTypes) {
                var type = t.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

                var mediaType = new MediaTypeWithQualityHeaderValue(type[0]);

                if(type.Length > 1) {
                    foreach(var tk in type.Skip(1).ToList()) {
                        // The split is limited to two parts, so a value that itself contains '='
                        // is kept whole.
                        type = tk.Split(new[] { '=' }, 2);
                        if(type.Length > 1)
                            mediaType.Parameters.Add(new NameValueHeaderValue(type[0], type[1]));
                        else
                            mediaType.Parameters.Add(new NameValueHeaderValue(type[0]));
                    }
                }

                request.Headers.Accept.Add(mediaType);
            }

            if(headers != null) {
                foreach(var header in headers) {
                    // Remove then Add lets a caller header replace one already set, such as the
                    // Accept values added above.
                    request.Headers.Remove(header.Key);
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if(content != null) {
                // Chosen by the content's runtime type rather than TResult, so request and
                // response may use different formatters.
                var requestFormatter = Configuration.Formatters.FirstOrDefault(x => x.CanWriteType(content.GetType()));
                if(requestFormatter == null)
                    throw new RestClientException("Media type formatter is not defined");

                await requestFormatter.WriteContentAsync(request, content.GetType(), content, cancellationToken);
            }

            if(Logger.IsEnabled(LogLevel.Information)) {
                var info = $"{request.Method} {request.RequestUri}";

                if(request.Headers != null)
                    info += $"\r\n{request.Headers.ToString().Trim()}";

                if(request.Content != null) {
                    // When Information logging is on, the full request body is written to the log.
                    var requestContent = await request.Content.ReadAsStringAsync();
                    if(!string.IsNullOrEmpty(requestContent)) {
                        info += $"\r\nContent: {requestContent}";
                    }
                }

                Logger.LogInformation(info);
            }

            return request;
        }

        private async Task<HttpRequestMessage> GetRequestAsync(Uri uri, IDictionary<string, string> headers)
        {
            // Stream requests always use GET and ask for text/event-stream; a caller header may
            // replace that Accept value.
            var request = new HttpRequestMessage(HttpMethod.Get, uri) { Version = new Version(1, 1) };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            

            if(headers != null) {
                foreach(var header in headers) {
                    request.Headers.Remove(header.Key);
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if(Logger.IsEnabled(LogLevel.Information)) {
                var info = $"{request.Method} {request.RequestUri}";

                if(request.Headers != null)
                    info += $"\r\n{request.Headers.ToString().Trim()}";

                if(request.Content != null) {
                    var content = await request.Content.ReadAsStringAsync();
                    if(!string.IsNullOrEmpty(content)) {
                        info += $"\r\nContent: {content}";
                    }
                }

                Logger.LogInformation(info);
            }

            return request;
        }

        
        
        public virtual async Task InvokeActionAsync(string path, IDictionary<string, string> headers, CancellationToken cancellationToken)
        {
            // POST without a body. A null path is replaced with the empty string, and SendAsync
            // resolves both to the base URI.
            await SendAsync<object>("POST", path ?? "", null, headers, null, cancellationToken);
        }

        #endregion

        #region Helpers
        private void Initialize()
        {
            try {
                // Responses compressed with gzip or deflate are decompressed transparently.
                var handler = new WebRequestHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };

                // Connection settings go on the ServicePoint for the base URI. They therefore
                // apply to every request the process makes to that scheme, host and port, not only
                // to this client's requests.
                var servicePoint = ServicePointManager.FindServicePoint(new Uri(Configuration.Uri));
                if(Configuration.HttpClient != null) {
                    // A configured limit of 0 or less falls back to 100 connections. Without an
                    // HttpClient section, the limit and idle time keep the framework defaults.
                    servicePoint.ConnectionLimit = Configuration.HttpClient.ConnectionLimit > 0 ? Configuration.HttpClient.ConnectionLimit : 100;

                    // The idle time is converted to milliseconds, e.g. 90 seconds gives 90000.
                    // Zero or negative falls back to 300000 ms.
                    if(Configuration.HttpClient.ConnectionMaxIdleTime.TotalMilliseconds > 0)
                        servicePoint.MaxIdleTime = (int)Configuration.HttpClient.ConnectionMaxIdleTime.TotalMilliseconds;
                    else
                        servicePoint.MaxIdleTime = 300000;
                }

                // Nagle and Expect: 100-continue are turned off, so small writes and request
                // bodies go out without waiting.
                servicePoint.UseNagleAlgorithm = false;
                servicePoint.Expect100Continue = false;
                // TCP keep-alive probes start after 1000 ms of idle time and repeat every 100 ms.
                servicePoint.SetTcpKeepAlive(true, 1000, 100);

                // Configured client certificates are added to the handler, so requests can present
                // them for TLS client authentication.
                if(Configuration.ClientCertificates?.Count > 0)
                    handler.ClientCertificates.AddRange(Configuration.ClientCertificates.ToArray<X509Certificate>());

                httpClient = new HttpClient(handler);

                // The timeout is applied only when an HttpClient section exists; otherwise
                // HttpClient's default timeout stays.
                if(Configuration.HttpClient?.Timeout != null)
                    httpClient.Timeout = Configuration.HttpClient.Timeout;

                // The default headers keep connections open, skip 100-continue and ask for
                // uncached responses. They also identify the client by assembly version and
                // runtime description.
                httpClient.DefaultRequestHeaders.ConnectionClose = false;
                httpClient.DefaultRequestHeaders.ExpectContinue = false;
                httpClient.DefaultRequestHeaders.Add("Connection", "Keep-Alive");
                httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
                httpClient.DefaultRequestHeaders.Add("User-Agent", 
                    $"RestClient/{typeof(RestClient).GetTypeInfo().Assembly.GetName().Version} ({RuntimeInformation.FrameworkDescription})");
            }
            catch(RestClientConfigurationException) {
                // Configuration errors pass through unchanged. Any other failure, e.g. a malformed
                // base URI, is logged and wrapped.
                throw;
            }
            catch(Exception ex) {
                Logger.LogError($"Failed to initialize connection to the server. {ex}");
                throw new RestClientException("Failed to initialize connection to the server", ex);
            }
        }

        /// <summary>
        /// Runs the configured request listeners in list order, awaiting each before the next, all
        /// with the same context.
        /// </summary>
        protected virtual async Task BeforeSendAsync(RestClientContext context, CancellationToken cancellationToken)
        {
            if(Configuration?.HttpClient?.HttpRequestListeners != null) {
                foreach(var listener in Configuration.HttpClient.HttpRequestListeners)
                    await listener.HandleAsync(context, cancellationToken);
            }
        }

        /// <summary>
        /// Runs the response listeners in order. It is called from a finally block, so listeners
        /// must cope with a null Response and check IsCanceled, IsTimedOut and ErrorMessage.
        /// </summary>
        protected virtual async Task AfterSendAsync(RestClientContext context, CancellationToken cancellationToken)
        {
            if(Configuration?.HttpClient?.HttpResponseListeners != null) {
                foreach(var listener in Configuration.HttpClient.HttpResponseListeners)
                    await listener.HandleAsync(context, cancellationToken);
            }
        }

        /// <summary>
        /// A null query yields null, so no query string is set. Otherwise the configured translator
        /// produces the string placed on the URI.
        /// </summary>
        protected virtual string SerializeQuery(object query)
        {
            string result = null;

            if(query != null)
                result = Configuration.QueryTranslator.Translate(query);

            return result;
        }

        /// <summary>
        /// Uppercases the first letter of each dot-separated segment and drops empty segments, e.g.
        /// "order..lineItems" gives "Order.LineItems". Null or empty input gives an empty string.
        /// </summary>
        protected virtual string ToPascalCased(string value)
        {
            var builder = new StringBuilder();

            if(!string.IsNullOrEmpty(value)) {
                var parts = value.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                for(var index = 0; index < parts.Length; index++) {
                    if(index != 0)
                        builder.Append(".");

                    builder.Append(parts[index].Substring(0, 1).ToUpperInvariant());
                    builder.Append(parts[index].Substring(1));
                }
            }

            return builder.ToString();
        }

        protected virtual string GetStatusDescription(HttpStatusCode statusCode)
        {
            // Puts a space before each uppercase letter after the first and lowercases it, e.g.
            // BadRequest gives "Bad request". An undefined code prints as digits and comes back
            // unchanged.
            return string.Concat(statusCode.ToString().Select((c, i) => char.IsUpper(c) && i > 0 ? " " + c.ToString().ToLower() : c.ToString()));
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            // Releases the HttpClient and suppresses the finalizer, since nothing is left for it
            // to do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The HttpClient is released only when called from Dispose; the finalizer path just marks
        /// the instance as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed) {
                if(disposing && httpClient != null) {
                    httpClient.Dispose();
                    httpClient = null;
                }

                disposed = true;
            }
        }

        ~RestClient()
        {
            Dispose(false);
        }
        #endregion
    }
}
