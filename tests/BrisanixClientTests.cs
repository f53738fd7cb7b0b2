using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace ZalbeVo.Tests;

/// <summary>
/// Every test here points the client at a server of its own through the process-wide
/// BRISANIX_SITE, so they stay in this one class and never run side by side.
/// </summary>
public sealed class BrisanixClientTests : IAsyncDisposable
{
    private WebApplication? _server;

    /// <summary>
    /// Port 0 lets the operating system pick a free port, and Urls.Single() reads the address
    /// actually bound, so it is only valid after StartAsync. BRISANIX_SITE is set before the client
    /// is constructed, the same order the no-listener test keeps.
    /// </summary>
    private async Task<BrisanixClient> ServeAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        // With no logging providers, the server writes nothing into the test output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        map(_server);
        await _server.StartAsync();
        Environment.SetEnvironmentVariable("BRISANIX_SITE", _server.Urls.Single());
        return new BrisanixClient();
    }

    /// <summary>
    /// app.Run adds terminal middleware, so every path and method gets the same status and body.
    /// </summary>
    private Task<BrisanixClient> RespondAsync(int status, string body) => ServeAsync(app => app.Run(context =>
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsync(body);
    }));

    private static async Task<string> ChatFailureAsync(BrisanixClient client) =>
        (await Assert.ThrowsAsync<BrisanixClientException>(() =>
            client.ChatAsync("hello", [], CancellationToken.None))).Message;

    private static async Task<IReadOnlyList<string>> ToolsAsync(BrisanixClient client) =>
        (await client.ChatAsync("hello", [], CancellationToken.None)).Tools;

    [Fact]
    public async Task TheEngineCheckReadsOnlineAndTheModelFromTheStandIn()
    {
        using var client = await ServeAsync(BrisanixStub.BrisanixService.Map);
        Assert.Equal(new EngineStatus(true, "brisanix-stand-in"),
            await client.GetEngineAsync(CancellationToken.None));
    }

    [Fact]
    public async Task AChatSendsTheEarlierExchangesAndShowsTheReplyWithItsToolCall()
    {
        using var client = await ServeAsync(BrisanixStub.BrisanixService.Map);
        // Two exchanges become four turns, a user and an assistant turn for each.
        var history = new CompletedExchange[]
        {
            new("first", new ChatReply("one", [])), new("second", new ChatReply("two", []))
        }.ToChatContext();

        var reply = await client.ChatAsync("third", history, CancellationToken.None);

        Assert.Equal("You said \"third\". 4 earlier turns came with it.", reply.Reply);
        // The summary counts 2 user and 2 other turns, and 5 + 3 + 6 + 3 = 17 characters for
        // "first", "one", "second" and "two". Because ok is true, the tool shows as "Completed",
        // with the summary on a second line.
        Assert.Equal(["history · Completed\nRead 2 user and 2 other turns, 17 characters."], reply.Tools);
    }

    [Fact]
    public async Task ErrorStatusesAndUnexpectedBodiesEndInTheMessageTheUserSees()
    {
        (int, string, string)[] cases =
        [
            (429, "{}", "Brisanix is receiving too many requests. Wait a moment and try again."),
            (503, "{}", "Brisanix returned HTTP 503. Try again shortly."),
            (200, "{\"success\":false,\"data\":{\"reply\":\"hi\"}}", "Brisanix returned an unexpected response."),
            (200, "{\"success\":true,\"data\":[]}", "Brisanix returned an unexpected response."),
            (200, "<html>", "Brisanix returned an unexpected response."),
            (200, "{\"success\":true,\"data\":{\"reply\":\" \"}}", "Brisanix returned an empty reply.")
        ];
        // A 429 has its own message, while other error statuses name the code. A success flag of
        // false, data that is not an object, or a body that is not JSON all give the same
        // unexpected-response text, and a whitespace reply counts as empty.
        foreach (var (status, body, message) in cases)
        {
            using var client = await RespondAsync(status, body);
            Assert.Equal(message, await ChatFailureAsync(client));
            // Each case's server is disposed before the next RespondAsync overwrites _server.
            await _server!.DisposeAsync();
        }
    }

    [Fact]
    public async Task AChatWithNothingListeningEndsInAMessage()
    {
        // Binding to port 0 and then stopping leaves an address with nothing listening, so the
        // request fails to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("BRISANIX_SITE", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        listener.Stop();
        using var client = new BrisanixClient();
        Assert.Equal("Could not reach Brisanix. Check your connection and try again.", await ChatFailureAsync(client));
    }

    [Fact]
    public async Task ToolCallsSkipWhatIsNotANamedObjectAndShowAtMost20()
    {
        // The bare string and the object without "tool" are skipped. The entry without "ok" shows
        // as Unsuccessful with its summary, and the one without a summary shows only its name and
        // status.
        using var client = await RespondAsync(200, """
            {"success":true,"data":{"reply":"hi","tool_calls":[
              "search", {"ok":true}, {"tool":"search","summary":"Looked up 3 pages"},
              {"tool":"files","ok":true}]}}
            """);
        Assert.Equal(["search · Unsuccessful\nLooked up 3 pages", "files · Completed"], await ToolsAsync(client));
        // The first server is disposed here, because the second RespondAsync replaces _server.
        await _server!.DisposeAsync();

        using var busy = await RespondAsync(200, "{\"success\":true,\"data\":{\"reply\":\"hi\",\"tool_calls\":["
            + string.Join(",", Enumerable.Repeat("{\"tool\":\"t\",\"ok\":true}", 25)) + "]}}");
        Assert.Equal(20, (await ToolsAsync(busy)).Count);
    }

    public async ValueTask DisposeAsync()
    {
        if (_server is not null) await _server.DisposeAsync();
    }
}
