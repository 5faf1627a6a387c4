/*
 * Wraps the folder-sync web API. Call sends one allow-listed action to a versioned path under the
 * service origin, as a GET without data or a JSON POST with it, and returns the parsed JSON reply.
 * Replies are capped at 256 KiB, and a non-success status becomes an ApiError carrying the
 * service's error code and the HTTP status. Candidate and Scan hold the results of a local folder
 * scan.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LordeRix;

/// <summary>
/// Code is the service's error string or a local one such as invalid_response; Status is the HTTP
/// status, or 502 for an oversized body.
/// </summary>
public sealed class ApiError(string code, int status) : Exception(code)
{
    public readonly string Code = code;
    public readonly int Status = status;
}

public sealed class Api : IDisposable
{
    public const string Origin = "https://folders-service.example";
    readonly HttpClient client;
    readonly Uri origin;
    /// <summary>
    /// Sent as a Bearer token on every call while it is not empty.
    /// </summary>
    public string Token = "";

    public Api(HttpMessageHandler? handler = null, Uri? testOrigin = null)
    {
        origin = testOrigin ?? new Uri(Origin);
        // A test origin must be a loopback address; any other throws.
        if (testOrigin is not null && !testOrigin.IsLoopback) throw new InvalidOperationException();
        // The default handler turns off redirects and cookies; a supplied handler is used as
        // given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
    }

    public async Task<JsonElement> Call(string action, object? data = null, CancellationToken ct = default)
    {
        string[] actions = ["pair", "claim", "state", "context", "heartbeat", "bind", "configure", "remove", "restore", "begin", "chunk", "finish", "inventory", "inventory_start", "inventory_page", "inventory_commit", "preservation_status", "disconnect", "manifest", "diagnostics", "sources", "register_source", "follow", "takeover_preview", "takeover", "leave", "release", "account_projects", "account_connect_project", "account_disconnect"];
        // An unknown action throws before any request is built.
        if (!actions.Contains(action)) throw new InvalidOperationException();
        // The action becomes one path segment; for example Call("state") issues a GET to
        // /api/folder-sync/v1/state/ on the origin.
        using var message = new HttpRequestMessage(data is null ? HttpMethod.Get : HttpMethod.Post, new Uri(origin, $"/api/folder-sync/v1/{action}/"));
        message.Headers.Add("X-Belvinix-Connector-Version", StatusReport.Version);
        message.Headers.Add("X-Belvinix-Upgrade-Protocol", "1");
        if (Token != "") message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (data is not null) message.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the body stream through the size check below instead of being
        // buffered whole first.
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var limited = new MemoryStream();
        var bytes = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(bytes, ct)) != 0)
        {
            // Checked before each write: with 250 KiB already read, another 8 KiB chunk makes 258
            // KiB and throws.
            if (limited.Length + read > 256 * 1024) throw new ApiError("invalid_response", 502);
            limited.Write(bytes, 0, read);
        }
        // The body is parsed even for error statuses, so an empty or non-JSON reply throws
        // JsonException rather than ApiError.
        using var document = JsonDocument.Parse(limited.ToArray());
        if (!response.IsSuccessStatusCode)
        {
            var error = document.RootElement.TryGetProperty("error", out var value) ? value.GetString() : null;
            throw new ApiError(error ?? "request_failed", (int)response.StatusCode);
        }
        // Cloned because the document is disposed when Call returns.
        return document.RootElement.Clone();
    }

    public void Dispose() => client.Dispose();
}

public sealed record Candidate(string FullPath, string Relative, string Identity, long Size, long WriteTicks, bool OnlineOnly);

public sealed class Scan
{
    public List<Candidate> Files { get; } = [];
    public List<string> Skipped { get; } = [];
    public bool Complete { get; set; } = true;
    /// <summary>
    /// Sums the listed candidates on every read; TotalBytes is a separate value that is set
    /// independently.
    /// </summary>
    public long Bytes => Files.Sum(f => f.Size);
    public long TotalFiles { get; set; }
    public long TotalBytes { get; set; }
    public long OnlineFiles { get; set; }
    public long ExcludedFiles { get; set; }
}
