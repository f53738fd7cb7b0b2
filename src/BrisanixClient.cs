/*
 * Talks to the Brisanix HTTP API. GetEngineAsync reads whether the engine is online and which
 * model it uses. ChatAsync posts a message with earlier turns and returns the reply plus one
 * display line per tool call. Both pass the response through ReadAsync, which turns rate limiting,
 * a failed status, unparseable JSON, or a body without success true and an object data into a
 * BrisanixClientException carrying a user-facing message. Disposing the client disposes its single
 * HttpClient.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalbeVo;

/// <summary>
/// Role is "user" or "assistant" as built by ToChatContext, and each turn is serialized into the
/// chat request's history array.
/// </summary>
internal sealed record ChatTurn(string Role, string Content);
internal sealed record EngineStatus(bool Online, string Model);
/// <summary>
/// Tools holds the display lines built in ChatAsync, and the whole reply is also stored inside
/// saved chats.
/// </summary>
internal sealed record ChatReply(string Reply, IReadOnlyList<string> Tools);

/// <summary>A failure whose message is shown to the user as it is.</summary>
internal sealed class BrisanixClientException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>Small HTTP client for the fixed Brisanix API contract.</summary>
internal sealed class BrisanixClient : IDisposable
{
    public const string Site = "https://assistant-service.example";
    private readonly HttpClient _http;

    public async Task<EngineStatus> GetEngineAsync(CancellationToken cancellation)
    {
        using var response = await _http.GetAsync("/api/v1/brisanix/engine", cancellation);
        using var result = await ReadAsync(response, cancellation);
        // ReadAsync has already checked that data exists and is an object, so GetProperty cannot
        // miss here.
        var data = result.RootElement.GetProperty("data");
        // A missing online value counts as offline, and a missing or non-string model becomes
        // null.
        return new EngineStatus(IsTrue(data, "online"), OptionalText(data, "model"));
    }

    public async Task<ChatReply> ChatAsync(
        string message, IReadOnlyList<ChatTurn> history,
        CancellationToken cancellation)
    {
        // ReachAsync turns a connection failure into BrisanixClientException. PostAsJsonAsync uses
        // web defaults, so the body's properties are camel-cased as message, history, role and
        // content.
        using var response = await ReachAsync(_http.PostAsJsonAsync(
            "/api/v1/brisanix/chat", new { message, history }, cancellation));
        using var result = await ReadAsync(response, cancellation);
        var data = result.RootElement.GetProperty("data");
        var reply = OptionalText(data, "reply");
        if (string.IsNullOrWhiteSpace(reply))
            throw new BrisanixClientException("Brisanix returned an empty reply.");

        var tools = new List<string>();
        if (data.TryGetProperty("tool_calls", out var calls) &&
            calls.ValueKind == JsonValueKind.Array)
        {
            // Reads at most 20 calls, and skips entries that are not objects or lack a string
            // tool, so the list can be shorter than the array.
            foreach (var call in calls.EnumerateArray().Take(20))
            {
                if (call.ValueKind != JsonValueKind.Object) continue;
                var tool = OptionalText(call, "tool");
                if (tool is null) continue;
                // Only a JSON true counts as completed; false, a missing value or the string
                // "true" all give Unsuccessful.
                var outcome = IsTrue(call, "ok") ? "Completed" : "Unsuccessful";
                var summary = OptionalText(call, "summary");
                // With no summary the text is "name · Completed\n", and TrimEnd removes the
                // trailing newline, leaving a single line.
                tools.Add($"{tool} · {outcome}\n{summary}".TrimEnd());
            }
        }
        return new ChatReply(reply, tools);
    }

    private static async Task<JsonDocument> ReadAsync(
        HttpResponseMessage response, CancellationToken cancellation)
    {
        // Status 429 is checked before the general success test so it gets its own wait-and-retry
        // message.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new BrisanixClientException("Brisanix is receiving too many requests. Wait a moment and try again.");
        if (!response.IsSuccessStatusCode)
            throw new BrisanixClientException($"Brisanix returned HTTP {(int)response.StatusCode}. Try again shortly.");

        JsonDocument document;
        try { document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellation)); }
        catch (JsonException error)
        {
            throw new BrisanixClientException("Brisanix returned an unexpected response.", error);
        }
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !IsTrue(root, "success") ||
            !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
        {
            // The caller never receives this document, so it is disposed here; on success the
            // caller's using disposes it.
            document.Dispose();
            throw new BrisanixClientException("Brisanix returned an unexpected response.");
        }
        return document;
    }

    /// <summary>
    /// A chat request that can't reach the service ends in a message for the user, not an
    /// exception that escapes the window's handler.
    /// </summary>
    private static async Task<HttpResponseMessage> ReachAsync(Task<HttpResponseMessage> request)
    {
        // Awaiting inside the try catches failures of a request that has already started. A
        // timeout surfaces as TaskCanceledException, which this does not catch.
        try { return await request; }
        catch (HttpRequestException error)
        {
            throw new BrisanixClientException(
                "Could not reach Brisanix. Check your connection and try again.", error);
        }
    }

    /// <summary>
    /// Numbers, booleans and JSON null all give null rather than text.
    /// </summary>
    private static string? OptionalText(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static bool IsTrue(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    public void Dispose() => _http.Dispose();

    public BrisanixClient()
    {
        // Redirects and cookies are off, so requests go only to the configured site without stored
        // state. BRISANIX_SITE replaces Site, for example with a local stand-in of the service.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            // A relative request path beginning with "/" replaces any path in this base address.
            // An invalid variable value makes the Uri constructor throw, so construction fails
            // instead of falling back to Site.
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("BRISANIX_SITE") ?? Site),
            Timeout = TimeSpan.FromSeconds(120),
            MaxResponseContentBufferSize = 1024 * 1024
        };
    }
}
