/*
 * Runs an HttpListener on a loopback port and passes each request to a handler that the test
 * supplies. The constructor starts the listener and launches a loop that accepts contexts until
 * the listener closes. Each context gets its own task, which reads the whole body, records the
 * request in Requests, calls the handler and then closes the response. Handlers use Reply to set
 * the status and write a UTF-8 body, and Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Rest.Tests
{
    /// <summary>
    /// In-process HTTP server on 127.0.0.1 that records each request and answers it through the
    /// handler the test gives.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        internal sealed class Received
        {
            public string Method;
            public string Url;
            public NameValueCollection Headers;
            public byte[] Body;
            /// <summary>
            /// Decodes the body as UTF-8 on every access; an empty body gives an empty string.
            /// </summary>
            public string Text => Encoding.UTF8.GetString(Body);
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Received, HttpListenerResponse, Task> handler;

        /// <summary>
        /// A concurrent queue is used because requests are recorded from separate tasks. For a
        /// client that sends one request at a time, queue order matches send order.
        /// </summary>
        public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();

        public string Uri { get; }

        public TestServer(Func<Received, HttpListenerResponse, Task> handler, int port = 0)
        {
            this.handler = handler;
            // Port 0 means pick a free port. HttpListener prefixes must end with a slash, which is
            // why Uri ends with one.
            this.Uri = $"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/";
            this.listener.Prefixes.Add(this.Uri);
            this.listener.Start();
            // Not awaited: the accept loop runs in the background until the listener stops.
            Task.Run(this.ListenAsync);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system choose a free port, which is read back
            // and then released. Tests also use this to get an address where nothing listens.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static async Task Reply(HttpListenerResponse response, int status, string body = null, string contentType = "application/json")
        {
            response.StatusCode = status;
            // With no body, nothing is written and no content type is set, so the response is
            // empty.
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = contentType;
                // Setting the length before writing sends a fixed Content-Length instead of
                // chunked encoding.
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        private async Task ListenAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once Dispose closes the listener, and returning here
                    // ends the loop.
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Each request runs on its own task, so a slow handler does not hold up accepting
                // the next request.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var body = new MemoryStream();
                        await context.Request.InputStream.CopyToAsync(body);
                        var received = new Received
                        {
                            Method = context.Request.HttpMethod,
                            Url = context.Request.RawUrl,
                            Headers = context.Request.Headers,
                            Body = body.ToArray()
                        };
                        // The request is recorded before the handler runs, so it shows up in
                        // Requests even if the handler fails.
                        this.Requests.Enqueue(received);
                        await this.handler(received, context.Response);
                        // Closing completes the response; until then the client keeps waiting for
                        // it.
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The client went away, as in the timeout test.
                    }
                });
            }
        }

        public void Dispose()
        {
            this.listener.Close();
        }
    }
}
