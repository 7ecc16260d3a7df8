/*
 * Declares the client contract: a general SendAsync that takes an HTTP method name and an already
 * formatted query string, plus convenience methods to read, save, update, delete, invoke actions
 * and open streams, most of them with an overload that adds request headers. IRestClientManager
 * returns a client for a URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Rest
{
  /// <summary>
  /// Both interfaces extend IDisposable, so whoever holds a client or manager should dispose it
  /// when finished.
  /// </summary>
  public interface IRestClient : IDisposable
  {
    Task<TResult> SendAsync<TResult>(String method, String path, String query, IDictionary<String, String> headers, Object content, CancellationToken cancellationToken);
    /// <summary>
    /// GetAsync takes the query as an object and limits TResult to reference types, unlike
    /// SendAsync, whose query is already a string.
    /// </summary>
    Task<TResult> GetAsync<TResult>(String path, Object query, CancellationToken cancellationToken) where TResult : class;
    Task<TResult> GetAsync<TResult>(String path, Object query, IDictionary<String, String> headers, CancellationToken cancellationToken) where TResult : class;
    /// <summary>
    /// SaveAsync returns an Int32, while UpdateAsync and DeleteAsync address a record by an Int32
    /// id.
    /// </summary>
    Task<Int32> SaveAsync(String path, Object data, CancellationToken cancellationToken);
    Task<Int32> SaveAsync(String path, IDictionary<String, String> headers, Object data, CancellationToken cancellationToken);
    Task UpdateAsync(String path, Int32 id, Object data, CancellationToken cancellationToken);
    Task UpdateAsync(String path, IDictionary<String, String> headers, Int32 id, Object data, CancellationToken cancellationToken);
    Task DeleteAsync(String path, Int32 id, CancellationToken cancellationToken);
    Task DeleteAsync(String path, IDictionary<String, String> headers, Int32 id, CancellationToken cancellationToken);
    Task InvokeActionAsync(String path, CancellationToken cancellationToken);
    Task InvokeActionAsync(String path, IDictionary<String, String> headers, CancellationToken cancellationToken);
    Task<Stream> OpenStreamAsync(String path, String query, IDictionary<String, String> headers, CancellationToken cancellationToken);
  }
  public interface IRestClientManager : IDisposable
  {
    IRestClient Get(String url);
  }
}
