/*
 * Keeps saved chats in one JSON file inside a given directory, while holding a lock file open
 * exclusively for the store's lifetime. Read throws InvalidDataException for a file over 16 MiB,
 * more than 30 chats, an invalid chat or duplicate ids, and returns an empty list when the file is
 * absent. Write keeps each chat's last 50 exchanges, serializes them to a .tmp file, flushes it
 * and moves it over the main file, so the main file holds either the old or the new content.
 */
using System.IO;
using System.Text.Json;

namespace ZalbeVo;

/// <summary>Reads and atomically replaces the device's bounded saved-chat JSON file.</summary>
internal sealed class ChatHistoryStore : IDisposable
{
    public const int MaxChats = 30;
    public const int MaxExchanges = 50;
    private const long MaxBytes = 16L * 1024 * 1024;
    private readonly string _path;
    private readonly string _stagingPath;

    // A lease prevents two application instances from replacing each other's latest save.
    private readonly FileStream _lease;

    public ChatHistoryStore(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "history-v1.json");
        _stagingPath = _path + ".tmp";
        // With FileShare.None, a second store on the same directory fails here with an IOException
        // until the first is disposed.
        _lease = new FileStream(
            Path.Combine(directory, "history.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        // Removes a .tmp file left by an interrupted Write, so that FileMode.CreateNew in Write
        // can succeed.
        DeleteStagingFile();
    }

    public IReadOnlyList<SavedChat> Read()
    {
        try
        {
            using var file = File.OpenRead(_path);
            if (file.Length > MaxBytes)
                throw new InvalidDataException("Chat history exceeds the local size limit.");
            // Malformed JSON throws JsonException out of Read; only a missing file is turned into
            // an empty result.
            var chats = JsonSerializer.Deserialize<SavedChat[]>(file);
            if (chats is null || chats.Length > MaxChats || chats.Any(chat => !IsValid(chat)) ||
                chats.Select(chat => chat.Id).Distinct().Count() != chats.Length)
                throw new InvalidDataException("Chat history could not be read safely.");
            return chats;
        }
        catch (FileNotFoundException)
        {
            return [];
        }
    }

    public void Write(IReadOnlyList<SavedChat> chats)
    {
        if (chats.Count > MaxChats)
            throw new InvalidDataException("Remove a saved chat to make room for a new one.");
        // For example, a chat with 53 exchanges is saved with exchanges 4 through 53; because with
        // makes a new record, the caller's chats keep all 53.
        var bounded = chats.Select(chat => chat.Exchanges.Length <= MaxExchanges
            ? chat
            : chat with { Exchanges = chat.Exchanges.TakeLast(MaxExchanges).ToArray() })
            .ToArray();
        var stagingExists = false;
        try
        {
            using (var output = new FileStream(_stagingPath, FileMode.CreateNew, FileAccess.Write))
            {
                // This is set as soon as the file exists, so the finally deletes it if
                // serialization or the size check throws.
                stagingExists = true;
                JsonSerializer.Serialize(output, bounded);
                if (output.Length > MaxBytes)
                    throw new InvalidDataException(
                        "Saved chats reached the local size limit. Remove a saved chat to make room.");
                // Flush(true) pushes the bytes to disk before the move, so the renamed file is
                // complete.
                output.Flush(true);
            }
            File.Move(_stagingPath, _path, true);
            // After the move the staging path no longer exists, so the finally must not delete
            // anything.
            stagingExists = false;
        }
        finally
        {
            if (stagingExists) DeleteStagingFile();
        }
    }

    private void DeleteStagingFile()
    {
        try { File.Delete(_stagingPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A chat fails if it has no exchanges or more than 50, or if any exchange is null, lacks a
    /// result or tool list, has a blank message or reply, or holds a null tool entry.
    /// </summary>
    private static bool IsValid(SavedChat chat) => chat is not null && chat.Id != Guid.Empty &&
        !string.IsNullOrWhiteSpace(chat.Title) &&
        chat.Exchanges is { Length: > 0 and <= MaxExchanges } &&
        chat.Exchanges.All(exchange => exchange is { Result.Tools: not null } &&
            !string.IsNullOrWhiteSpace(exchange.Message) &&
            !string.IsNullOrWhiteSpace(exchange.Result.Reply) &&
            exchange.Result.Tools.All(tool => tool is not null));

    public void Dispose() => _lease.Dispose();
}
