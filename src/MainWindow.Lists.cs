using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>
/// The accounts and their mailboxes in the sidebar, the conversations in the list, the Outbox,
/// and the wait on the open mailbox that brings new mail in.
/// </summary>
public sealed partial class MainWindow
{
    // MARK: Accounts and the sidebar

    /// <summary>
    /// Reads the accounts and every account's mailboxes. The open mailbox stays open when it is
    /// still there; otherwise the first account's inbox opens.
    /// </summary>
    async Task LoadAccountsAsync()
    {
        try
        {
            accounts = await Task.Run(MailCore.Accounts);
        }
        catch (Exception error)
        {
            Report(error);
            return;
        }
        ForgetMailboxes();
        try
        {
            foreach (var mine in (await Task.Run(MailCore.AllFolders)).GroupBy(entry => entry.AccountId))
                mailboxesByAccount[mine.Key] = [.. mine.Select(entry => entry.AsFolder())];
        }
        catch (Exception)
        {
            // Each account's mailboxes are then read when first needed.
        }
        var open = accounts.Find(entry => entry.Id == account?.Id) ?? accounts.FirstOrDefault();
        if (open is null)
        {
            StopWatching();
            listGeneration++;
            account = null;
            folder = null;
            folders = [];
            messages = [];
            FolderTitle.Text = string.Empty;
            ClearReader();
            ShowPane(ListPane.Mail);
            RebuildConversations();
            ShowFolders();
            return;
        }
        if (account?.Id == open.Id && folder is { } shown && mailboxesByAccount.TryGetValue(open.Id, out var read) && read.Exists(box => box.Path == shown.Path))
        {
            account = open;
            folders = read;
            ShowFolders();
            return;
        }
        account = null;
        await ShowMailboxAsync(open, null);
        if (noticed is { } clicked)
        {
            noticed = null;
            OpenFromNotice(clicked);
        }
    }

    /// <summary>Opens one of an account's mailboxes, or its inbox, reading its mailboxes first when the account changes.</summary>
    async Task ShowMailboxAsync(AccountRecord owner, FolderRecord? box)
    {
        if (account?.Id != owner.Id || folders.Count == 0)
        {
            StopWatching();
            account = owner;
            quota = null;
            refusedShown = -1;
            folders = await Task.Run(() => SafeFolders(owner.Id));
            if (account?.Id != owner.Id)
                return;
            mailboxesByAccount[owner.Id] = folders;
            _ = LoadQuotaAsync(owner);
            _ = RefreshOutboxAsync();
        }
        box ??= folders.Find(entry => entry.Role == "Inbox") ?? folders.Find(entry => entry.Selectable);
        unified = null;
        openSearch = null;
        folder = box;
        StopWatching();
        Settle();
        listGeneration++;
        messages = [];
        threads = [];
        threadKey = string.Empty;
        FolderTitle.Text = box?.Name ?? owner.Name;
        ClearSearch();
        ClearReader();
        labelFilter = null;
        ShowLabelFilter();
        searchScope = Find.ThisFolder;
        BuildSearchTools();
        SearchBox.PlaceholderText = "Search " + (box?.Name ?? owner.Name);
        ShowPane(ListPane.Mail);
        RebuildConversations();
        ShowFolders();
        ShowQuotaWarning();
        if (box is null)
            return;
        _ = LoadKeywordsAsync(owner, box);
        await OpenFolderAsync();
    }

