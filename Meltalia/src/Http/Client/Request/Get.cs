using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meltalia.DeviceAppShared;

namespace Meltalia.Http.Client.Request
{
    /// <summary>
    /// Fetches a fixed endpoint and hands back the raw response for the caller to read.
    /// </summary>
    public class Get
    {
        private readonly HttpManager _manager;
        private readonly string _endpoint;

        public Get(HttpManager manager, string endpoint)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken = default)
        {
            var response = await _manager.GetAsync(_endpoint, cancellationToken);
            // A non-2xx response is disposed and throws here, so a returned response is always
            // successful; the caller owns and must dispose it.
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
            }
            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
