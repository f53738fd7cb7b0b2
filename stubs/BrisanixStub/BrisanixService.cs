// A stand-in for the Brisanix service: the engine status and a chat reply computed from the
// request, in the service's JSON shape. Nothing here is the real assistant.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BrisanixStub;

internal sealed record StubTurn(string? Role, string? Content);
internal sealed record StubChatRequest(string? Message, StubTurn[]? History);

internal static class BrisanixService
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/brisanix/engine", () =>
            new { success = true, data = new { online = true, model = "brisanix-stand-in" } });

        app.MapPost("/api/v1/brisanix/chat", (StubChatRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Message))
                return Results.BadRequest(new { success = false });
            var history = request.History ?? [];
            int user = history.Count(turn => turn.Role == "user");
            int characters = history.Sum(turn => turn.Content?.Length ?? 0);
            return Results.Ok(new
            {
                success = true,
                data = new
                {
                    reply = $"You said \"{request.Message}\". {history.Length} earlier turns came with it.",
                    tool_calls = new[]
                    {
                        new
                        {
                            tool = "history",
                            ok = true,
                            summary = $"Read {user} user and {history.Length - user} other turns, {characters} characters."
                        }
                    }
                }
            });
        });
    }
}
