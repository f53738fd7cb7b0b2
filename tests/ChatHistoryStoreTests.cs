/*
 * Tests of ChatHistoryStore against a randomly named temporary folder, which Dispose deletes
 * recursively. They cover saving and reading back across a new store, trimming each chat to its
 * newest 50 exchanges, refusing more than 30 chats, rejecting a whole file that holds a duplicate
 * id or an invalid chat, and the lease that keeps a second store off the same folder. The Chat
 * helper is also used by ChatTurnsTests.
 */
using System.Text.Json;
using Xunit;

namespace ZalbeVo.Tests;

public sealed class ChatHistoryStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    /// <summary>
    /// The fixed date differs only by minutes, so callers can order chats. Exchange i has "message
    /// i" and "reply i" with one tool line.
    /// </summary>
    internal static SavedChat Chat(string title, int exchanges = 1, int minutes = 0) => new(
        Guid.NewGuid(), title, new DateTimeOffset(2026, 12, 1, 9, minutes, 0, TimeSpan.Zero),
        Enumerable.Range(0, exchanges).Select(index => new CompletedExchange(
            $"message {index}", new ChatReply($"reply {index}", ["search · Completed"]))).ToArray());

    [Fact]
    public void SavedChatsComeBackOnTheNextStartWithTheirNewest50Exchanges()
    {
        var chats = new[] { Chat("Trip plans"), Chat("Long", exchanges: 53) };
        using (var store = new ChatHistoryStore(_directory)) store.Write(chats);

        using var reopened = new ChatHistoryStore(_directory);
        var read = reopened.Read();
        Assert.Equal(chats.Select(chat => (chat.Id, chat.Title, chat.UpdatedAt)),
            read.Select(chat => (chat.Id, chat.Title, chat.UpdatedAt)));
        Assert.Equal("reply 0", read[0].Exchanges.Single().Result.Reply);
        Assert.Equal(["search · Completed"], read[0].Exchanges[0].Result.Tools);
        Assert.Equal(50, read[1].Exchanges.Length);
        // Of 53 exchanges, the oldest three are dropped, so the first one kept is message 3.
        Assert.Equal("message 3", read[1].Exchanges[0].Message);
    }

    [Fact]
    public void A31stChatIsRefusedAndTheSavedFileIsKept()
    {
        using var store = new ChatHistoryStore(_directory);
        store.Write([Chat("Kept")]);
        var error = Assert.Throws<InvalidDataException>(() =>
            store.Write(Enumerable.Range(0, 31).Select(index => Chat($"Chat {index}")).ToArray()));
        Assert.Equal("Remove a saved chat to make room for a new one.", error.Message);
        // The refused write leaves the earlier file untouched.
        Assert.Equal("Kept", Assert.Single(store.Read()).Title);
    }

    [Fact]
    public void AFileWithADuplicateIdOrAnInvalidChatIsRefusedWhole()
    {
        using var store = new ChatHistoryStore(_directory);
        var chat = Chat("Twice");
        var path = Path.Combine(_directory, "history-v1.json");
        // The first file repeats one Id under a second title. The second pairs a valid chat with
        // one whose reply is empty.
        foreach (var chats in new[] { [chat, chat with { Title = "Copy" }],
            new[] { Chat("Fine"), chat with { Exchanges = [new("hi", new ChatReply("", []))] } } })
        {
            File.WriteAllText(path, JsonSerializer.Serialize(chats));
            Assert.Throws<InvalidDataException>(() => store.Read());
        }
    }

    [Fact]
    public void ASecondStoreOnTheSameFolderFailsWhileTheFirstHoldsTheLease()
    {
        using (var first = new ChatHistoryStore(_directory))
            Assert.ThrowsAny<IOException>(() => new ChatHistoryStore(_directory));
        using var afterwards = new ChatHistoryStore(_directory);
        // Once the first store is disposed, a new one opens, and with no file written it reads no
        // chats.
        Assert.Empty(afterwards.Read());
    }

    public void Dispose() => Directory.Delete(_directory, true);
}
