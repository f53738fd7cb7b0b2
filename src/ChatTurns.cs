/*
 * Defines the records of a saved chat and helpers that filter and sort chats, rename one, and turn
 * recent exchanges into request context.
 */
using System.Text.Json.Serialization;

namespace ZalbeVo;

internal sealed record CompletedExchange(string Message, ChatReply Result);

internal sealed record SavedChat(
    Guid Id, string Title, DateTimeOffset UpdatedAt, CompletedExchange[] Exchanges)
{
    public static IReadOnlyList<SavedChat> Browse(
        IEnumerable<SavedChat> chats, string query, SavedChatSortOrder sortOrder)
    {
        var term = query.Trim();
        // An empty or whitespace query keeps every chat; otherwise the title, a message or a reply
        // must contain the trimmed term, ignoring case.
        var filtered = chats.Where(chat => term.Length == 0 ||
            chat.Title.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            chat.Exchanges.Any(exchange => exchange.Message.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                exchange.Result.Reply.Contains(term, StringComparison.OrdinalIgnoreCase)));
        // In title order, ties go newest first; any other sort value orders by UpdatedAt, newest
        // first.
        return sortOrder == SavedChatSortOrder.Title
            ? filtered.OrderBy(chat => chat.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(chat => chat.UpdatedAt).ToList()
            : filtered.OrderByDescending(chat => chat.UpdatedAt).ToList();
    }

    public SavedChat? Rename(string title)
    {
        var value = title.Trim();
        // Returns null for a title that is empty after trimming, longer than 80 characters or
        // spread over several lines; for example, "  Plans  " becomes "Plans".
        if (value.Length is < 1 or > 80 || value.Contains('\r') || value.Contains('\n')) return null;
        return this with { Title = value };
    }

    /// <summary>
    /// This label is computed from the local time zone and culture, so it is kept out of the saved
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public string PickerLabel => $"{Title} · {UpdatedAt.ToLocalTime():g}";
}

internal static class ChatContext
{
    /// <summary>
    /// Takes the last 10 exchanges, oldest first, and yields up to 20 turns, a user turn followed
    /// by an assistant turn for each.
    /// </summary>
    public static ChatTurn[] ToChatContext(this IEnumerable<CompletedExchange> exchanges) =>
        exchanges.TakeLast(10).SelectMany(exchange => new[]
        {
            new ChatTurn("user", exchange.Message), new ChatTurn("assistant", exchange.Result.Reply)
        }).ToArray();
}
