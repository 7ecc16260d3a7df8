/*
 * Gathers everything a client needs: base URI, HTTP and retry settings, formatters, query
 * translator, authentication, client certificates and switches that suppress error exceptions;
 * Formatters has no setter here.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Rest.Configuration
{
  public interface IRestClientConfiguration
  {
    String Uri { get; set; }
    IHttpClientConfiguration HttpClient { get; set; }
    IRetryPolicyConfiguration RetryPolicy { get; set; }
    IList<IMediaTypeFormatter> Formatters { get; }
    IQueryTranslator QueryTranslator { get; set; }
    IAuthentication Authentication { get; set; }
    IList<X509Certificate> ClientCertificates { get; set; }
    Boolean SupressServerErrorDeserializationException { get; set; }
    Boolean SupressClientErrorException { get; set; }
    Boolean SupressServerErrorException { get; set; }
  }
}
