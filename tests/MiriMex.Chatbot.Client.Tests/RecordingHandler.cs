using System.Net;
using Microsoft.Extensions.Options;

namespace MiriMex.Chatbot.Client.Tests;

/// <summary>
/// Records every request with its body read as text, and answers each with the given status and body.
/// </summary>
internal sealed class RecordingHandler(string responseBody, HttpStatusCode status) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = new();
    public string? Body { get; private set; }

    public static IOptions<ChatbotClientOptions> Options(string? url) =>
        Microsoft.Extensions.Options.Options.Create(new ChatbotClientOptions { ChatbotApiUrl = url });

    /// <summary>Checks the last request's method, path and query, bearer token and UnitId header.</summary>
    public void AssertSent(string method, string pathAndQuery)
    {
        var request = Requests[^1];
        Assert.Equal(method, request.Method.Method);
        Assert.Equal(pathAndQuery, request.RequestUri!.PathAndQuery);
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal("5", Assert.Single(request.Headers.GetValues("UnitId")));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        return new HttpResponseMessage(status) { Content = new StringContent(responseBody) };
    }
}
