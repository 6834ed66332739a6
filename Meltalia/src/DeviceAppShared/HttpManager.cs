/*
 * Wraps an injected HttpClient with GET, POST, PUT, DELETE and stream calls that first reject a
 * null, empty or whitespace URL. POST and PUT send their content as UTF-8 JSON. Each method except
 * the stream call returns the raw response, so the caller checks the status and disposes it.
 * Disposing the manager also disposes the supplied client, so the manager owns it from
 * construction on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;

namespace Meltalia.DeviceAppShared
{
  public class HttpManager : IDisposable
  {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Cancelled in Dispose; the request methods use the tokens their callers pass in.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        public HttpManager(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _cancellationTokenSource = new CancellationTokenSource();
        }

        public async Task<HttpResponseMessage> PostAsync<T>(string url, T content, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            // Uses default JsonSerializer options, so property names keep their C# casing; null
            // content is sent as the JSON literal null.
            var jsonContent = new StringContent(JsonSerializer.Serialize(content), Encoding.UTF8, "application/json");
            return await _httpClient.PostAsync(url, jsonContent, cancellationToken);
        }

        public async Task<HttpResponseMessage> PutAsync<T>(string url, T content, CancellationToken cancellation = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            var jsonContent = new StringContent(JsonSerializer.Serialize(content), Encoding.UTF8, "application/json");
            return await _httpClient.PutAsync(url, jsonContent, cancellation);
        }

        public async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            return await _httpClient.GetAsync(url, cancellationToken);
        }

        public async Task<HttpResponseMessage> DeleteAsync(string url, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            return await _httpClient.DeleteAsync(url, cancellationToken);
        }

        /// <summary>
        /// GetStreamAsync throws HttpRequestException on a non-success status, and this call cannot
        /// be cancelled.
        /// </summary>
        public async Task<Stream> GetResponseStreamAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty.", nameof(url));

            return await _httpClient.GetStreamAsync(url);
        }

        /// <summary>
        /// Cancels before disposing the client; any request made afterwards fails on the disposed
        /// HttpClient.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource.Cancel();
            _httpClient.Dispose();
        }
    }
}
