/*
 * Loads stored preferences into the dialog's controls, and after Save sets DialogResult, the
 * caller reads Settings to get a new record built from the current control values.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalbeVo;

/// <summary>
/// Chooses local transcript presentation defaults.
/// </summary>
public partial class WorkspaceSettingsDialog : Window
{
    internal WorkspaceSettingsDialog(WorkspaceSettings settings)
    {
        InitializeComponent();
        // Each picker's item order must match its enum's declaration order, because values and
        // indexes are cast directly both ways.
        TextSizePicker.SelectedIndex = (int)settings.TextSize;
        ToolDetailsCheckBox.IsChecked = settings.ShowToolDetails;
        SavedChatSortPicker.SelectedIndex = (int)settings.SavedChatSort;
    }

    /// <summary>
    /// A fresh record is built on every read, and an indeterminate (null) checkbox counts as false.
    /// </summary>
    internal WorkspaceSettings Settings => new(
        (ConversationTextSize)TextSizePicker.SelectedIndex,
        ToolDetailsCheckBox.IsChecked == true,
        (SavedChatSortOrder)SavedChatSortPicker.SelectedIndex);

    private void SaveClicked(object sender, RoutedEventArgs args) => DialogResult = true;
}
