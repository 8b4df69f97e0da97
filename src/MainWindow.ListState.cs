/*
 * Holds the main window's list state. The observable collections are bound to list controls in the
 * constructor, so they are cleared and refilled in place. The plain lists are replaced wholesale
 * with new lists. ShowingDrafts is true only while the drafts list is the one shown.
 */
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Set as MessageList's ItemsSource once in the constructor, so ReloadAfterImportAsync empties
    /// it with Clear rather than assigning a new collection.
    /// </summary>
    readonly System.Collections.ObjectModel.ObservableCollection<Conversation> conversations = [];
    readonly System.Collections.ObjectModel.ObservableCollection<DraftSummary> drafts = [];
    readonly System.Collections.ObjectModel.ObservableCollection<OutboxItem> waiting = [];
    readonly System.Collections.ObjectModel.ObservableCollection<SnoozedMessage> sleeping = [];
    readonly List<ComposeWindow> composing = [];
    readonly Settings settings = new();
    readonly List<MessagePane> panes = [];
    List<AccountRecord> accounts = [];
    List<FolderRecord> folders = [];
    /// <summary>
    /// Assigned a fresh empty list by ReloadAfterImportAsync, unlike the bound collections above.
    /// </summary>
    List<MailItem> messages = [];
    List<ThreadRecord> threads = [];
    string threadKey = string.Empty;
    string filter = string.Empty;
    bool canLoadOlder = true;
    string keywordsFor = string.Empty;

    bool ShowingDrafts => listShown == ListPane.Drafts;
}
