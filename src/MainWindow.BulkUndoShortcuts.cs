using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace Nail.WinUI;

/// <summary>
/// The mailbox window.
/// </summary>
public sealed partial class MainWindow
{
    async Task DeleteAsync(IReadOnlyList<MailItem> items)
    {
        if (items.Count == 0)
            return;
        if (AcrossAccounts(items))
        {
            await UnifiedDeleteAsync(items);
            return;
        }
        if (account is null || folder is null)
            return;
        // These are snapshots because the user may switch account or mailbox while the server
        // answers. The background closure and the undo offer must name the place the delete was
        // asked for.
        var selectedAccount = account;
        var selectedFolder = folder;
        var trash = FolderForRole("Trash");
        // It is reversible only when there is somewhere for it to go back to.
        var reversible = trash is not null && trash.Path != selectedFolder.Path;
        var uids = items.Select(item => item.Uid).ToList();

        // The conversation goes before the server hears about it.
        RemoveLocally(items);

        BulkReport report;
        try
        {
            report = await Task.Run(() => MailCore.DeleteMany(selectedAccount.Id, selectedFolder.Path, uids));
        }
        catch (Exception error)
        {
            // The delete failed. Bring them back.
            Report(error);
            await OpenFolderAsync();
            return;
        }

        // Gone if the server agreed or the file says it will happen later.
        var gone = new HashSet<uint>(report.Applied);
        foreach (var entry in report.Queued)
            gone.Add(entry.Uid);
        var deleted = items.Where(item => gone.Contains(item.Uid)).ToList();

        // Refused messages are still there, and reopening the folder brings them back.
        if (report.Failed.Count > 0)
            await OpenFolderAsync();
        await RefreshFolderCountsAsync(selectedAccount);
        // When an undo bar will follow, its title carries the success message. Failures are warned
        // about either way, because the undo bar is withheld when anything failed.
        await AfterBulkAsync(report, items.Count, "deleted", !reversible || deleted.Count == 0);

        if (reversible && deleted.Count > 0 && report.Failed.Count == 0)
            OfferUndo(Waited(Counted("Deleted", deleted.Count), report.Queued.Count),
                selectedAccount.Id, selectedFolder.Path, trash.Path, deleted);
    }

    /// <summary>"Deleted", or "Deleted · 5 messages"; the one sentence is the point.</summary>
    static string Counted(string label, int count) =>
        count <= 1 ? label : $"{label} · {count} messages";

    /// <summary>
    /// This is appended only when at least one change is waiting for the network, e.g. "Deleted · 3
    /// messages · waiting for the network".
    /// </summary>
    static string Waited(string label, int queued) =>
        queued > 0 ? label + " · waiting for the network" : label;

    /// <summary>Removes messages from what the reader already holds, without asking.</summary>
    void RemoveLocally(IReadOnlyList<MailItem> gone)
    {
        if (gone.Count == 0)
            return;
        // Matching is by Place, so one set serves both the message list and search hits. Duplicate
        // selections collapse.
        var places = gone.Select(item => item.Place).ToHashSet();
        messages.RemoveAll(message => places.Contains(message.Place));
        hits?.RemoveAll(message => places.Contains(message.Place));
        RebuildConversations();
        // The reader is cleared if any open pane shows a removed message, so it never displays
        // mail that is gone.
        if (panes.Exists(pane => places.Contains(pane.Item.Place)))
            ClearReader();
    }

