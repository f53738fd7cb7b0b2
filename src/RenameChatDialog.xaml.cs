using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ZalbeVo;

/// <summary>
/// Requests a complete replacement title from a local desktop user.
/// </summary>
public partial class RenameChatDialog : Window
{
    private readonly SavedChat _chat;

    internal RenameChatDialog(SavedChat chat)
    {
        _chat = chat;
        InitializeComponent();
        TitleInput.Text = chat.Title;
        TitleInput.SelectAll();
    }

    /// <summary>
    /// The locally renamed record when Save is accepted. The original is never
    /// mutated, allowing the user to cancel the shell UI without side effects.
    /// </summary>
    internal SavedChat? RenamedChat { get; private set; }

    private void RenameClicked(object sender, RoutedEventArgs args)
    {
        // A null result means the title was rejected; RenamedChat then stays null and the dialog
        // stays open.
        RenamedChat = _chat.Rename(TitleInput.Text);
        if (RenamedChat is not null)
        {
            DialogResult = true;
            return;
        }

        TitleStatus.Text = "Enter a single-line title between 1 and 80 characters.";
        // WPF does not announce live-region changes on its own; raising the event makes screen
        // readers read the message.
        UIElementAutomationPeer.FromElement(TitleStatus)?.RaiseAutomationEvent(
            AutomationEvents.LiveRegionChanged);
        TitleInput.Focus();
    }
}