    /// <summary>
    /// Draws the sidebar: the unified mailboxes, each account with its mailbox tree, the drafts,
    /// the snoozed mail and the Outbox of the open account, then the saved searches.
    /// </summary>
    void ShowFolders()
    {
        drawingFolders = true;
        try
        {
            KeepExpanded(Folders.MenuItems);
            Folders.MenuItems.Clear();
            DrawUnified();
            // The snooze folder is reached through Snoozed, not among the mailboxes.
            var snoozedIn = sleeping.Select(row => row.SnoozeFolder).ToList();
            foreach (var owner in accounts)
            {
                var mine = owner.Id == account?.Id;
                var section = new NavigationViewItem
                {
                    Content = owner.Name,
                    Tag = owner,
                    Icon = new FontIcon { Glyph = "\uE77B" },
                    IsExpanded = mine || expandedFolders.Contains(owner.Id),
                };
                ToolTipService.SetToolTip(section, owner.Email);
                if (mine)
                    section.ContextFlyout = FolderMenu(null, null);
                var boxes = MailboxesOf(owner.Id).Where(box => !Settings.IsSnoozeFolder(box, settings.SnoozeFolder, snoozedIn));
                foreach (var node in FolderTree.Build(boxes))
                    section.MenuItems.Add(FolderRow(owner, node, mine));
                Folders.MenuItems.Add(section);
            }
            if (account is not null)
            {
                Folders.MenuItems.Add(new NavigationViewItemSeparator());
                Folders.MenuItems.Add(new NavigationViewItem { Content = "Drafts", Tag = ListPane.Drafts, Icon = new FontIcon { Glyph = Unified.Glyph(Unified.Drafts) } });
                Folders.MenuItems.Add(new NavigationViewItem { Content = "Snoozed", Tag = ListPane.Snoozed, Icon = new FontIcon { Glyph = "\uE823" } });
                if (waiting.Count > 0)
                {
                    var outbox = new NavigationViewItem { Content = "Outbox", Icon = new FontIcon { Glyph = Unified.Glyph(Unified.Sent) }, InfoBadge = Badge((uint)waiting.Count), SelectsOnInvoked = false };
                    outbox.Tapped += (_, _) => OutboxMenu().ShowAt(outbox);
                    Folders.MenuItems.Add(outbox);
                }
            }
            DrawSavedSearches();
            Folders.SelectedItem = SidebarRows(Folders.MenuItems).FirstOrDefault(row => row.Tag switch
            {
                ListPane pane => listShown == pane,
                UnifiedFolder slot => listShown == ListPane.Mail && unified?.Role == slot.Role,
                SavedSearch search => listShown == ListPane.Mail && openSearch?.Id == search.Id,
                (AccountRecord owner, FolderTree.Node node) => listShown == ListPane.Mail && unified is null && openSearch is null && owner.Id == account?.Id && node.Path == folder?.Path,
                _ => false,
            });
        }
        finally
        {
            drawingFolders = false;
        }
    }

    NavigationViewItem FolderRow(AccountRecord owner, FolderTree.Node node, bool mine)
    {
        var box = node.Folder;
        var row = new NavigationViewItem
        {
            Content = node.Name,
            Tag = (owner, node),
            Icon = new FontIcon { Glyph = Unified.Glyph(box?.Role ?? OtherRole) },
            InfoBadge = Badge(box?.Unread ?? 0),
            SelectsOnInvoked = box is { Selectable: true },
            // The way down to the open mailbox stays open, and so does whatever was opened by hand.
            IsExpanded = expandedFolders.Contains(owner.Id + "\n" + node.Path) || mine && folder is { } open && FolderTree.Holds(node, open.Path),
            // An unsubscribed mailbox stays in the list, greyed.
            Opacity = box is { Subscribed: false } ? 0.5 : 1,
        };
        if (mine)
            row.ContextFlyout = FolderMenu(box, node.Path);
        foreach (var child in node.Children)
            row.MenuItems.Add(FolderRow(owner, child, mine));
        return row;
    }

    static IEnumerable<NavigationViewItem> SidebarRows(IList<object> items) =>
        items.OfType<NavigationViewItem>().SelectMany(row => SidebarRows(row.MenuItems).Prepend(row));

    /// <summary>What was opened or closed by hand stays so when the sidebar is drawn again.</summary>
    void KeepExpanded(IList<object> items)
    {
        foreach (var row in SidebarRows(items).Where(row => row.MenuItems.Count > 0))
        {
            var key = row.Tag switch
            {
                AccountRecord owner => owner.Id,
                (AccountRecord owner, FolderTree.Node node) => owner.Id + "\n" + node.Path,
                _ => null,
            };
            if (key is null)
                continue;
            if (row.IsExpanded)
                expandedFolders.Add(key);
            else
                expandedFolders.Remove(key);
        }
    }

    /// <summary>A row chosen in the sidebar opens what it stands for.</summary>
    void FolderSelected(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (drawingFolders || args.SelectedItemContainer is not NavigationViewItem item || SelectedSomethingVirtual(item))
            return;
        switch (item.Tag)
        {
            case ListPane.Drafts:
                OpenDrafts();
                break;
            case ListPane.Snoozed:
                OpenSnoozed();
                break;
            case (AccountRecord owner, FolderTree.Node { Folder: { } box }):
                _ = Guarded(() => ShowMailboxAsync(owner, box));
                break;
            case AccountRecord owner:
                _ = Guarded(() => ShowMailboxAsync(owner, null));
                break;
        }
    }

    // MARK: The Outbox

