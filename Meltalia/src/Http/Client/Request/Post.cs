/*
 * Posts content as JSON to a fixed endpoint through HttpManager and disposes the response at once.
 * Any non-2xx status throws HttpRequestException, so a completed task means success, and no body
 * is returned.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Meltalia.DeviceAppShared;

namespace Meltalia.Http.Client.Request
{
    public class Post<T>
    {
        private readonly HttpManager _manager;
        private readonly string _endpoint;

        public Post(HttpManager manager, string endpoint)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        public async Task ExecuteAsync(T content, CancellationToken cancellationToken = default)
        {
            using var response = await _manager.PostAsync(_endpoint, content, cancellationToken);
            response.EnsureSuccessStatusCode();
        }
    }
}
