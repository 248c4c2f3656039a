using System.Net;
using System.Text;

// Several tests change process-wide state (PATH, XDG_DATA_HOME, the completion page text): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopDataLink.Tests;

/// <summary>An <see cref="IHttpClientFactory"/> whose clients answer through the test's own handler.</summary>
internal sealed class HandlerClientFactory(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : IHttpClientFactory
{
    public List<HttpRequestMessage> Requests { get; } = [];

    public HttpClient CreateClient(string name) => new(new Handler(this, answer), disposeHandler: false);

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private sealed class Handler(HandlerClientFactory owner, Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (owner.Requests) owner.Requests.Add(request);
            return answer(request);
        }
    }
}
