using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace LordeRix.Tests;

/// <summary>
/// An in-process folder-sync service for Api: each request's action and JSON body go to answer,
/// whose result is sent back as JSON, and every call is recorded.
/// </summary>
sealed class FakeService(Func<string, JsonElement, object> answer) : HttpMessageHandler
{
    public readonly List<(string Action, JsonElement Body)> Calls = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var action = request.RequestUri!.AbsolutePath.Split('/')[4];
        var body = JsonDocument.Parse(request.Content == null ? "{}" : await request.Content.ReadAsStringAsync(ct)).RootElement.Clone();
        Calls.Add((action, body));
        return new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(answer(action, body)), Encoding.UTF8, "application/json") };
    }
}
