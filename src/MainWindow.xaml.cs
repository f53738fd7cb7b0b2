/*
 * Main window of a desktop chat client. It sends the user's prompt to a remote chat service, shows
 * each exchange in a transcript, and keeps saved conversations on disk. Settings and history are
 * read in the constructor. Each completed reply is added to _replies, rendered, and then written
 * through the history store. Only one request runs at a time, tracked by _turn, and history
 * actions are refused while it is set. Closing cancels _lifetime so pending awaits stop touching
 * the UI, then disposes the client and the store.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Text.Json;

namespace ZalbeVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serves both connection checks and chat requests, and is disposed in OnClosed.
    /// </summary>
    private readonly BrisanixClient _client = new();
    /// <summary>
    /// Cancelled when the window closes. Async methods check it after each await so they do not
    /// update controls of a closed window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _dataDirectory;
    private readonly WorkspaceSettingsStore _settingsStore;
    /// <summary>
    /// Captured after InitializeComponent so the scale setting always multiplies the XAML baseline
    /// instead of compounding on an already scaled size.
    /// </summary>
    private readonly double _defaultTranscriptFontSize;
    private readonly double _defaultPromptFontSize;
    private WorkspaceSettings _settings;
    private ChatHistoryStore? _historyStore;
    /// <summary>
    /// True only while RefreshChatPicker reassigns the picker, so ChatSelectionChanged ignores the
    /// selection events that reassignment raises.
    /// </summary>
    private bool _updatingChatPicker;
    /// <summary>
    /// Set when a reply completes and cleared when the history write succeeds or another chat is
    /// shown. It decides whether ConfirmConversationSwitch warns.
    /// </summary>
    private bool _hasUnsavedReplies;
    /// <summary>
    /// Exchanges of the chat on screen, in order. The count plus one numbers each new label.
    /// </summary>
    private readonly List<CompletedReply> _replies = [];
    /// <summary>
    /// Holds the history as last read or successfully written. The chat being saved is always moved
    /// to the front.
    /// </summary>
    private List<SavedChat> _savedChats = [];
    /// <summary>
    /// A fresh id has no entry in _savedChats until its first reply is saved.
    /// </summary>
    private Guid _currentChatId = Guid.NewGuid();
    /// <summary>
    /// Non-null exactly while a request is in flight, so its presence blocks a second send and any
    /// chat switch.
    /// </summary>
    private CancellationTokenSource? _turn;

    /// <summary>
    /// Uses a default data folder under the user's local application data.
    /// </summary>
    public MainWindow() : this(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrivoNex", "ZalbeVo Data")) { }

    /// <summary>
    /// Settings must be read before LoadHistory, because LoadHistory calls RefreshChatPicker, which
    /// uses the sort setting.
    /// </summary>
    internal MainWindow(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
        InitializeComponent();
        _defaultTranscriptFontSize = Transcript.Document.FontSize;
        _defaultPromptFontSize = Prompt.FontSize;
        _settingsStore = new WorkspaceSettingsStore(dataDirectory);
        _settings = _settingsStore.Read();
        ApplySettings();
        LoadHistory();
    }

    private void SettingsClicked(object sender, RoutedEventArgs args)
    {
        var dialog = new WorkspaceSettingsDialog(_settings) { Owner = this };
        // Cancelling the dialog leaves the current settings untouched.
        if (dialog.ShowDialog() != true) return;
        // Settings are applied before the write, so a failed write still leaves them in effect for
        // this session. RefreshChatPicker reapplies the saved-chat sort.
        _settings = dialog.Settings;
        ApplySettings();
        RefreshChatPicker();
        try
        {
            _settingsStore.Write(_settings);
            SetStatus("Settings saved.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("Settings applied for this session. They could not be saved on this PC.");
        }
    }

    private void ApplySettings()
    {
        // For example, a default size of 14 with Scale 1.25 gives 17.5.
        Transcript.Document.FontSize = _defaultTranscriptFontSize * _settings.Scale;
        Prompt.FontSize = _defaultPromptFontSize * _settings.Scale;
        Trace.Visibility = _settings.ShowToolDetails
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        Prompt.Focus();
        await RefreshConnectionAsync();
    }

    private async void RefreshClicked(object sender, RoutedEventArgs args) =>
        await RefreshConnectionAsync();

    private async Task RefreshConnectionAsync()
    {
        // Disabling the button stops overlapping checks. A timeout surfaces as
        // OperationCanceledException and shows the same message as a network failure.
        RefreshButton.IsEnabled = false;
        SetAnnouncement(ConnectionText, "Checking Brisanix…");
        ModelText.Text = "brivonex.com";
        // Cancelled either by the window closing or by the 10-second timer, and disposed when the
        // method ends.
        using var deadline = CancellationTokenSource
            .CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            var engine = await _client.GetEngineAsync(deadline.Token);
            // The window may have closed during the await.
            if (!_lifetime.IsCancellationRequested)
            {
                if (engine.Model is not null)
                    ModelText.Text = $"{engine.Model}\nbrivonex.com";
                SetAnnouncement(ConnectionText,
                    engine.Online ? "Brisanix available" : "Brisanix currently offline");
            }
        }
        catch (Exception error) when (error is HttpRequestException
            or OperationCanceledException or JsonException or BrisanixClientException)
        {
            if (!_lifetime.IsCancellationRequested)
                SetAnnouncement(ConnectionText, "Could not verify connection");
        }
        finally
        {
            // The button is re-enabled on every outcome, unless the window has closed.
            if (!_lifetime.IsCancellationRequested) RefreshButton.IsEnabled = true;
        }
    }

    private async void SendClicked(object sender, RoutedEventArgs args) =>
        await SendAsync();

    private async void PromptKeyDown(object sender, KeyEventArgs args)
    {
        // Only Ctrl+Enter sends. Plain Enter stays with the text box, and because the modifiers
        // must equal Control exactly, Ctrl+Shift+Enter is ignored.
        if (args.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.Control) return;
        args.Handled = true;
        await SendAsync();
    }

    private async Task SendAsync()
    {
        // Splitting on a null separator splits on any whitespace, so runs of spaces and newlines
        // collapse to single spaces. For example, "a\n\n  b" is sent as "a b".
        string message = string.Join(" ",
            Prompt.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // An empty prompt, or a request already running, returns without clearing the prompt.
        if (string.IsNullOrWhiteSpace(message) || _turn is not null) return;
        // _turn is assigned before the first await so that a second click during the call is
        // rejected.
        _turn = new CancellationTokenSource();
        Prompt.Clear();
        SendButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        SetStatus("Brisanix is checking…");
        try
        {
            // The service gets the chat's last 10 exchanges as context.
            var result = await _client.ChatAsync(message, _replies
                .Select(reply => new CompletedExchange(reply.Message, reply.Result))
                .ToChatContext(), _turn.Token);
            // After the window closes, nothing is rendered or saved.
            if (_lifetime.IsCancellationRequested) return;
            AddCompletedReply(message, result);
            // Must follow AddCompletedReply, because SaveCompletedChat reads the new reply from
            // _replies.
            SaveCompletedChat();
            SetStatus("Ready to send");
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the Cancel button, Escape, or the request's own token.
            if (!_lifetime.IsCancellationRequested) SetStatus("Cancelled");
        }
        catch (BrisanixClientException error)
        {
            SetStatus(error.Message);
        }
        finally
        {
            // Clearing _turn lets the next send through. RefreshChatPicker then re-enables the
            // picker, since UpdateHistoryControls sees no request.
            _turn.Dispose();
            _turn = null;
            if (!_lifetime.IsCancellationRequested)
            {
                SendButton.IsEnabled = true;
                CancelButton.Visibility = Visibility.Collapsed;
                CancelButton.IsEnabled = false;
                RefreshChatPicker();
                Prompt.Focus();
            }
        }
    }

    private void SetStatus(string status) => SetAnnouncement(StatusText, status);

    /// <summary>
    /// Used both for new replies and for replaying saved exchanges in ShowChat. The label collapses
    /// whitespace, so a third reply to "hi  there" is labelled "3. hi there". The transcript keeps
    /// the original line breaks.
    /// </summary>
    private void AddCompletedReply(string message, ChatReply result)
    {
        string normalized = string.Join(" ",
            message.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var completed = new CompletedReply($"{_replies.Count + 1}. {normalized}", message, result);
        _replies.Add(completed);
        var document = Transcript.Document;
        document.Blocks.Add(CreateTurn("You", message, true));
        document.Blocks.Add(CreateTurn("Brisanix", result.Reply, false));
        Transcript.ScrollToEnd();
        ReplyPicker.Items.Add(completed);
        ReplyPicker.IsEnabled = true;
        // Selecting the new reply raises ReplySelectionChanged, which fills the trace panel.
        ReplyPicker.SelectedItem = completed;
        SaveButton.IsEnabled = true;
    }

    /// <summary>
    /// User paragraphs are indented 16 on the left and service replies 16 on the right. Each text
    /// line follows a LineBreak, so the text starts below the speaker name.
    /// </summary>
    private Paragraph CreateTurn(string speaker, string text, bool isUser)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(isUser ? 16 : 0, 0, isUser ? 0 : 16, 10),
            Padding = new Thickness(12, 8, 12, 10),
            Background = (Brush)FindResource(isUser ? "Composer" : "Rail")
        };
        paragraph.Inlines.Add(new Run(speaker)
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Accent")
        });
        // Normalising "\r\n" and "\r" to "\n" first stops a split from leaving stray carriage
        // returns in the runs.
        foreach (string line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(line));
        }
        return paragraph;
    }

    /// <summary>
    /// One export block, ending in a blank line so that consecutive exchanges stay separated.
    /// </summary>
    private static string FormatExchange(CompletedReply reply) =>
        $"You\n{reply.Message}\n\nBrisanix\n{reply.Result.Reply}\n\n";

    private void ReplySelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (ReplyPicker.SelectedItem is CompletedReply reply)
        {
            CopyReplyButton.IsEnabled = true;
            // Tool entries are separated by a blank line.
            Trace.Text = reply.Result.Tools.Count == 0
                ? "Brisanix reported no tool calls for this reply."
                : string.Join("\n\n", reply.Result.Tools);
            Trace.ScrollToHome();
        }
        else
        {
            CopyReplyButton.IsEnabled = false;
            Trace.Text = "Tool results will appear here after a reply.";
        }
    }

    private void CopyReplyClicked(object sender, RoutedEventArgs args)
    {
        if (ReplyPicker.SelectedItem is not CompletedReply reply) return;
        try
        {
            Clipboard.SetText(reply.Result.Reply);
            SetStatus("Reply copied.");
        }
        catch (ExternalException)
        {
            SetStatus("Could not copy the reply. Try again.");
        }
    }

    /// <summary>
    /// Raising LiveRegionChanged lets screen readers announce the new text. When no automation peer
    /// exists, only the text changes.
    /// </summary>
    private static void SetAnnouncement(TextBlock target, string status)
    {
        target.Text = status;
        System.Windows.Automation.Peers.UIElementAutomationPeer
            .FromElement(target)?.RaiseAutomationEvent(
                System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// This only signals the token. SendAsync's finally block restores the buttons.
    /// </summary>
    private void CancelClicked(object sender, RoutedEventArgs args) => _turn?.Cancel();
    private void WindowKeyDown(object sender, KeyEventArgs args)
    {
        // Escape acts only during a request. Otherwise the key is left unhandled.
        if (args.Key != Key.Escape || _turn is null) return;
        args.Handled = true;
        _turn.Cancel();
    }

    /// <summary>
    /// If the ChatHistoryStore constructor throws, _historyStore is still null, so the catch
    /// disposes only a store that was built before Read failed. With no store, saving is skipped
    /// and replies stay marked unsaved.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            _historyStore = new ChatHistoryStore(_dataDirectory);
            _savedChats = _historyStore.Read().OrderByDescending(chat => chat.UpdatedAt).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            _historyStore?.Dispose();
            _historyStore = null;
            SetAnnouncement(HistoryStatus,
                error is IOException && (error.HResult & 0xFFFF) is 32 or 33
                    ? "Saved chats are open in another Brisanix window. You can still chat and export here."
                    : "Saved chats are unavailable. You can still chat and export.");
        }
        RefreshChatPicker();
    }

    private void SaveCompletedChat()
    {
        // Set first so that a missing store or a failed write leaves the chat counted as unsaved.
        _hasUnsavedReplies = true;
        if (_historyStore is null) return;
        string? existingTitle = _savedChats.Find(chat => chat.Id == _currentChatId)?.Title;
        // An existing title is kept so renames survive later saves. Otherwise the title is the
        // first 56 runes of the first message with line endings as spaces, trimmed. Counting runes
        // avoids splitting surrogate pairs.
        string title = existingTitle
            ?? string.Concat(_replies[0].Message.ReplaceLineEndings(" ").EnumerateRunes()
                .Take(56).Select(rune => rune.ToString())).Trim();
        // Only the last MaxExchanges exchanges are stored, stamped with the current UTC time.
        var converted = new SavedChat(_currentChatId, title, DateTimeOffset.UtcNow,
            _replies.TakeLast(ChatHistoryStore.MaxExchanges).Select(reply => new CompletedExchange(
                reply.Message, reply.Result)).ToArray());
        var chats = new List<SavedChat> { converted };
        chats.AddRange(_savedChats.Where(chat => chat.Id != _currentChatId));
        _hasUnsavedReplies = !WriteHistory(chats);
    }

    /// <summary>
    /// _savedChats is replaced only after a successful write, so a failure leaves the in-memory
    /// list matching what was last stored.
    /// </summary>
    private bool WriteHistory(List<SavedChat> chats)
    {
        if (_historyStore is null) return false;
        try
        {
            _historyStore.Write(chats);
            _savedChats = chats;
            SetAnnouncement(HistoryStatus, "Saved on this PC.");
            RefreshChatPicker();
            return true;
        }
        catch (InvalidDataException error)
        {
            // The store's own validation message is shown to the user.
            SetAnnouncement(HistoryStatus, error.Message + " You can still export.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetAnnouncement(HistoryStatus,
                "Could not update saved chats. You can still chat and export.");
        }
        return false;
    }

    private void RefreshChatPicker()
    {
        // Browse filters by the search text and applies the sort setting.
        var visible = SavedChat.Browse(_savedChats, ChatSearch.Text, _settings.SavedChatSort);
        _updatingChatPicker = true;
        ChatPicker.ItemsSource = visible;
        // If the current chat is unsaved or filtered out, nothing is selected, which leaves rename
        // and remove disabled.
        ChatPicker.SelectedValue = _currentChatId;
        _updatingChatPicker = false;
        ChatSearch.IsEnabled = _savedChats.Count > 0;
        ClearChatSearchButton.IsEnabled = ChatSearch.Text.Length > 0;
        bool noMatches = ChatSearch.IsEnabled
            && !string.IsNullOrWhiteSpace(ChatSearch.Text) && visible.Count == 0;
        ChatSearchStatus.Visibility = noMatches
            ? Visibility.Visible : Visibility.Collapsed;
        SetAnnouncement(ChatSearchStatus,
            noMatches ? "No saved chats match your search." : string.Empty);
        UpdateHistoryControls();
    }

    private void UpdateHistoryControls()
    {
        // The picker is locked during a request.
        ChatPicker.IsEnabled = _turn is null && ChatPicker.HasItems;
        RenameChatButton.IsEnabled = RemoveChatButton.IsEnabled = ChatPicker.IsEnabled
            && ChatPicker.SelectedItem is SavedChat;
    }

    private void ChatSearchChanged(object sender, TextChangedEventArgs args) =>
        RefreshChatPicker();

    private void ClearChatSearchClicked(object sender, RoutedEventArgs args)
    {
        ChatSearch.Clear();
        ChatSearch.Focus();
    }

    private bool ConfirmConversationSwitch()
    {
        bool hasDraft = !string.IsNullOrWhiteSpace(Prompt.Text);
        // Returns true without asking when nothing would be lost. The dialog's default answer is
        // No.
        if (!_hasUnsavedReplies && !hasDraft) return true;
        string workToLose = _hasUnsavedReplies
            ? (hasDraft
                ? "This conversation has unsaved replies and an unsent message. Export the replies before switching to keep a copy. Switch anyway?"
                : "This conversation has unsaved replies. Export it first to keep a copy. Switch anyway?")
            : "Discard your unsent message and switch conversations?";
        return MessageBox.Show(this, workToLose, "Unsaved conversation",
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }

    private void ChatSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores programmatic selections and reselecting the chat already shown.
        if (_updatingChatPicker || ChatPicker.SelectedItem is not SavedChat selected
            || selected.Id == _currentChatId) return;
        if (_turn is not null || !ConfirmConversationSwitch())
        {
            // Refreshing puts the selection back on the current chat.
            RefreshChatPicker();
            return;
        }
        ShowChat(selected.Id, selected.Exchanges);
        SetStatus("Saved conversation opened.");
    }

    private void RenameChatClicked(object sender, RoutedEventArgs args)
    {
        if (_turn is not null || ChatPicker.SelectedItem is not SavedChat chat) return;
        var dialog = new RenameChatDialog(chat) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.RenamedChat is not { } renamed
            || string.Equals(chat.Title, renamed.Title, StringComparison.Ordinal)) return;
        // The renamed entry is replaced in place, keeping its position.
        if (WriteHistory([.. _savedChats.Select(saved => saved.Id == chat.Id ? renamed : saved)]))
            SetStatus("Saved chat renamed.");
    }

    private void RemoveChatClicked(object sender, RoutedEventArgs args)
    {
        if (_turn is not null || ChatPicker.SelectedItem is not SavedChat chat) return;
        if (MessageBox.Show(this,
            "Remove this conversation from this PC and discard any unsent message? Export it first if you want a copy.",
            "Remove saved chat", MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        // After a successful removal, a fresh empty chat opens, which also discards any draft, as
        // the prompt warned.
        if (WriteHistory([.. _savedChats.Where(saved => saved.Id != chat.Id)]))
        {
            ShowChat(Guid.NewGuid(), []);
            SetStatus("Saved chat removed.");
        }
    }

    private void NewChatClicked(object sender, RoutedEventArgs args)
    {
        if (_turn is not null || !ConfirmConversationSwitch()) return;
        ShowChat(Guid.NewGuid(), []);
    }

    /// <summary>
    /// Resets all per-chat state, then replays the exchanges through AddCompletedReply. Replayed
    /// exchanges are not marked unsaved, because only SaveCompletedChat sets that flag.
    /// </summary>
    private void ShowChat(Guid id, IReadOnlyList<CompletedExchange> exchanges)
    {
        _currentChatId = id;
        _hasUnsavedReplies = false;
        _replies.Clear();
        ReplyPicker.Items.Clear();
        ReplyPicker.IsEnabled = false;
        SaveButton.IsEnabled = false;
        Transcript.Document.Blocks.Clear();
        Prompt.Clear();
        foreach (var exchange in exchanges)
            AddCompletedReply(exchange.Message, exchange.Result);
        RefreshChatPicker();
        SetStatus("Ready to send");
        Prompt.Focus();
    }

    private void SaveClicked(object sender, RoutedEventArgs args)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"brisanix-conversation-{DateTime.Now:yyyy-MM-dd}.txt",
            DefaultExt = ".txt",
            Filter = "Text document (*.txt)|*.txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        SaveConversation(dialog.FileName);
    }

    /// <summary>
    /// The export is written to a randomly named file in the destination folder and then moved over
    /// the destination with overwrite. An existing file is therefore replaced only by a complete
    /// export.
    /// </summary>
    private void SaveConversation(string destination)
    {
        string temporary = Path.Combine(Path.GetDirectoryName(destination)!,
            Path.GetRandomFileName());
        bool createdTemporary = false;
        try
        {
            // CreateNew fails if the name already exists. createdTemporary is set only after the
            // open succeeds, so cleanup never deletes a file this method did not create.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            {
                createdTemporary = true;
                // The using blocks flush and close the file before the move.
                using var writer = new StreamWriter(stream);
                foreach (var reply in _replies)
                {
                    writer.Write(FormatExchange(reply));
                    if (reply.Result.Tools.Count > 0)
                        writer.Write("Tool trace\n" + string.Join("\n\n", reply.Result.Tools) + "\n\n");
                }
            }
            File.Move(temporary, destination, true);
            SetStatus("Conversation saved.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            if (createdTemporary)
            {
                // Cleanup failures are ignored so that the user still sees the save error.
                try { File.Delete(temporary); }
                catch (Exception cleanupError) when (cleanupError is IOException
                    or UnauthorizedAccessException) { }
            }
            SetStatus("Could not save the conversation. Choose another location and try again.");
        }
    }

    private void OpenWebClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // UseShellExecute hands the link to the default browser. A Win32Exception means no
            // handler could be started.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://brivonex.com/brisanix") { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            SetStatus("Could not open the default browser.");
        }
    }

    /// <summary>
    /// Label is the picker text, Message is the prompt as typed, and Result holds the reply and its
    /// tool entries.
    /// </summary>
    private sealed record CompletedReply(string Label, string Message, ChatReply Result);

    private void OnClosed(object sender, EventArgs args)
    {
        // Cancelling first lets pending awaits see the cancellation before the client and store
        // are disposed.
        _lifetime.Cancel();
        _client.Dispose();
        _historyStore?.Dispose();
    }
}
