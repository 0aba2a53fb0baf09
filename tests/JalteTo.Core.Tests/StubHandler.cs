using System.Net;

namespace JalteTo.Core.Tests;

/// <summary>Answers every request with one status and body, and keeps the requested URLs.</summary>
public sealed class StubHandler(HttpStatusCode status, string body) : HttpMessageHandler
{
    public List<string> Urls { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Urls.Add(request.RequestUri!.ToString());
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
