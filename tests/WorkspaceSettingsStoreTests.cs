/*
 * Tests that WorkspaceSettingsStore reads back what it wrote to settings-v1.json, and that a
 * missing, malformed, incomplete, out-of-range or oversized file reads as
 * WorkspaceSettings.Default. An unknown sort order is the exception: it resets only that field.
 */
using Xunit;

namespace ZalbeVo.Tests;

public sealed class WorkspaceSettingsStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    [Fact]
    public void SettingsWrittenAreReadBackOnTheNextStart()
    {
        var settings = new WorkspaceSettings(ConversationTextSize.Large, false, SavedChatSortOrder.Title);
        new WorkspaceSettingsStore(_directory).Write(settings);
        Assert.Equal(settings, new WorkspaceSettingsStore(_directory).Read());
    }

    /// <summary>
    /// Null means no file is written. The later cases lack TextSize, give TextSize 7, or pad
    /// otherwise valid JSON with 4097 spaces.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    [InlineData("{\"ShowToolDetails\":false}")]
    [InlineData("{\"TextSize\":7,\"ShowToolDetails\":false}")]
    [InlineData("{\"TextSize\":2,\"ShowToolDetails\":false,\"SavedChatSort\":1}", 4097)]
    public void AMissingMalformedOversizedOrOutOfRangeFileReadsAsTheDefaults(string? json, int padding = 0)
    {
        if (json is not null)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(Path.Combine(_directory, "settings-v1.json"), json + new string(' ', padding));
        }
        Assert.Equal(WorkspaceSettings.Default, new WorkspaceSettingsStore(_directory).Read());
    }

    [Fact]
    public void AnUnknownSortAloneFallsBackToRecentActivity()
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, "settings-v1.json"),
            "{\"TextSize\":0,\"ShowToolDetails\":false,\"SavedChatSort\":9}");
        Assert.Equal(new WorkspaceSettings(ConversationTextSize.Small, false, SavedChatSortOrder.RecentActivity),
            new WorkspaceSettingsStore(_directory).Read());
    }

    public void Dispose()
    {
        // The theory's null case never creates the folder, so its existence is checked before
        // deleting.
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }
}
