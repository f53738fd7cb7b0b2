using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalbeVo;

/// <summary>
/// Transcript sizes available in Settings.
/// </summary>
internal enum ConversationTextSize
{
    /// <summary>
    /// Stored as numbers and used as picker indices; append new members only.
    /// </summary>
    Small,
    Default,
    Large
}

/// <summary>
/// Durable ordering policy for the saved-chat rail. It affects presentation
/// only.
/// </summary>
internal enum SavedChatSortOrder
{
    /// <summary>
    /// Same numbering rule as ConversationTextSize.
    /// </summary>
    RecentActivity,
    Title
}

/// <summary>
/// Presentation defaults owned by the local desktop machine.
/// </summary>
internal sealed record WorkspaceSettings(
    [property: JsonRequired] ConversationTextSize TextSize,
    [property: JsonRequired] bool ShowToolDetails,
    SavedChatSortOrder SavedChatSort = SavedChatSortOrder.RecentActivity)
{
    /// <summary>
    /// Versioned unauthenticated UI preferences. Missing or corrupt files
    /// degrade to the default presentation without blocking chat use.
    /// </summary>
    public static WorkspaceSettings Default { get; } = new(
        ConversationTextSize.Default, ShowToolDetails: true, SavedChatSortOrder.RecentActivity);

    /// <summary>
    /// Fixed mapping from the chosen text size to a transcript scale factor.
    /// </summary>
    [JsonIgnore]
    public double Scale => TextSize switch
    {
        ConversationTextSize.Small => 0.875,
        ConversationTextSize.Large => 1.25,
        _ => 1.0
    };
}

/// <summary>
/// Reads and atomically replaces Settings v1 and bounds the size of the file read.
/// Only UI presentation preferences live here.
/// </summary>
internal sealed class WorkspaceSettingsStore
{
    private readonly string _directory;
    private readonly string _path;

    public WorkspaceSettingsStore(string directory)
    {
        _directory = directory;
        _path = Path.Combine(_directory, "settings-v1.json");
    }

    public WorkspaceSettings Read()
    {
        try
        {
            using var file = File.OpenRead(_path);
            // Files over 4096 bytes are treated as corrupt without being parsed.
            if (file.Length > 4096)
            {
                return WorkspaceSettings.Default;
            }

            // Missing required properties throw JsonException; a file without SavedChatSort gets
            // RecentActivity.
            var settings = JsonSerializer.Deserialize<WorkspaceSettings>(file);
            // Out-of-range numbers deserialize without error, so each enum is checked.
            if (settings is null || !Enum.IsDefined(settings.TextSize))
            {
                return WorkspaceSettings.Default;
            }

            // Added after the first v1 shape; unknown stored values degrade safely.
            return Enum.IsDefined(settings.SavedChatSort)
                ? settings
                : settings with { SavedChatSort = SavedChatSortOrder.RecentActivity };
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Covers a missing file or directory, denied access and malformed JSON; other
            // exceptions propagate.
            return WorkspaceSettings.Default;
        }
    }

    public void Write(WorkspaceSettings settings)
    {
        Directory.CreateDirectory(_directory);
        // Using the same directory keeps the move a rename, so readers see either the old or the
        // new file whole.
        var working = Path.Combine(_directory, Path.GetRandomFileName());
        var workingExists = false;
        try
        {
            using (var file = new FileStream(
                working, FileMode.CreateNew, FileAccess.Write))
            {
                // Set only after CreateNew succeeds, so a file already at this name is never
                // deleted.
                workingExists = true;
                JsonSerializer.Serialize(file, settings);
                // Contents reach disk before the move publishes them.
                file.Flush(flushToDisk: true);
            }

            File.Move(working, _path, overwrite: true);
            workingExists = false;
        }
        finally
        {
            if (workingExists)
            {
                try
                {
                    File.Delete(working);
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
