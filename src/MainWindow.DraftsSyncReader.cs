using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

#pragma warning disable CA1416

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    // The empty state belongs to whichever pane is showing; with two panes
    // live only one can be empty at a time, so this picks between them.
    private void UpdateEmptyState()
    {
        // Each pane judges emptiness by its own collection, so a hidden pane's leftover items
        // cannot hide the placeholder of the one on screen.
        bool empty = listShown switch
        {
            ListPane.Drafts  => drafts.Count  == 0,
            ListPane.Snoozed => sleeping.Count == 0,
            _                => conversations.Count == 0,
        };
        ListEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The add-account action and its picture depend only on having no accounts, whichever pane
        // is showing.
        ListEmptyAction.Visibility = accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListEmptyCloud.Visibility = ListEmptyAction.Visibility;
        // Having no accounts takes precedence over every pane's message. In mail, an ongoing sync
        // wins over a filter, the filter over unread-only, and that over being offline.
        ListEmptyText.Text = accounts.Count == 0
            ? "Add an account to see your mail"
            : listShown switch
            {
                ListPane.Drafts  => "Nothing half-written",
                ListPane.Snoozed => "Nothing put away for later",
                _ => syncing ? "Loading…"
                    : filter.Length > 0 ? "No matches"
                    : unreadOnly ? "Nothing unread"
                    : offline ? "No messages saved on this PC"
                    : "No messages"
            };
    }

    // MARK: Drafts

    /// Opens the account's drafts in the same place folders run in.
    private void OpenDrafts()
    {
        // With no folder set, a sync or folder open still in flight returns early instead of
        // refilling the mail list under the drafts.
        folder = null;
        StopWatching();
        Settle();
        // Bumping the generation makes every load issued before this point drop its result.
        listGeneration++;
        FolderTitle.Text = "Drafts";
        ClearSearch();
        ClearReader();
        ShowPane(ListPane.Drafts);
        _ = LoadDraftsAsync();
    }

    /// <summary>
    /// Shows whichever pane is wanted and hides the other two, so the window
    /// never has two live lists at once. Mail's toolbar follows the pane.
    /// </summary>
    private void ShowPane(ListPane wanted)
    {
        listShown = wanted;
        bool mail = wanted == ListPane.Mail;
        MessageList.Visibility = mail ? Visibility.Visible : Visibility.Collapsed;
        DraftList.Visibility = wanted == ListPane.Drafts ? Visibility.Visible : Visibility.Collapsed;
        SnoozedList.Visibility = wanted == ListPane.Snoozed ? Visibility.Visible : Visibility.Collapsed;
        SearchRow.Visibility = mail ? Visibility.Visible : Visibility.Collapsed;
        ListCommands.Visibility = mail ? Visibility.Visible : Visibility.Collapsed;
        // Hidden panes are emptied so their stale items neither linger nor count toward the empty
        // state.
        if (wanted != ListPane.Drafts) drafts.Clear();
        if (wanted != ListPane.Snoozed) sleeping.Clear();
        UpdateBulkCommands();
        UpdateEmptyState();
    }

    private async Task LoadDraftsAsync()
    {
        if (account is null) return;
        var selected = account;
        // The account and generation are captured before the await. A result that arrives after
        // another pane or folder has opened is then discarded rather than shown.
        var issued = listGeneration;
        try
        {
            var items = await Task.Run(() => MailCore.DraftList(selected.Id));
            if (issued != listGeneration) return;   // another pane opened meanwhile
            drafts.Clear();
            foreach (var item in items) drafts.Add(item);
            UpdateEmptyState();
        }
        catch (Exception error)
        {
            // Errors from a superseded load are dropped silently, like its results.
            if (issued == listGeneration) Report(error);
        }
    }

    /// <summary>
    /// Called after saving a draft while the drafts pane is showing, so the
    /// list reflects what was just stored (or just removed).
    /// </summary>
    private async Task RefreshDraftsAsync()
    {
        if (ShowingDrafts) await LoadDraftsAsync();
    }

    /// <summary>
    /// Being async void, any exception that escaped here would not be observed, so everything is
    /// caught and reported.
    /// </summary>
    private async void DraftClicked(object sender, ItemClickEventArgs args)
    {
        try { if (args.ClickedItem is DraftSummary summary) await ResumeDraftAsync(summary); }
        catch (Exception error) { Report(error); }
    }

    /// <summary>
    /// Reopens a draft in the real composer — all its fields, attachments and
    /// body — and remembers which saved draft it came from, so saving again
    /// replaces it rather than adding a second copy.
    /// </summary>
    private async Task ResumeDraftAsync(DraftSummary summary)
    {
        // Ignored while a dialog is open, so the composer is never stacked on top of one.
        if (account is null || dialogOpen) return;
        var selected = account;
        try
        {
            var stored = await Task.Run(() => MailCore.DraftLoad(selected.Id, summary.DraftId));
            if (stored is null)
            {
                await LoadDraftsAsync();   // already gone; refresh to match
                return;
            }
            // Passing the stored draft id makes the next save replace this draft.
            await OpenComposeAsync(stored.Draft, stored.DraftId, null, null);
        }
        catch (Exception error) { Report(error); }
    }

    private async Task DiscardDraftAsync(string draftId)
    {
        if (account is null) return;
        var selected = account;
        try { await Task.Run(() => MailCore.DraftDelete(selected.Id, draftId)); }
        catch (Exception error) { Report(error); }
        // Reloads even when the delete failed, so the list shows what is actually stored.
        await LoadDraftsAsync();
    }

    /// <summary>
    /// Right-click offers the two things that make sense for a saved draft:
    /// writing it on, or throwing it away.
    /// </summary>
    private void DraftRightTapped(object sender, RightTappedRoutedEventArgs args)
    {
        if ((sender as FrameworkElement)?.DataContext is not DraftSummary summary) return;
        // Marked handled so the right-tap does not also reach the list behind the row.
        args.Handled = true;
        new MenuFlyout
        {
            Items =
            {
                Command("Go on writing", () => _ = ResumeDraftAsync(summary)),
                Command("Discard", () => _ = DiscardDraftAsync(summary.DraftId)),
            },
        }.ShowAt(DraftList, new FlyoutShowOptions { Position = args.GetPosition(DraftList) });
    }

    /// <summary>Reads the cache first, then asks the server for what is new.</summary>
    private async Task OpenFolderAsync()
    {
        if (account is null || folder is null)
        {
            return;
        }

        var selectedAccount = account;
        var selectedFolder = folder;
        var issued = listGeneration;
        // A newly opened folder starts with paging allowed and no known start. A sync that lands
        // later can then restore paging.
        canLoadOlder = true;
        reachedStart = false;

        try
        {
            // The cache is read first so the list fills at once, before the network is touched.
            var cached = await Task.Run(() => MailCore.CachedMessages(selectedAccount.Id, selectedFolder.Path, settings.MessageLimit, null, null));
            Show(cached, issued);
        }
        catch (Exception error)
        {
            if (issued == listGeneration)
            {
                Report(error);
            }
        }

        await SyncAsync();
    }

    /// <summary>
    /// Pulls new messages from the server and refreshes counts and the list.
    /// Several callers can overlap, so the progress indicator stays until the
    /// last of them has finished.
    /// </summary>
    private async Task SyncAsync()
    {
        if (account is null || folder is null)
        {
            return;
        }

        var selectedAccount = account;
        var selectedFolder = folder;
        var issued = listGeneration;
        Say($"{Syncing} {selectedFolder.Name}…");
        syncing = true;
        syncsRunning++;
        SyncProgress.Visibility = Visibility.Visible;
        UpdateEmptyState();

        try
        {
            var report = await Task.Run(() => MailCore.Sync(selectedAccount.Id, selectedFolder.Path, settings.MessageLimit));

            // Status and paging are touched only when the merge was accepted for this generation.
            if (Merge(report.Messages, issued))
            {
                Say(string.Empty);
                canLoadOlder = !reachedStart;
            }
            AnnounceWoken(report);
            AnnounceRules(report);
            AnnounceAddressBooks(report);
            GoOnline();
            await RefreshFolderCountsAsync(selectedAccount);
            await RefreshOutboxAsync();
        }
        catch (MailCoreException error) when (error.IsOffline)
        {
            if (issued == listGeneration)
            {
                GoOffline();
            }
        }
        catch (Exception error)
        {
            if (issued == listGeneration)
            {
                Report(error);
            }
        }
        finally
        {
            // Hides only once every sync in flight has finished, so an
            // earlier call completing does not make a still-running one
            // look idle.
            syncsRunning--;
            if (syncsRunning == 0)
            {
                syncing = false;
                SyncProgress.Visibility = Visibility.Collapsed;
                // The status is cleared only if it still holds the syncing text, so a message said
                // meanwhile survives.
                if (Status.Text.StartsWith(Syncing, StringComparison.Ordinal))
                {
                    Say(string.Empty);
                }
                UpdateEmptyState();
            }
        }

        // Watching resumes even after a failed or offline sync, unless another list has opened
        // since.
        if (issued == listGeneration)
        {
            StartWatching();
        }
    }

    /// <summary>
    /// Syncs the inbox of every account in turn, in the background, so unread
    /// counts and new-mail notices stay current. The open inbox is skipped
    /// while it is already being watched.
    /// </summary>
    private async Task SyncAllInboxesAsync()
    {
        // Several triggers can be in flight at once; without this gate two of
        // them would open their own connection per mailbox at the same time.
        if (syncingAll)
        {
            return;
        }
        syncingAll = true;

        try
        {
            foreach (var entry in accounts)
            {
                var boxes = await Task.Run(() => SafeFolders(entry.Id));
                // Accounts without an inbox role are skipped.
                var inbox = boxes.FirstOrDefault(item => item.Role == "Inbox");
                if (inbox is null)
                {
                    continue;
                }
                // The open inbox is skipped only while it is being watched. Otherwise it is synced
                // here like the rest.
                if (watch is not null && account?.Id == entry.Id && folder?.Path == inbox.Path)
                {
                    continue;
                }

                try
                {
                    // The generation is taken before the sync so a merge into a list replaced
                    // meanwhile is refused.
                    var issued = listGeneration;
                    var report = await Task.Run(() => MailCore.Sync(entry.Id, inbox.Path, settings.MessageLimit));
                    // Worked out after the await, because the user may have moved to or away from
                    // this inbox during the sync.
                    var here = account?.Id == entry.Id && folder?.Path == inbox.Path;
                    if (here)
                    {
                        Merge(report.Messages, issued);
                    }
                    if (account?.Id == entry.Id)
                    {
                        await RefreshFolderCountsAsync(entry);
                    }
                    AnnounceNewMail(entry, inbox, report, here);
                    AnnounceWoken(report);
                }
                catch (MailCoreException error) when (error.IsOffline)
                {
                    // Going offline on one account does not stop the loop, so the remaining
                    // accounts are still tried.
                    GoOffline();
                }
                catch (MailCoreException error) when (error.IsAuthenticationFailure)
                {
                    Report(error);
                }
                catch (Exception)
                {
                    // One broken inbox does not need to stop the rest.
                }
            }
        }
        finally
        {
            syncingAll = false;
        }
        await UpdateBadgeAsync();
        if (unified is not null)
            await OpenUnifiedAsync();
    }

    private void AnnounceNewMail(AccountRecord entry, FolderRecord inbox, SyncReport report, bool onScreen)
    {
        // Nothing is announced for a rebuilt cache, for no new mail, or for an inbox already on
        // screen.
        if (report.NewMessages < 1 || report.Rebuilt || onScreen)
        {
            return;
        }
        // The newest unseen message in the report supplies the notice text.
        var latest = report.Messages.Where(message => !message.Seen).OrderByDescending(message => message.Timestamp).FirstOrDefault();
        // The sender falls back from display name to sender address, then to the account's own
        // address. Because ?: binds looser than ??, a null latest lands on the account address.
        var who = latest is not null && latest.Sender.Trim().Length > 0 ? latest.Sender : latest?.SenderEmail ?? entry.Email;
        var what = latest is not null && latest.Subject.Trim().Length > 0 ? latest.Subject : "(no subject)";
        // One new message reads "New message" with "sender: subject". Three read "3 new messages"
        // with the sender alone.
        Notices.Show(
            report.NewMessages == 1 ? "New message" : $"{report.NewMessages} new messages",
            report.NewMessages == 1 ? $"{who}: {what}" : who,
            entry.Id,
            inbox.Path);
    }

    // Selection and opening

    private void MessageChanged(object sender, SelectionChangedEventArgs args)
    {
        // Selection changes raised while the list is being rebuilt are ignored, so they neither
        // reopen the reader nor cancel a pending mark.
        if (rebuilding)
        {
            return;
        }
        UpdateBulkCommands();
        // Several rows at once is a bulk selection, not something to read.
        if (MessageList.SelectedItems.Count > 1)
        {
            markReadDelay?.Cancel();
            return;
        }
        var selectedConversation = MessageList.SelectedItem as Conversation;
        if (selectedConversation is null)
        {
            markReadDelay?.Cancel();
            return;
        }
        // Unified folders, searches and hits from other mailboxes have no single open account or
        // folder, so their rows open through a separate path.
        if (AcrossAccounts(selectedConversation.Messages))
        {
            // Reselecting the conversation already shown keeps its panes and any pending mark-read
            // timer.
            if (openConversation?.Id == selectedConversation.Id && panes.Count > 0)
            {
                return;
            }
            OpenUnifiedConversation(selectedConversation);
            return;
        }
        if (account is not { } selectedAccount || folder is not { } selectedFolder)
        {
            markReadDelay?.Cancel();
            return;
        }
        if (openConversation?.Id == selectedConversation.Id && panes.Count > 0)
        {
            return;
        }
        OpenConversation(selectedConversation, selectedAccount, selectedFolder);
    }

    // Reading pane

    /// <summary>
    /// Fills the reader with one pane per message in the thread.
    /// </summary>
    private void OpenConversation(Conversation conversation, AccountRecord selectedAccount, FolderRecord selectedFolder)
    {
        markReadDelay?.Cancel();
        ClearPanes();
        openConversation = conversation;
        ReaderEmpty.Visibility = Visibility.Collapsed;
        ReaderContent.Visibility = Visibility.Visible;
        // This button is junk one way and not-junk the other; say which.
        JunkButton.Label = InJunk ? "Not junk" : "Junk";

        Subject.Text = conversation.Subject;
        ToolTipService.SetToolTip(Subject, conversation.Subject);
        ThreadSummary.Text = conversation.Count == 1
            ? conversation.Latest.Display
            : $"{conversation.Count} messages · {conversation.Latest.Display}";

        foreach (var message in conversation.Messages)
        {
            var pane = new MessagePane(this, selectedAccount, selectedFolder, message);
            panes.Add(pane);
            ThreadPanel.Children.Add(pane.View);
        }

        // Whatever has not been read yet is what the user came for — anchor
        // there rather than at the top.
        var focus = conversation.Messages.LastOrDefault(message => !message.Seen) ?? conversation.Latest;
        // Falls back to the last pane if no pane carries the focus message's uid.
        var target = panes.FirstOrDefault(pane => pane.Uid == focus.Uid) ?? panes[^1];
        FocusPane(target);
        target.Open();
    }

    /// <summary>
    /// Scrolls the reading pane by <paramref name="delta"/> — negative is
    /// down, the way a trackpad reports it — and reports whether it had
    /// anywhere to go. False when the thread already fits on one screen.
    /// </summary>
    internal bool ScrollThread(int delta)
    {
        // Zero scrollable height means the thread fits on screen, so there is nothing to scroll.
        if (ThreadScroller.ScrollableHeight <= 0)
        {
            return false;
        }
        // Delta is subtracted, so a negative delta scrolls down: offset 100 with delta -40 goes to
        // 140.
        return ThreadScroller.ChangeView(null, ThreadScroller.VerticalOffset - delta, null, disableAnimation: true);
    }

    /// <summary>Makes a pane the one being read.</summary>
    internal void FocusPane(MessagePane pane)
    {
        focused = pane;
        openMessage = pane.Item;
        currentBody = pane.Body;
        UpdateReaderCommands();
    }

    /// <summary>Called by a pane once its body is known. Only the focused
    /// pane is heard, and only then is its message scheduled to be marked
    /// as read.</summary>
    internal void PaneLoaded(MessagePane pane)
    {
        // Panes that are not focused may finish loading later. Ignoring them keeps them from
        // replacing the open message or getting marked read.
        if (!ReferenceEquals(focused, pane))
        {
            return;
        }
        openMessage = pane.Item;
        currentBody = pane.Body;
        // A row whose mailbox cannot be resolved is never marked read.
        if (HomeOf(pane.Item) is { } home)
        {
            ScheduleMarkRead(pane.Item, home.Item1, home.Item2);
        }
    }

    /// <summary>
    /// Releases every open pane and forgets what was being read.
    /// </summary>
    private void ClearPanes()
    {
        foreach (var pane in panes)
        {
            pane.Release();
        }
        panes.Clear();
        ThreadPanel.Children.Clear();
        focused = null;
        openConversation = null;
        openMessage = null;
        currentBody = null;
    }

    /// <summary>Empties the reader and shows its placeholder.</summary>
    private void ClearReader()
    {
        markReadDelay?.Cancel();
        ClearPanes();
        ReaderContent.Visibility = Visibility.Collapsed;
        ReaderEmpty.Visibility = Visibility.Visible;
        Subject.Text = string.Empty;
        ThreadSummary.Text = string.Empty;
    }

    // MARK: Mark as read
    /// <summary>
    /// Schedules marking an unread message as read once the reader has been on
    /// it for the configured delay — "instantly" when the delay is zero. Takes
    /// the mailbox it was opened from, not just the message's own row, because
    /// virtual folders (search, Unified) have no single mailbox and each
    /// conversation carries its own.
    /// </summary>
    private void ScheduleMarkRead(MailItem item, AccountRecord selectedAccount, FolderRecord selectedFolder)
    {
        // A null delay setting turns automatic marking off, and already-read messages need
        // nothing.
        if (item.Seen || settings.MarkReadAfter is not { } delay)
        {
            return;
        }
        // Only the most recently focused message may be marked. Any earlier pending mark is
        // cancelled first.
        markReadDelay?.Cancel();
        var cancellation = new CancellationTokenSource();
        markReadDelay = cancellation;
        _ = Task.Run(async () =>
        {
            var marked = false;
            try
            {
                // A zero delay marks immediately, with no wait.
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, cancellation.Token);
                }
                MailCore.SetFlag(selectedAccount.Id, selectedFolder.Path, item.Uid, MailCore.SeenFlag, true);
                marked = true;
            }
            catch (Exception)
            {
                // Left unread.
            }
            DispatcherQueue.TryEnqueue(() =>
            {
                // The local row and counts change only if the flag call succeeded; moving on while
                // it ran cancels nothing, as the server has already marked it.
                if (marked)
                {
                    ApplyFlagLocally(item, MailCore.SeenFlag, true);
                    _ = RefreshFolderCountsAsync(selectedAccount);
                }
                // A newer schedule may have replaced the field already. Only this schedule's own
                // source is cleared, then disposed here on the UI thread after its last use.
                if (ReferenceEquals(markReadDelay, cancellation))
                {
                    markReadDelay = null;
                }
                cancellation.Dispose();
            });
        });
    }

    // MARK: Mailboxes
    /// <summary>The mailbox that is open right now.</summary>
    internal FolderRecord? OpenMailbox => folder;
    /// <summary>Every signed-in account, for the compose picker.</summary>
    internal IReadOnlyList<AccountRecord> KnownAccounts => accounts;
    /// <summary>Reloads the open folder after mail rules have run.</summary>
    internal void RulesRan()
    {
        _ = OpenFolderAsync();
    }
    /// <summary>Composes a message to one contact.</summary>
    internal void ComposeTo(ContactRecord contact)
    {
        if (account is not null && contact.PrimaryEmail is { Length: > 0 } email)
        {
            // Starts a fresh draft with the contact as its only recipient and no saved-draft link.
            _ = OpenComposeAsync(DraftRecord.Empty() with { To = [new RecipientRecord(email, contact.Who)] }, null, null, null);
        }
    }
    /// <summary>The unified slots and the saved searches. A failure here
    /// leaves that navigation group empty rather than showing a dialog.</summary>
    private async Task LoadSidebarExtrasAsync()
    {
        try
        {
            // Each group fails on its own, so a broken saved-search list still leaves the unified
            // slots.
            unifiedFolders = await Task.Run(MailCore.UnifiedFolders);
        }
        catch (Exception)
        {
            unifiedFolders = [];
        }
        try
        {
            savedSearches = await Task.Run(MailCore.SearchList);
        }
        catch (Exception)
        {
            savedSearches = [];
        }
    }
    /// <summary>The Unified group above the account sections. Hidden below
    /// two accounts, where one account's folders already <i>are</i> the
    /// unified ones.</summary>
    private void DrawUnified()
    {
        // Draws nothing with fewer than two accounts or no slots, and then adds no separator
        // either.
        if (accounts.Count < 2 || unifiedFolders.Count == 0)
        {
            return;
        }
        foreach (var slot in unifiedFolders)
        {
            var row = new NavigationViewItem
            {
                Content = slot.Name,
                Tag = slot,
                Icon = new FontIcon { Glyph = Unified.Glyph(slot.Role) },
                InfoBadge = Badge(slot.Unread),
            };
            AutomationProperties.SetName(row, $"{slot.Name}, {slot.Breakdown}");
            ToolTipService.SetToolTip(row, slot.Breakdown);
            Folders.MenuItems.Add(row);
        }
        Folders.MenuItems.Add(new NavigationViewItemSeparator());
    }
    /// <summary>The saved searches, below the account sections.</summary>
    private void DrawSavedSearches()
    {
        if (savedSearches.Count == 0)
        {
            return;
        }
        Folders.MenuItems.Add(new NavigationViewItemSeparator());
        foreach (var search in savedSearches)
        {
            var row = new NavigationViewItem
            {
                Content = search.Title,
                Tag = search,
                Icon = new FontIcon { Glyph = "\uE721" },
            };
            AutomationProperties.SetName(row, $"Saved search {search.Title}: {search.Query}");
            ToolTipService.SetToolTip(row, search.Query);
            row.RightTapped += (sender, args) =>
            {
                args.Handled = true;
                new MenuFlyout
                {
                    Items =
                    {
                        Command("Remove this search", () => _ = ForgetSearchAsync(search)),
                    },
                }.ShowAt(sender as FrameworkElement, args.GetPosition(sender as UIElement));
            };
            Folders.MenuItems.Add(row);
        }
    }
    /// <returns>False when the row is an ordinary folder, which keeps the
    /// selection handler's own path.</returns>
    private bool SelectedSomethingVirtual(NavigationViewItem item)
    {
        if (item.Tag is UnifiedFolder slot)
        {
            OpenUnified(slot);
            return true;
        }
        if (item.Tag is SavedSearch search)
        {
            _ = OpenSavedSearchAsync(search);
            return true;
        }
        return false;
    }
    // MARK: Unified folders — the role across every account, read locally.
    private void OpenUnified(UnifiedFolder chosen)
    {
        // Clearing the open search and folder routes selection through the unified path. It also
        // makes folder loads still in flight return early.
        unified = chosen;
        openSearch = null;
        folder = null;
        StopWatching();
        ShowPane(ListPane.Mail);
        Settle();
        listGeneration++;
        FolderTitle.Text = chosen.Name;
        ClearSearch();
        ClearReader();
        labelFilter = null;
        ShowLabelFilter();
        searchScope = Find.Everywhere;
        BuildSearchTools();
        SearchBox.PlaceholderText = "Search everything";
        _ = OpenUnifiedAsync();
    }
    private async Task OpenUnifiedAsync()
    {
        if (unified is not { } slot)
        {
            return;
        }
        var issued = listGeneration;
        var role = Unified.RoleOf(slot);
        // No older page is asked for until the first is in; one short of the limit is all there is.
        canLoadOlder = false;
        reachedStart = true;
        try
        {
            var items = await Task.Run(() => MailCore.CachedAcross(role, settings.MessageLimit, null, null, null, null));
            if (issued != listGeneration)
            {
                return;
            }
            messages = items;
            reachedStart = items.Count < settings.MessageLimit;
            canLoadOlder = !reachedStart;
            RebuildConversations();
            await RegroupUnifiedAsync(issued, role);
        }
        catch (Exception error)
        {
            if (issued == listGeneration)
            {
                Report(error);
            }
        }
    }
    /// <summary>
    /// Re-reads the merged folder by conversation. Runs off the main thread
    /// and discards its result when another folder has been chosen since —
    /// two slow reads must never meet on the same list.
    /// </summary>
    private async Task RegroupUnifiedAsync(int issued, string role)
    {
        // With threading off or nothing listed, any earlier thread registry is dropped so stale
        // groups are not applied.
        if (!settings.Threading || messages.Count == 0)
        {
            threads = [];
            threadKey = string.Empty;
            return;
        }
        try
        {
            // Threads are asked for as many messages as the list holds.
            var registry = await Task.Run(() => MailCore.ThreadsAcross(role, (uint)messages.Count));
            if (issued != listGeneration)
            {
                return;
            }
            threads = registry;
            // The key ties the registry to this role, so it is not reused for another list.
            threadKey = UnifiedKey(role);
            RebuildConversations();
        }
        catch (Exception)
        {
            // Plain rows remain the best answer.
        }
    }
    /// <summary>
    /// Which mailbox a row belongs to — its own account and folder when it
    /// carries them, otherwise wherever we are. Virtual folders show rows
    /// from anywhere, and every action on one must reach the server it came
    /// from, not the one that happens to be open.
    /// </summary>
    private (AccountRecord, FolderRecord)? HomeOf(MailItem row)
    {
        if (string.IsNullOrEmpty(row.AccountId))
        {
            // Rows without an account id belong to the open mailbox. If none is open, the row has
            // no home.
            return (account, folder) is ({ } openAccount, { } openFolder) ? (openAccount, openFolder) : null;
        }
        var owner = accounts.FirstOrDefault(entry => entry.Id == row.AccountId);
        if (owner is null)
        {
            return null;
        }
        var path = row.Folder ?? string.Empty;
        var box = MailboxesOf(row.AccountId).FirstOrDefault(entry => entry.Path == path)
            ?? new FolderRecord(path, path, null, OtherRole, true, 0, 0, true);
        return (owner, box);
    }
    /// <summary>
    /// Mailboxes for whichever account a row came from, cached per account:
    /// replies sent from a virtual folder need them on every selection.
    /// </summary>
    private List<FolderRecord> MailboxesOf(string accountId)
    {
        // The open account's loaded folder list is reused rather than cached a second time.
        if (account?.Id == accountId && folders.Count > 0)
        {
            return folders;
        }
        if (mailboxesByAccount.TryGetValue(accountId, out var cached))
        {
            return cached;
        }
        // A fetched list, even an empty one, is kept until ForgetMailboxes clears the cache.
        var fetched = SafeFolders(accountId);
        mailboxesByAccount[accountId] = fetched;
        return fetched;
    }
    /// <summary>Drops the per-account mailbox cache.</summary>
    internal void ForgetMailboxes()
    {
        mailboxesByAccount.Clear();
    }
}
#pragma warning restore CA1416
