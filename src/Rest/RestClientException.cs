/*
 * Carries failure details from RestClient to callers. Besides the message and optional inner
 * exception, it holds the server error code, the HTTP status number and its spelled-out
 * description, the raw response body, and any per-property model errors.
 */
using System;
using System.Collections.Generic;

namespace Rest
{

    public class RestClientException : Exception
    {
        #region Constructors
        public RestClientException(string message) : base(message) {}
        public RestClientException(string message, Exception innerException) : base(message, innerException) {}
        #endregion

        #region Properties
        public string Code { get; set; }
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string RawResponseContent { get; set; }
        public IEnumerable<ModelError> Errors { get; set; }
        #endregion
    }
}
