/*
 * Tests of SavedChat.Browse, Rename and ToChatContext on chats built by
 * ChatHistoryStoreTests.Chat. These cover searching and sorting saved chats, the rules a new title
 * must meet, and how many earlier exchanges are sent as context and in what order.
 */
using Xunit;

namespace ZalbeVo.Tests;

public sealed class ChatTurnsTests
{
    /// <summary>
    /// Older and Newer differ only in the case of their title and one minute of UpdatedAt. Apples
    /// is the oldest and has a single exchange of its own.
    /// </summary>
    private static readonly SavedChat Older = ChatHistoryStoreTests.Chat("budget", minutes: 1);
    private static readonly SavedChat Newer = ChatHistoryStoreTests.Chat("Budget", minutes: 2);
    private static readonly SavedChat Apples = ChatHistoryStoreTests.Chat("Apples", minutes: 0) with
    {
        Exchanges = [new("What about PEARS?", new ChatReply("They keep well.", []))]
    };

    [Fact]
    public void BrowseSearchesTitlesMessagesAndRepliesIgnoringCase()
    {
        SavedChat[] chats = [Older, Newer, Apples];
        // The query is trimmed and matched without regard to case. Titles that differ only by case
        // tie, and the newer chat comes first.
        Assert.Equal([Newer, Older], SavedChat.Browse(chats, " BUDGET ", SavedChatSortOrder.Title));
        Assert.Equal([Apples], SavedChat.Browse(chats, "pears", SavedChatSortOrder.Title));
        Assert.Equal([Apples], SavedChat.Browse(chats, "KEEP", SavedChatSortOrder.Title));
        Assert.Empty(SavedChat.Browse(chats, "plums", SavedChatSortOrder.Title));
    }

    [Fact]
    public void BrowseSortsByRecentActivityOrByTitleWithTheNewestFirstOnATie()
    {
        SavedChat[] chats = [Older, Apples, Newer];
        Assert.Equal([Newer, Older, Apples], SavedChat.Browse(chats, "", SavedChatSortOrder.RecentActivity));
        // A blank query matches all chats. By title, "Apples" sorts before both budget chats.
        Assert.Equal([Apples, Newer, Older], SavedChat.Browse(chats, " ", SavedChatSortOrder.Title));
    }

    [Fact]
    public void RenameTrimsAndTakesOneLineOf1To80CharactersKeepingUpdatedAt()
    {
        // The leading spaces and the trailing tab are trimmed, and the rename leaves UpdatedAt
        // unchanged.
        var renamed = Older.Rename("  Holiday budget \t")!;
        Assert.Equal("Holiday budget", renamed.Title);
        Assert.Equal(Older.UpdatedAt, renamed.UpdatedAt);
        Assert.Equal(80, Older.Rename(new string('x', 80))!.Title.Length);
        // 81 characters is one over the limit, so Rename gives null rather than cutting the title.
        Assert.Null(Older.Rename(new string('x', 81)));
        Assert.Null(Older.Rename("   "));
        Assert.Null(Older.Rename("two\nlines"));
        Assert.Null(Older.Rename("two\rlines"));
    }

    [Fact]
    public void ToChatContextSendsTheLast10ExchangesAsUserThenAssistantTurns()
    {
        // From 12 exchanges, the last 10 (numbers 2 to 11) are kept, giving 20 turns.
        var turns = ChatHistoryStoreTests.Chat("Long", exchanges: 12).Exchanges.ToChatContext();
        Assert.Equal(20, turns.Length);
        Assert.Equal(new ChatTurn("user", "message 2"), turns[0]);
        Assert.Equal(new ChatTurn("assistant", "reply 2"), turns[1]);
        Assert.Equal(new ChatTurn("assistant", "reply 11"), turns[^1]);
    }
}
