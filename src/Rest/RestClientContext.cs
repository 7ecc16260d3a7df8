/*
 * Holds per-request state shared by RestClient, its listeners and authentication: the request and
 * response, the cancel and timeout flags, an error message, and a dictionary of items created with
 * each context.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Rest
{
    public class RestClientContext
    {
        #region Properties
        public HttpRequestMessage Request { get; set; }
        public HttpResponseMessage Response { get; set; }
        public bool IsCanceled { get; set; }
        public bool IsTimedOut { get; set; }
        public string ErrorMessage { get; set; }
        public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();
        #endregion
    }
}