    async void BulkReadClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => BulkFlagAsync(MailCore.SeenFlag, true));

    async void BulkUnreadClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => BulkFlagAsync(MailCore.SeenFlag, false));

    async void BulkStarClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => BulkFlagAsync(MailCore.FlaggedFlag, true));

    async void BulkArchiveClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => MoveToRoleAsync(ChosenInList(), "Archive"));

    async void BulkDeleteClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => DeleteAsync(ChosenInList()));

    /// <summary>Select All selects the conversations on screen.</summary>
    void SelectAllClicked(object sender, RoutedEventArgs args) => SelectEverything();

    void SelectEverything()
    {
        if (listShown != ListPane.Mail || conversations.Count == 0)
            return;
        MessageList.SelectAll();
        UpdateBulkCommands();
    }

    async void MarkAllReadClicked(object sender, RoutedEventArgs args) =>
        await Guarded(MarkAllReadAsync);

    async void RefreshFoldersClicked(object sender, RoutedEventArgs args) =>
        await Guarded(RefreshFoldersAsync);

    /// <summary>
    /// Exceptions escaping an async void handler or a discarded task would be lost or end the
    /// process. Every handler and fire-and-forget call goes through here so failures reach Report.
    /// </summary>
    async Task Guarded(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    Task BulkFlagAsync(string flag, bool on) => FlagAsync(ChosenInList(), flag, on);

    async Task FlagAsync(IReadOnlyList<MailItem> chosen, string flag, bool on)
    {
        if (chosen.Count == 0)
            return;
        if (AcrossAccounts(chosen))
        {
            await UnifiedFlagAsync(chosen, flag, on);
            return;
        }
        if (account is null || folder is null)
            return;
        var selectedAccount = account;
        var selectedFolder = folder;
        var uids = chosen.Select(item => item.Uid).ToList();
        // The change is shown before the server is asked. A throw reverts every item, while a
        // report with failures reverts only the refused UIDs.
        ApplyFlagLocally(chosen, flag, on);
        BulkReport report;
        try
        {
            report = await Task.Run(() =>
                MailCore.SetFlags(selectedAccount.Id, selectedFolder.Path, uids, flag, on));
        }
        catch (Exception error)
        {
            ApplyFlagLocally(chosen, flag, !on);
            Report(error);
            return;
        }
        if (report.Failed.Count > 0)
        {
            // Put back only the ones the failure belongs to.
            var refused = report.Failed.ConvertAll(entry => entry.Uid).ToHashSet();
            ApplyFlagLocally([.. chosen.Where(item => refused.Contains(item.Uid))], flag, !on);
        }
        await RefreshFolderCountsAsync(selectedAccount);
        await AfterBulkAsync(report, chosen.Count, Verb(flag, on));
    }

    /// <summary>
    /// Any flag not listed falls back to the label wording.
    /// </summary>
    static string Verb(string flag, bool on) => flag switch
    {
        MailCore.SeenFlag => on ? "marked read" : "marked unread",
        MailCore.FlaggedFlag => on ? "starred" : "unstarred",
        MailCore.AnsweredFlag => on ? "marked answered" : "marked unanswered",
        _ => on ? "labelled" : "unlabelled",
    };

    /// <summary>Says how a bulk change went, in one sentence.</summary>
    async Task AfterBulkAsync(BulkReport report, int asked, string verb, bool announceSuccess = true)
    {
        Filed(report.Queued.Count > 0);
        if (report.Queued.Count > 0)
            await RefreshOutboxAsync();
        if (report.CreatedJunkFolder)
        {
            await RefreshFoldersQuietlyAsync();
            Announce("Your account had no Junk mailbox, so Nail made one.");
        }
        if (!report.KeywordsStored)
            Say("Your server will not remember what you called spam, so it cannot learn from it.");
        if (report.Failed.Count == 0)
        {
            // Queue, junk-folder and keyword notices above are still given when the success
            // sentence is suppressed.
            if (!announceSuccess)
                return;
            if (report.Queued.Count > 0)
                Announce(report.Describe(verb) + ".");
            else if (asked > 1)
                Announce($"{report.Applied.Count} {verb}.");
            return;
        }
        Problem(InfoBarSeverity.Warning, report.Describe(verb) + ".", report.Trouble());
    }

    /// <summary>Marks every unread message in the open mailbox read.</summary>
    Task MarkAllReadAsync() =>
        folder is not null && account is not null ? MarkFolderReadAsync(account, folder) : Task.CompletedTask;

    /// <summary>
    /// Marks every unread message in one mailbox read, where the server will
    /// hear about it at once if it can and later if it cannot.
    /// </summary>
    internal async Task MarkFolderReadAsync(AccountRecord owner, FolderRecord mailbox)
    {
        Say($"Marking {mailbox.Name} read…");
        FolderReadReport report;
        try
        {
            report = await Task.Run(() => MailCore.MarkFolderRead(owner.Id, mailbox.Path));
        }
        catch (Exception error)
        {
            Say(string.Empty);
            Report(error);
            return;
        }

        Say(string.Empty);
        // The open mailbox shows the change at once.
        if (folder?.Path == mailbox.Path && account?.Id == owner.Id)
            ApplyFlagLocally([.. messages.FindAll(message => !message.Seen)], MailCore.SeenFlag, true);
        Filed(report.Queued);
        await RefreshFolderCountsAsync(owner);
        // A non-null Queued means the server could not be reached, and the change waits locally.
        if (report.Queued is not null)
            Announce($"{mailbox.Name} marked read here — the server will be told when you are back online.");
        else
            Announce(report.Marked switch
            {
                0 => $"Nothing unread in {mailbox.Name}.",
                1 => $"One message marked read in {mailbox.Name}.",
                _ => $"{report.Marked} marked read in {mailbox.Name}.",
            });
    }

    async Task RefreshFoldersAsync()
    {
        if (account is null)
            return;
        var selected = account;
        var refreshed = await Task.Run(() => MailCore.RefreshFolders(selected.Id));
        // The snapshot is filed against the account that was chosen, and the
        // user may have picked another while the server was answering.
        if (account?.Id != selected.Id)
            return;
        folders = refreshed;
        ShowFolders();
        Announce("Mailbox list refreshed");
    }

    void MoveMenuOpening(object sender, object args)
    {
        if (sender is not MenuFlyout menu)
            return;
        menu.Items.Clear();
        // The bulk menu acts on the list selection. The other menu acts on Chosen().
        var chosen = ReferenceEquals(menu, BulkMoveMenu) ? ChosenInList() : Chosen();
        if (folder is null || chosen.Count == 0)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = "Nothing to move", IsEnabled = false });
            return;
        }
        // Non-selectable mailboxes and the current one are left out.
        var targets = folders.Where(item => item.Selectable && item.Path != folder.Path).ToList();
        if (targets.Count == 0)
        {
            menu.Items.Add(new MenuFlyoutItem { Text = "No other mailboxes", IsEnabled = false });
            return;
        }
        foreach (var target in targets)
        {
            // The selection is captured when the menu opens, so the move applies to what was
            // chosen then.
            menu.Items.Add(Command(FolderTree.Label(target),
                () => Guarded(() => MoveAsync(chosen, target.Path, "Moved to " + target.Name))));
        }
    }

    void UpdateBulkCommands()
    {
        // One message shows its own commands in the reading pane; the band is
        // for collecting things together.
        var collecting = listShown == ListPane.Mail &&
            MessageList.SelectedItems.Count > 1;
        var visibility = collecting ? Visibility.Visible : Visibility.Collapsed;
        BulkReadButton.Visibility = visibility;
        BulkUnreadButton.Visibility = visibility;
        BulkStarButton.Visibility = visibility;
        BulkArchiveButton.Visibility = visibility;
        BulkMoveButton.Visibility = visibility;
        BulkJunkButton.Visibility = visibility;
        // The same button moves both ways, so say which way it will go.
        BulkJunkButton.Label = InJunk ? "Not junk" : "Junk";
        BulkSnoozeButton.Visibility = visibility;
        BulkLabelButton.Visibility = visibility;
        BulkDeleteButton.Visibility = visibility;
        BulkSaveButton.Visibility = visibility;
        SelectionCount.Visibility = visibility;
        SelectionCount.Text = collecting
            ? $"{MessageList.SelectedItems.Count} selected"
            : string.Empty;
    }

    void OfferUndo(string label, string accountId, string from, string to, IReadOnlyList<MailItem> moved)
    {
        // Messages without a Message-ID cannot be found again after the move, so they are left out
        // of the undo.
        var ids = moved.Select(item => item.MessageId).Where(id => !string.IsNullOrEmpty(id)).ToList();
        if (ids.Count == 0)
        {
            // No identifier to search a mailbox by afterwards, so there is nothing honest to offer back.
            Announce(label);
            return;
        }
        // Only one undo kind is live at a time. Setting one clears the other, so the timer tick
        // and UndoAsync never act on both.
        undo = new UndoStep(accountId, from, to, ids);
        LetSendGo();
        UndoBar.Title = label;
        UndoBar.Message = string.Empty;
        UndoBar.IsOpen = true;
        Wait(UndoWindow);
    }

    /// <summary>Offers the second thought that follows Send, while the server still has it.</summary>
    void OfferUndoSend(string accountId, Queued receipt, string draftId)
    {
        var window = receipt.UndoWindow;
        // A zero or negative window, or a receipt that is not queued, means the send can no longer
        // be taken back. The kept draft is dropped at once.
        if (!receipt.IsQueued || window <= TimeSpan.Zero)
        {
            // Sent already, or no time left to take it back.
            Announce("Message sent");
            // This is not awaited. DiscardKeptDraftAsync swallows its own failures.
            _ = DiscardKeptDraftAsync(accountId, draftId);
            return;
        }
        undo = null;
        LetSendGo();
        undoSend = new SendStep(accountId, receipt.Id, draftId);
        UndoBar.Title = "Sending";
        // The seconds are rounded up, so any positive window shows at least 1. For example, 4.2
        // seconds reads "5 seconds".
        UndoBar.Message = $"It goes out in {(int)Math.Ceiling(window.TotalSeconds)} seconds. Undo to keep writing.";
        UndoBar.IsOpen = true;
        Wait(window);
        _ = RefreshOutboxAsync();
    }

    /// <summary>Snatches a message out of the line, and puts it back in a draft.</summary>
    async Task TakeSendBackAsync(string accountId, long id, string keptDraftId, bool reopen)
    {
        StoredDraft restored;
        try
        {
            restored = await Task.Run(() => MailCore.OutboxRestore(accountId, id));
        }
        catch (Exception error)
        {
            Report(error);
            return;
        }
        refusedShown = -1;
        await RefreshOutboxAsync();
        // Null means the outbox no longer holds it. The kept draft is now stale and is removed
        // too.
        if (restored is null)
        {
            Warn("That message has already gone.");
            await DiscardKeptDraftAsync(accountId, keptDraftId);
            await RefreshDraftsAsync();
            return;
        }
        // The restored draft takes the place of the kept copy.
        if (keptDraftId is { Length: > 0 } copy && copy != restored.DraftId)
            await DiscardKeptDraftAsync(accountId, copy);
        await RefreshDraftsAsync();
        Announce("Message un-sent.");
        // The draft is reopened only if the user is still in the account it was sent from.
        if (reopen && account?.Id == accountId)
            await OpenComposeAsync(restored.Draft, restored.DraftId, null, null);
    }

    void Wait(TimeSpan window)
    {
        // Stop comes before the new interval, so a fresh offer restarts the full window instead of
        // running out what was left of the previous one. There is one timer and one bar for both
        // kinds of undo.
        undoDelay ??= NewUndoTimer();
        undoDelay.Stop();
        undoDelay.Interval = window;
        undoDelay.Start();
    }

    /// <summary>The send on offer can no longer be recalled, so its kept draft is discarded.</summary>
    void LetSendGo()
    {
        if (undoSend is { } send)
        {
            undoSend = null;
            _ = DiscardKeptDraftAsync(send.AccountId, send.DraftId);
        }
    }

    DispatcherQueueTimer NewUndoTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = UndoWindow;
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            // Once the window closes, a queued send can no longer be recalled, so its kept draft
            // is discarded here.
            undo = null;
            LetSendGo();
            UndoBar.IsOpen = false;
            _ = RefreshOutboxAsync();
        };
        return timer;
    }

    /// <summary>Removes a sent message's kept draft, if there is one and it is still there.</summary>
    static async Task DiscardKeptDraftAsync(string accountId, string draftId)
    {
        // A null or empty id means no draft was kept, and nothing is done.
        if (draftId is not { Length: > 0 } id)
            return;
        try
        {
            await Task.Run(() => MailCore.DraftDelete(accountId, id));
        }
        catch (Exception)
        {
            // Already gone is the same as removed.
        }
    }

    async void UndoClicked(object sender, RoutedEventArgs args) => await Guarded(UndoAsync);

    async Task UndoAsync()
    {
        if (undoSend is { } send)
        {
            undoSend = null;
            undoDelay?.Stop();
            UndoBar.IsOpen = false;
            await TakeSendBackAsync(send.AccountId, send.Id, send.DraftId, reopen: true);
            return;
        }
        if (undo is not { } step)
            return;
        // Both the step and the timer are cleared before the first await, so a second click finds
        // nothing to undo and a late tick cannot close the bar or discard anything mid-restore.
        undo = null;
        undoDelay?.Stop();
        UndoBar.IsOpen = false;
        Say("Putting it back…");
        // The setting is read on the UI thread before the work moves to the background.
        var limit = settings.MessageLimit;
        var returned = await Task.Run(() =>
        {
            // The destination is synced before it is searched, so the cache holds the messages
            // that just arrived there. They are matched by Message-ID because IMAP UIDs belong to
            // one mailbox and a moved message gets a new one.
            MailCore.Sync(step.AccountId, step.To, limit);
            var back = MailCore.CachedMessages(step.AccountId, step.To, limit, null, null);
            var restored = 0;
            // A moved message keeps its date, so it may sit below the newest page; the pages are
            // read on until every one is found or there are no more.
            while (back.Count > 0)
            {
                foreach (var message in back)
                {
                    if (message.MessageId is { } id && step.MessageIds.Contains(id))
                    {
                        MailCore.Move(step.AccountId, step.To, step.From, message.Uid);
                        restored++;
                    }
                }
                if (restored >= step.MessageIds.Count)
                    break;
                back = MailCore.CachedMessages(step.AccountId, step.To, limit, back[^1].Uid, back[^1].Timestamp);
            }
            return restored;
        });
        Say(string.Empty);
        if (returned == 0)
            Warn("Those messages could not be found to put back.");
        else
            Announce(returned == 1 ? "Put back" : $"{returned} messages put back");
        // The counts are those of the account the messages went back to, which may no longer be open.
        if (accounts.Find(entry => entry.Id == step.AccountId) is { } owner)
            await RefreshFolderCountsAsync(owner);
        await SyncAsync();
    }

    void SyncClicked(object sender, RoutedEventArgs args) => RequestSync();

    void RequestSync()
    {
        Settle();
        // A sync shows the whole mailbox again, so an active filter or search is cleared first.
        if (filter.Length > 0 || hits is not null)
            ClearSearch();
        // The unified mailboxes are every account's: each inbox is synced, then the list read again.
        _ = unified is null ? SyncAsync() : SyncAllInboxesAsync();
    }

    /// <summary>Sends whatever this device wrote while the server was out of reach.</summary>
    async Task FlushOutboxAsync()
    {
        if (account is not { } selected)
            return;
        Say("Sending what is waiting…");
        try
        {
            var report = await Task.Run(() => MailCore.FlushActions(selected.Id));
            Say(string.Empty);
            // An answer from the server means the network is back.
            GoOnline();
            refusedShown = -1;
            await RefreshOutboxAsync();
            Announce(report.Completed switch
            {
                0 => report.Pending > 0 ? "Still waiting." : "Nothing to send.",
                1 => "One thing went out.",
                var count => $"{count} things went out.",
            });
        }
        catch (MailCoreException error) when (error.IsOffline)
        {
            Say(string.Empty);
            GoOffline();
        }
        catch (Exception error)
        {
            Say(string.Empty);
            Report(error);
        }
    }

    void ComposeShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The key is consumed even while a dialog is open, so it never reaches anything else.
        args.Handled = true;
        if (!dialogOpen)
            _ = Guarded(() => OpenComposeAsync(DraftRecord.Empty(), null, null, null));
    }

    void ReplyShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen)
            _ = Guarded(() => ReplyAsync(false));
    }

    void ReplyAllShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen)
            _ = Guarded(() => ReplyAsync(true));
    }

    void SearchShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        ExpandSearch();
        SearchBox.Focus(FocusState.Programmatic);
    }

    void SyncShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        RequestSync();
    }

    void PrintShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        _ = Guarded(() => PrintAsync(false));
    }

    void SelectAllShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Handled stays false while typing, so Ctrl+A selects the text instead of the
        // conversations.
        if (Typing())
            return;
        args.Handled = true;
        SelectEverything();
    }

    void JunkShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen)
            _ = Guarded(() => JunkAsync(ChosenInList(), true));
    }

    void NotJunkShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen)
            _ = Guarded(() => JunkAsync(ChosenInList(), false));
    }

    void SourceShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (Selected() is { } item)
            _ = Guarded(() => ShowSourceAsync(item));
    }

    void DeleteShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // In a text box, Delete belongs to the text.
        if (Typing())
            return;
        args.Handled = true;
        if (!dialogOpen)
        {
            // With several rows selected the list selection is used. Otherwise it is Chosen().
            var chosen = MessageList.SelectedItems.Count > 1 ? ChosenInList() : Chosen();
            _ = Guarded(() => DeleteAsync(chosen));
        }
    }

    /// <summary>True when a text box holds the keyboard, where the keys belong to the text.</summary>
    bool Typing() => FocusManager.GetFocusedElement(Content.XamlRoot) is
        TextBox or PasswordBox or RichEditBox or AutoSuggestBox;
}