    /// <summary>
    /// Reads what waits to go out for the open account. A refusal is told once; while a send is
    /// held for its undo, the Outbox is read again every second, and it goes once the hold is over.
    /// </summary>
    async Task RefreshOutboxAsync()
    {
        if (account is not { } owner)
            return;
        List<OutboxItem> found;
        try
        {
            found = await Task.Run(() => MailCore.OutboxList(owner.Id));
        }
        catch (Exception)
        {
            return;
        }
        if (account?.Id != owner.Id)
            return;
        var had = waiting.Count;
        waiting.Clear();
        foreach (var item in found)
            waiting.Add(item);
        var refused = found.FindAll(item => item.Failed);
        if (refused.Count > 0 && refused.Count != refusedShown)
            Problem(InfoBarSeverity.Warning, refused.Count == 1 ? $"“{refused[0].Title}” was refused" : $"{refused.Count} things in the Outbox were refused", refused[0].Detail);
        refusedShown = refused.Count;
        // A send later is not counted down; the undo window is.
        var held = found.Exists(item => item.IsUndoable && !item.IsScheduled);
        // The engine sends what a hold kept once the hold runs out; the list is read until then.
        outboxTick ??= NewOutboxTimer();
        if (held)
            outboxTick.Start();
        else
            outboxTick.Stop();
        if (had != found.Count)
            ShowFolders();
    }

    Microsoft.UI.Dispatching.DispatcherQueueTimer NewOutboxTimer()
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = OutboxTick;
        timer.Tick += (_, _) => _ = RefreshOutboxAsync();
        return timer;
    }

    MenuFlyout OutboxMenu()
    {
        var menu = new MenuFlyout();
        foreach (var item in waiting)
        {
            var entry = new MenuFlyoutSubItem { Text = item.Title };
            entry.Items.Add(new MenuFlyoutItem { Text = item.Detail, IsEnabled = false });
            entry.Items.Add(Command(item.CancelLabel, () => Guarded(() => TakeOutAsync(item))));
            menu.Items.Add(entry);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Command("Send what is waiting now", () => Guarded(FlushOutboxAsync)));
        return menu;
    }

    /// <summary>A send comes back as a draft to go on with; anything else is dropped from the line.</summary>
    async Task TakeOutAsync(OutboxItem item)
    {
        if (undoSend?.Id == item.Id)
            await UndoAsync();
        else if (item.Kind == "send" && !item.Failed)
            await TakeSendBackAsync(item.AccountId, item.Id, null, reopen: true);
        else
        {
            await Task.Run(() => MailCore.OutboxCancel(item.AccountId, item.Id));
            await RefreshOutboxAsync();
        }
    }

    // MARK: The list

    /// <summary>The open mailbox as this PC holds it, shown at once.</summary>
    void Show(List<MailItem> cached, int issued)
    {
        if (issued != listGeneration)
            return;
        messages = cached;
        RebuildConversations();
        _ = RegroupAsync(issued);
    }

    /// <summary>
    /// A sync's newest messages take the place of what the list held of that stretch; older pages
    /// loaded by hand stay below them. False when another list has opened since.
    /// </summary>
    bool Merge(List<MailItem> fresh, int issued)
    {
        if (issued != listGeneration)
            return false;
        // Fewer than the limit is the whole mailbox, so anything older is gone from it.
        var oldest = fresh.Count < settings.MessageLimit ? long.MinValue : fresh.Min(message => message.Timestamp);
        var held = fresh.Select(message => message.Place).ToHashSet();
        messages = [.. fresh.OrderByDescending(message => message.Timestamp),
            .. messages.Where(message => message.Timestamp < oldest && !held.Contains(message.Place))];
        RebuildConversations();
        _ = RegroupAsync(issued);
        return true;
    }

    /// <summary>
    /// Fills the list from what it holds: the search's hits or the mailbox narrowed by what is
    /// typed, then by the label and unread-only filters, in conversations where threads are known
    /// for this list. Rows that did not change stay; the selection stays with its conversations.
    /// </summary>
    void RebuildConversations()
    {
        var window = hits ?? (filter.Length == 0 ? messages : messages.FindAll(message =>
            message.Subject.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || message.Sender.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
            || message.SenderEmail.Contains(filter, StringComparison.OrdinalIgnoreCase)));
        var shown = Filtering.IsFiltered(labelFilter, unreadOnly) ? Filtering.Apply(window, labelFilter, unreadOnly) : window;
        var here = unified is { } slot ? UnifiedKey(Unified.RoleOf(slot)) : account?.Id + "\n" + folder?.Path;
        var fresh = settings.Threading && hits is null && threadKey == here
            ? Conversation.FromThreads(threads, shown)
            : Conversation.Flat(shown);
        var chosen = MessageList.SelectedItems.OfType<Conversation>().Select(row => row.Id).ToHashSet();
        if (openConversation is { } open)
            chosen.Add(open.Id);
        rebuilding = true;
        try
        {
            Conversation.Patch(conversations, fresh);
            foreach (var row in conversations)
                if (chosen.Contains(row.Id) && !MessageList.SelectedItems.Contains(row))
                    MessageList.SelectedItems.Add(row);
        }
        finally
        {
            rebuilding = false;
        }
        UpdateBulkCommands();
        UpdateEmptyState();
    }

    static string UnifiedKey(string role) => "*\n" + role;

    /// <summary>Asks the server how the open list's messages thread, and draws them so.</summary>
    async Task RegroupAsync(int issued)
    {
        if (unified is { } slot)
        {
            await RegroupUnifiedAsync(issued, Unified.RoleOf(slot));
            return;
        }
        if (!settings.Threading || messages.Count == 0 || account is not { } owner || folder is not { } box)
        {
            threads = [];
            threadKey = string.Empty;
            return;
        }
        try
        {
            var registry = await Task.Run(() => MailCore.Threads(owner.Id, box.Path, (uint)messages.Count));
            if (issued != listGeneration)
                return;
            threads = registry;
            threadKey = owner.Id + "\n" + box.Path;
            RebuildConversations();
        }
        catch (Exception)
        {
            // Plain rows remain the best answer.
        }
    }

    /// <summary>The next page of older mail, at the end of the list, while there is more.</summary>
    async Task LoadOlderAsync()
    {
        if (!canLoadOlder || listShown != ListPane.Mail || hits is not null)
        {
            if (reachedStart)
                Announce("That is everything this mailbox holds.");
            return;
        }
        var issued = listGeneration;
        // One page at a time.
        canLoadOlder = false;
        try
        {
            List<MailItem> older;
            if (unified is { } slot)
            {
                // Across accounts a uid means something only in its own folder, so the page goes
                // on from the last row's account and folder.
                var (uid, timestamp, accountId, path) = Unified.Cursor(messages);
                older = await Task.Run(() => MailCore.CachedAcross(Unified.RoleOf(slot), settings.MessageLimit, uid, timestamp, accountId, path));
                if (issued != listGeneration)
                    return;
                reachedStart = older.Count < settings.MessageLimit;
            }
            else if (account is { } owner && folder is { } box)
            {
                var page = await Task.Run(() => MailCore.LoadOlder(owner.Id, box.Path, settings.MessageLimit));
                if (issued != listGeneration)
                    return;
                older = page.Messages;
                reachedStart = page.ReachedStart;
            }
            else
                return;
            var held = messages.Select(message => message.Place).ToHashSet();
            messages.AddRange(older.Where(message => !held.Contains(message.Place)));
            RebuildConversations();
            _ = RegroupAsync(issued);
        }
        finally
        {
            if (issued == listGeneration)
                canLoadOlder = !reachedStart;
        }
    }

    Task MoveToRoleAsync(IReadOnlyList<MailItem> chosen, string role)
    {
        if (chosen.Count == 0)
            return Task.CompletedTask;
        if (AcrossAccounts(chosen))
            return UnifiedMoveToRoleAsync(chosen, role);
        if (FolderForRole(role) is not { } target || target.Path == folder?.Path)
        {
            Warn($"This account has no {role.ToLowerInvariant()} mailbox to move to.");
            return Task.CompletedTask;
        }
        return MoveAsync(chosen, target.Path, role == "Archive" ? "Archived" : "Moved to " + target.Name);
    }

    /// <summary>Moves messages out of the open mailbox, with the undo a delete has.</summary>
    async Task MoveAsync(IReadOnlyList<MailItem> chosen, string to, string label)
    {
        // Rows from other mailboxes (a search, a unified list) move from where each one is.
        if (AcrossAccounts(chosen))
        {
            RemoveLocally(chosen);
            var (applied, queued, failed) = await AcrossAsync(chosen, (id, path, group) => MailCore.MoveMany(id, path, to, group));
            Announce(Counted(char.ToLowerInvariant(label[0]) + label[1..], applied, queued, failed));
            await OpenUnifiedAsync();
            return;
        }
        if (chosen.Count == 0 || account is not { } owner || folder is not { } from)
            return;
        var uids = chosen.Select(item => item.Uid).ToList();
        RemoveLocally(chosen);
        BulkReport report;
        try
        {
            report = await Task.Run(() => MailCore.MoveMany(owner.Id, from.Path, to, uids));
        }
        catch (Exception error)
        {
            Report(error);
            await OpenFolderAsync();
            return;
        }
        var gone = report.Applied.Concat(report.Queued.Select(entry => entry.Uid)).ToHashSet();
        var moved = chosen.Where(item => gone.Contains(item.Uid)).ToList();
        // Refused messages are still there, and reopening the folder brings them back.
        if (report.Failed.Count > 0)
            await OpenFolderAsync();
        await RefreshFolderCountsAsync(owner);
        await AfterBulkAsync(report, chosen.Count, "moved", moved.Count == 0);
        if (moved.Count > 0 && report.Failed.Count == 0)
            OfferUndo(Waited(Counted(label, moved.Count), report.Queued.Count), owner.Id, from.Path, to, moved);
    }

    /// <summary>Shows a change on screen before the server has it; a flag the list does not know is a label.</summary>
    void ApplyFlagLocally(IReadOnlyList<MailItem> items, string flag, bool on)
    {
        var places = items.Select(item => item.Place).ToHashSet();
        MailItem Flagged(MailItem message) => !places.Contains(message.Place) ? message : flag switch
        {
            MailCore.SeenFlag => message with { Seen = on },
            MailCore.FlaggedFlag => message with { Starred = on },
            MailCore.AnsweredFlag => message with { Answered = on },
            _ => message with { Keywords = [.. (message.Keywords ?? []).Where(word => word != flag), .. on ? new[] { flag } : []] },
        };
        messages = messages.ConvertAll(Flagged);
        hits = hits?.ConvertAll(Flagged);
        // The reader shows the change too, and its commands act on the message as it now is.
        foreach (var pane in panes.Where(pane => places.Contains(pane.Item.Place)))
            pane.Refresh(Flagged(pane.Item));
        openMessage = focused?.Item ?? openMessage;
        UpdateReaderCommands();
        RebuildConversations();
    }

    void ApplyFlagLocally(MailItem item, string flag, bool on) => ApplyFlagLocally([item], flag, on);

    /// <summary>Reads an account's unread counts into the sidebar and the taskbar button.</summary>
    async Task RefreshFolderCountsAsync(AccountRecord owner)
    {
        Dictionary<string, uint> counts;
        try
        {
            counts = await Task.Run(() => MailCore.UnreadCounts(owner.Id));
        }
        catch (Exception)
        {
            return;
        }
        var counted = MailboxesOf(owner.Id).ConvertAll(box => counts.TryGetValue(box.Path, out var unread) ? box with { Unread = unread } : box);
        mailboxesByAccount[owner.Id] = counted;
        if (account?.Id == owner.Id)
        {
            folders = counted;
            folder = folder is { } open ? counted.Find(box => box.Path == open.Path) ?? open : null;
        }
        // The unified mailboxes sum every account's counts.
        if (accounts.Count > 1)
            await LoadSidebarExtrasAsync();
        ShowFolders();
        await UpdateBadgeAsync();
    }

    // MARK: Watching the open mailbox

    /// <summary>
    /// Waits on the open mailbox in the background. When the server says it changed, the wait
    /// ends and the mailbox is synced, and the sync starts the next wait.
    /// </summary>
    void StartWatching()
    {
        if (watch is not null || account is not { } owner || folder is not { } box)
            return;
        var stop = new CancellationTokenSource();
        watch = (stop, owner.Id);
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // Each wait lasts as long as a retry after a failure, then waits again.
                    if (!MailCore.WaitForChange(owner.Id, box.Path, (uint)WatchRetry.TotalMilliseconds))
                        continue;
                    // A change often comes with more behind it.
                    await Task.Delay(WatchSettle, stop.Token);
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (watch?.Stop != stop)
                            return;
                        StopWatching();
                        _ = SyncAsync();
                    });
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    try { await Task.Delay(WatchRetry, stop.Token); }
                    catch (OperationCanceledException) { return; }
                }
            }
        });
    }

    void StopWatching()
    {
        if (watch is not { } watching)
            return;
        watch = null;
        watching.Stop.Cancel();
        _ = Task.Run(() => MailCore.WaitCancel(watching.AccountId));
    }
}
