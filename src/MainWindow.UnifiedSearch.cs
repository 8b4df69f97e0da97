/*
 * Lets the main window act on messages from several accounts at once, run and keep searches, and
 * open the contacts, keys and rules dialogs. Bulk actions change the list on screen first, then
 * send the work through AcrossAsync, which splits the selection by account and folder, runs each
 * part on a worker thread and adds up applied, queued and failed counts for Counted to phrase.
 * Searches save listGeneration before awaiting and check it, with the query, afterwards, so an
 * answer for a list or question since replaced is dropped. Dialogs set dialogOpen around their
 * display so the shortcuts do not open a second one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Nail.WinUI;

/// <summary>
/// The main Nail window.
/// </summary>
public sealed partial class MainWindow : Window
{
    void OpenUnifiedConversation(Conversation conversation)
    {
        // The pending mark-read delay is cancelled before the panes are cleared and
        // openConversation is replaced.
        markReadDelay?.Cancel();
        ClearPanes();
        openConversation = conversation;

        ReaderEmpty.Visibility = Visibility.Collapsed;
        ReaderContent.Visibility = Visibility.Visible;
        JunkButton.Label = InJunk ? "Not junk" : "Junk";
        Subject.Text = conversation.Subject;
        ToolTipService.SetToolTip(Subject, conversation.Subject);

        // With no thread record, spread is empty and the summary falls back to the latest message:
        // Count 1 shows only Latest.Display, and Count 3 shows "3 messages · " followed by
        // Latest.Display.
        ThreadRecord? thread = threads.Find(t => t.ThreadId == conversation.Id);
        string spread = thread is null ? string.Empty : Unified.Spread(thread);
        ThreadSummary.Text = spread.Length > 0
            ? $"{conversation.Count} messages · {spread}"
            : conversation.Count == 1
                ? conversation.Latest.Display
                : $"{conversation.Count} messages · {conversation.Latest.Display}";

        foreach (MailItem message in conversation.Messages)
        {
            // A message whose account or folder cannot be resolved gets no pane, so there can be
            // fewer panes than messages.
            if (HomeOf(message) is not (var owner, var inFolder)) continue;

            var pane = new MessagePane(this, owner, inFolder, message);
            panes.Add(pane);
            ThreadPanel.Children.Add(pane.View);
        }

        // With no panes the reader stays visible, showing the subject and summary but no message
        // opened.
        if (panes.Count == 0) return;

        // The last unseen message wins, otherwise the latest: for A seen, B unseen, C unseen, C is
        // chosen.
        MailItem wanted = conversation.Messages.LastOrDefault(message => !message.Seen)
            ?? conversation.Latest;
        // Panes are matched by Uid alone, and when none matches, the last pane added is opened.
        MessagePane chosen = panes.FirstOrDefault(pane => pane.Uid == wanted.Uid) ?? panes[^1];
        FocusPane(chosen);
        chosen.Open();
    }

    async Task ReplyAsync(bool all)
    {
        if (Selected() is not { } message || HomeOf(message) is not (var owner, var inFolder)) return;
        try
        {
            // The draft is built on a worker thread; all picks reply-all, and the original message
            // and its folder go to the compose window along with the draft.
            DraftRecord draft = await Task.Run(() => MailCore.ReplyDraft(owner.Id, inFolder.Path, message.Uid, all));
            OpenComposeFrom(owner, draft, message, inFolder);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    async Task ForwardAcrossAsync()
    {
        if (Selected() is not { } message || HomeOf(message) is not (var owner, var inFolder)) return;
        try
        {
            DraftRecord draft = await Task.Run(
                () => MailCore.ForwardDraft(owner.Id, inFolder.Path, message.Uid, true));
            // Unlike a reply, a forward hands no original message or folder to the compose window.
            OpenComposeFrom(owner, draft, null, null);
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    // MARK: - Across accounts

    /// <summary>
    /// True in the unified view or a search, and otherwise when any chosen message comes
    /// from another account. A whole account feed carries `FromAnotherAccount` on nothing,
    /// so it stays on the plain path.
    /// </summary>
    bool AcrossAccounts(IReadOnlyList<MailItem> chosen) =>
        unified != null || openSearch != null || chosen.Any(message => message.FromAnotherAccount);

    async Task UnifiedFlagAsync(IReadOnlyList<MailItem> chosen, string flag, bool on)
    {
        // The flag is shown at once; when any message fails, the unified list is reloaded so the
        // screen matches what the server actually holds.
        ApplyFlagLocally(chosen, flag, on);
        var (applied, queued, failed) = await AcrossAsync(chosen,
            (id, path, group) => MailCore.SetFlags(id, path, group, flag, on));
        if (failed > 0) await OpenUnifiedAsync();
        Announce(Counted(Verb(flag, on), applied, queued, failed));
    }

    async Task UnifiedMoveToRoleAsync(IReadOnlyList<MailItem> chosen, string role)
    {
        // The lambda below runs on a worker thread once per account group. It throws when that
        // account has no selectable mailbox with the role, or when the messages already sit in it,
        // and AcrossAsync then counts the whole group as failed.
        RemoveLocally(chosen);
        var (applied, queued, failed) = await AcrossAsync(chosen, (id, path, group) =>
        {
            var destination = MailboxesOf(id).FirstOrDefault(entry => entry.Role == role && entry.Selectable)
                ?? throw new MailCoreException("invalid", "that account has no " + role.ToLowerInvariant() + " mailbox", null);
            if (destination.Path == path)
                throw new MailCoreException("invalid", "that account has no " + role.ToLowerInvariant() + " mailbox", null);
            return MailCore.MoveMany(id, path, destination.Path, group);
        });

        // "Archive" reads as "archived"; any other role reads as, say, "moved to Junk". The list
        // is reloaded whether or not anything failed.
        Announce(Counted(role == "Archive" ? "archived" : "moved to " + role, applied, queued, failed));
        await OpenUnifiedAsync();
    }

    async Task UnifiedDeleteAsync(IReadOnlyList<MailItem> chosen)
    {
        // The messages leave the list before the server is asked, and the reload below restores
        // whatever did not go.
        RemoveLocally(chosen);
        var (applied, queued, failed) = await AcrossAsync(chosen,
            (id, path, group) => MailCore.DeleteMany(id, path, group));
        Announce(Counted("deleted", applied, queued, failed));
        await OpenUnifiedAsync();
    }

    async Task UnifiedJunkAsync(IReadOnlyList<MailItem> chosen, bool junk)
    {
        RemoveLocally(chosen);
        var (applied, queued, failed) = await AcrossAsync(chosen,
            (id, path, group) => MailCore.JunkMark(id, path, group, junk));
        Announce(Counted(junk ? "marked as junk" : "marked as not junk", applied, queued, failed));
        await OpenUnifiedAsync();
    }

    /// <summary>
    /// Applies `work` to each account's part of the selection, off the UI thread, in turn,
    /// gathering the three outcomes. A group with no account or no mailbox counts as failed.
    /// </summary>
    async Task<(int Applied, int Queued, int Failed)> AcrossAsync(
        IReadOnlyList<MailItem> chosen, Func<string, string, IReadOnlyList<uint>, BulkReport> work)
    {
        // The current account id and folder path are passed as fallbacks, empty when there is
        // none; a group left with an empty id or path fails without being tried.
        List<(string, string, List<uint>)> grouped =
            Unified.ByAccount(chosen, account?.Id ?? string.Empty, folder?.Path ?? string.Empty);

        int applied = 0;
        int queued = 0;
        int failed = 0;

        // Groups run one after another, each awaited before the next starts.
        foreach ((string accountId, string path, List<uint> uids) in grouped)
        {
            if (accountId.Length == 0 || path.Length == 0)
            {
                failed += uids.Count;
                continue;
            }

            try
            {
                BulkReport report = await Task.Run(() => work(accountId, path, uids));
                applied += report.Applied.Count;
                queued += report.Queued.Count;
                failed += report.Failed.Count;
                // Filed is told whether this group left anything queued for the network.
                Filed(report.Queued.Count > 0);
            }
            catch (Exception error)
            {
                // A thrown error counts every uid in the group as failed, whatever the call
                // managed before it threw.
                failed += uids.Count;
                Report(error);
            }
        }

        // The badge is refreshed once, after all groups are done.
        await UpdateBadgeAsync();
        return (applied, queued, failed);
    }

    /// <summary>
    /// Names what a bulk action did, including what it could not do, in plain words.
    /// </summary>
    static string Counted(string verb, int applied, int queued, int failed)
    {
        var parts = new List<string>();
        // For verb "deleted" with 3 applied, 1 queued and 2 failed, this gives "3 deleted, 1
        // waiting for the network, 2 could not be"; with all three at zero it gives "Nothing
        // deleted".
        if (applied > 0) parts.Add($"{applied} {verb}");
        if (queued > 0) parts.Add(queued == 1 ? "1 waiting for the network" : $"{queued} waiting for the network");
        if (failed > 0) parts.Add(failed == 1 ? "1 could not be" : $"{failed} could not be");
        if (parts.Count == 0) return "Nothing " + verb;
        return string.Join(", ", parts);
    }

    // MARK: - Finding

    // MARK: Building the search and its options

    /// <summary>
    /// The picker and the Add a filter menu. Rebuilt together, because which
    /// scopes are offered depends on where this search started.
    /// </summary>
    void BuildSearchTools()
    {
        StackPanel host = SearchTools;
        // Clearing first lets the tools be rebuilt without stacking a second set of buttons.
        host.Children.Clear();

        // Where to search is a choice, not a toggle, so it is a button that names
        // the choice in force. Switching it re-runs the question.
        var scope = new DropDownButton { Content = Find.ScopeLabel(searchScope) };
        AutomationProperties.SetName(scope, "Where to search");
        MenuFlyout scopeMenu = new();
        foreach ((string value, string label) in Find.Scopes)
        {
            scopeMenu.Items.Add(Command(label, () =>
            {
                searchScope = value;
                scope.Content = Find.ScopeLabel(value);
                // A scope change with an empty query only relabels the button; no search is run.
                if (filter.Length > 0) _ = SearchScopedAsync(filter);
            }));
        }

        scope.Flyout = scopeMenu;
        host.Children.Add(scope);

        // Every operator the grammar reads, grouped as the help groups them. Each
        // item writes the operator's own spelling into the box.
        var add = new DropDownButton { Content = "Add a filter" };
        AutomationProperties.SetName(add, "Add a search filter");
        MenuFlyout addMenu = new();
        foreach ((string title, IReadOnlyList<Find.Operator> items) in Find.Menu)
        {
            MenuFlyoutSubItem group = new() { Text = title };
            foreach (Find.Operator term in items)
            {
                MenuFlyoutItem entry = new() { Text = term.Label };
                ToolTipService.SetToolTip(entry, term.Explains);
                entry.Click += (_, _) =>
                {
                    // An operator that still needs a value waits for it to be typed; one
                    // that is complete runs the search at once.
                    SearchBox.Text = Find.With(SearchBox.Text ?? string.Empty, term.Sample);
                    SearchBox.Focus(FocusState.Programmatic);
                    if (!term.NeedsValue)
                    {
                        // The filter is taken from the trimmed box text after the operator was
                        // written into it, so the search runs on what the box now shows.
                        filter = SearchBox.Text.Trim();
                        _ = SearchScopedAsync(filter);
                    }
                };
                group.Items.Add(entry);
            }
            addMenu.Items.Add(group);
        }

        add.Flyout = addMenu;
        host.Children.Add(add);

        // Keep the current search in the sidebar.
        var save = new Button { Content = "Save this search" };
        AutomationProperties.SetName(save, "Keep this search in the sidebar");
        // The returned task is discarded, so SaveSearchAsync has to deal with its own errors.
        save.Click += (_, _) => _ = SaveSearchAsync();
        host.Children.Add(save);
    }

    // MARK: Chips

    /// <summary>
    /// The current query, broken into its filters. The text box remains the way to write
    /// one; a chip only takes its filter out again.
    /// </summary>
    void DrawSearchChips()
    {
        SearchChips.Children.Clear();
        // Chips are drawn from the current filter, not from the box text, which may hold edits not
        // yet searched.
        List<Find.Token> tokens = Find.Tokenise(filter);
        SearchChips.Visibility = tokens.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        for (int index = 0; index < tokens.Count; index++)
        {
            Find.Token token = tokens[index];
            if (token.IsPunctuation)
            {
                // Punctuation tokens appear as dimmed text and can't be removed on their own.
                SearchChips.Children.Add(new TextBlock
                {
                    Text = token.Text,
                    Opacity = 0.6,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                continue;
            }

            // The index is copied so each click handler keeps its own chip's position rather than
            // the loop's last value.
            int position = index;
            var chip = new Button();
            StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(new TextBlock { Text = token.Label });
            content.Children.Add(new FontIcon { Glyph = "\uE711", FontSize = 10 });
            chip.Content = content;
            chip.Padding = new Thickness(10, 2, 8, 2);
            chip.CornerRadius = new CornerRadius(10);
            AutomationProperties.SetName(chip, "Remove " + token.Label + " from this search");
            // Removal edits the query text rather than a parsed structure, so what is left
            // behind is exactly what the user typed around the chip.
            chip.Click += (_, _) =>
            {
                // The filter is tokenised again at click time and the token at the saved position
                // is removed; this lines up because SearchScopedAsync redraws the chips every time
                // it runs.
                SearchBox.Text = Find.Without(Find.Tokenise(filter), position);
                filter = SearchBox.Text.Trim();
                // Removing the last filter clears the search and rebuilds the conversations
                // instead of running an empty query.
                if (filter.Length == 0)
                {
                    ClearSearch();
                    RebuildConversations();
                }
                else
                    _ = SearchScopedAsync(filter);
            };
            SearchChips.Children.Add(chip);
        }
    }

    // MARK: Running the question by where it is allowed to go

    /// <summary>
    /// Runs the query within the chosen scope. When part of it was searched on this PC
    /// rather than on the server, that is said, every time.
    /// </summary>
    async Task SearchScopedAsync(string query)
    {
        // Searches run only while the mail list is shown and the query is not empty.
        if (listShown != ListPane.Mail || query.Length == 0) return;

        // The generation is taken before awaiting; opening another list or saved search raises it,
        // and the checks below then drop this answer.
        int issued = listGeneration;
        // An open saved search narrows by its own account and mailboxes, as it was opened.
        var (accountId, path) = Find.Narrow(searchScope, openSearch?.AccountId ?? account?.Id, folder?.Path);
        DrawSearchChips();
        SearchProblem.IsOpen = false;
        Say("Searching…");

        try
        {
            SearchAnswer answer = await Task.Run(() => MailCore.Find(
                query, searchScope, accountId, path, searchScope == Find.ThisFolder ? openSearch?.Folders : null, true));
            // Besides the generation, the answer must belong to the query still in the filter, so
            // an older search finishing late cannot overwrite a newer one.
            if (issued != listGeneration || filter != query) return;

            hits = answer.Messages;
            RebuildConversations();
            Say(answer.Messages.Count == 1 ? "1 result" : $"{answer.Messages.Count} results");

            string? provenance = answer.Provenance;
            // When part of the search ran on this PC, the explanation appears as an informational
            // bar on every such search.
            if (provenance is { Length: > 0 })
            {
                SearchProblem.Severity = InfoBarSeverity.Informational;
                SearchProblem.Title = "Part of this was searched on this PC";
                SearchProblem.Message = provenance;
                SearchProblem.IsOpen = true;
            }
        }
        catch (MailCoreException error) when (error.Kind == "invalid")
        {
            if (issued != listGeneration || filter != query) return;

            // Find.Explain turns the error into plain text and possibly a column; focus goes back
            // to the box only when that column lies within the text now in it.
            var (explained, at) = Find.Explain(query, error.Message);
            SearchProblem.Severity = InfoBarSeverity.Error;
            SearchProblem.Title = "That is not a search Nail can read";
            SearchProblem.Message = explained;
            SearchProblem.IsOpen = true;
            Say(string.Empty);
            if (at is int column && column <= (SearchBox.Text ?? string.Empty).Length)
                SearchBox.Focus(FocusState.Programmatic);
        }
        catch (MailCoreException error) when (error.IsOffline)
        {
            // An offline failure sends the window offline, and only when the search is still
            // current.
            if (issued == listGeneration && filter == query)
            {
                Say(string.Empty);
                GoOffline();
            }
        }
        catch (Exception error)
        {
            if (issued == listGeneration && filter == query) Report(error);
        }
    }

    // MARK: Keeping a search

    /// <summary>
    /// Opens a kept search in the list pane, where it is searched afresh as a question
    /// rather than as saved results — the account may have had things happen since.
    /// </summary>
    async Task OpenSavedSearchAsync(SavedSearch search)
    {
        // Clearing unified and folder and setting openSearch means AcrossAccounts is true for
        // anything picked from these results.
        openSearch = search;
        unified = null;
        folder = null;

        StopWatching();
        ShowPane(ListPane.Mail);
        Settle();
        // Raising the generation here invalidates any search still in flight for the previous
        // list.
        listGeneration++;
        FolderTitle.Text = search.Title;
        ClearReader();
        ExpandSearch();
        SearchBox.Text = search.Query;
        // The filter and scope are set before BuildSearchTools so the scope button names this
        // search's scope.
        filter = search.Query;
        searchScope = search.Scope;
        BuildSearchTools();

        int issued = listGeneration;
        try
        {
            // No path is passed; the saved search narrows by its own account and folder list.
            SearchAnswer answer = await Task.Run(() => MailCore.Find(
                search.Query, search.Scope, search.AccountId, null, search.Folders, true));
            if (issued != listGeneration) return;

            // The results stand in for both the message list and the hits, and the thread data is
            // emptied because the results come from no single mailbox.
            messages = answer.Messages;
            hits = answer.Messages;
            threads = new List<ThreadRecord>();
            threadKey = string.Empty;
            RebuildConversations();
            Say(answer.Messages.Count == 1 ? "1 result" : $"{answer.Messages.Count} results");
        }
        catch (Exception error)
        {
            if (issued == listGeneration) Report(error);
        }
    }

    async Task ForgetSearchAsync(SavedSearch search)
    {
        try
        {
            // If deleting fails, the error is reported and the sidebar is left unchanged.
            await Task.Run(() => MailCore.SearchDelete(search.Id));
        }
        catch (Exception error)
        {
            Report(error);
            return;
        }

        // The open saved search is cleared only when it is the one removed.
        if (openSearch?.Id == search.Id) openSearch = null;
        await LoadSidebarExtrasAsync();
        ShowFolders();
    }

    async Task AddSenderToContactsAsync(MailItem message, bool everybody)
    {
        if (HomeOf(message) is not (var owner, var inFolder)) return;
        try
        {
            ContactsFromMessage made = await Task.Run(() => MailCore.ContactAddFromMessage(
                owner.Id, inFolder.Path, message.Uid, everybody ? Book.Everybody : Book.Sender, null));
            Announce(made.Describe());
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    // MARK: - Keys and rules

    void ContactsShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The key is marked handled even while a dialog is open, so it is used up without a second
        // dialog opening.
        args.Handled = true;
        if (!dialogOpen) _ = ShowContactsAsync();
    }

    void KeysShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen) _ = ShowKeysAsync();
    }

    void RulesShortcut(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (!dialogOpen) _ = ShowRulesAsync();
    }

    Button ScreenButton(ContentDialog sheet, string label, string name, Func<Task> open)
    {
        var button = new Button { Content = label };
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) =>
        {
            // Only one ContentDialog can be open at a time, so the next screen is stored in
            // afterSettings and this sheet is hidden, not opened on top of it.
            afterSettings = open;
            sheet.Hide();
        };
        return button;
    }

    /// <summary>
    /// The signing and encryption defaults for one account, with a note on
    /// which key it signs with.
    /// </summary>
    async Task<FrameworkElement> EncryptionSectionAsync(AccountRecord owner)
    {
        StackPanel body = new() { Spacing = 10 };
        var signing = new ToggleSwitch { Header = "Sign messages from this account by default" };
        var sealing = new ToggleSwitch { Header = "Encrypt messages from this account by default" };
        var trouble = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = true };

        // The current defaults are read outside the try below, so an error here reaches the caller
        // instead of being shown in the section.
        DraftSecurity defaults = await Task.Run(
            () => ReadOrNew(() => MailCore.AccountSecurityDefaultGet(owner.Id)));
        signing.IsOn = defaults.Sign;
        sealing.IsOn = defaults.Encrypt;

        // Each toggle saves both switches together, so the stored pair always matches what is on
        // screen.
        signing.Toggled += (_, _) => SaveEncryptionDefaults(owner, signing, sealing, trouble);
        sealing.Toggled += (_, _) => SaveEncryptionDefaults(owner, signing, sealing, trouble);

        body.Children.Add(signing);
        body.Children.Add(sealing);
        body.Children.Add(trouble);

        body.Children.Add(new TextBlock
        {
            Text = "The subject line, and who this is to and from, travel in the clear even on an "
                 + "encrypted message. Only the body and its attachments are encrypted.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75
        });

        var state = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        try
        {
            List<KeyInfo> keys = await Task.Run(() => ReadOrNew(() => MailCore.KeyList()));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The current time in Unix seconds goes to Security.Signing with the keys; the first
            // usable key is the one named.
            List<KeyInfo> usable = Security.Signing(keys, owner.Id, now);
            state.Text = usable.Count == 0
                ? "There is no key for " + owner.Email + " yet. Make one under Keys and "
                  + "this account can sign and be written to encrypted."
                : $"Signing as {owner.Email} with {usable[0].Readable}.";
        }
        catch (Exception)
        {
            // Any failure reading keys only changes this note, so the rest of the section still
            // shows.
            state.Text = "The keys on this PC could not be read.";
        }

        body.Children.Add(state);

        return new Expander
        {
            Header = "Signing and encryption",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = body
        };
    }

    async Task ShowKeysAsync()
    {
        // Without a XamlRoot there is nowhere to show the dialog, so nothing happens.
        if (Content.XamlRoot is not { } root) return;
        // The flag is reset in finally so a dialog that throws still lets the shortcuts work
        // again.
        dialogOpen = true;
        try { await new KeyManagerDialog(this, accounts).ShowAsync(root); }
        finally { dialogOpen = false; }
    }

    async Task ShowRulesAsync()
    {
        // Rules belong to an account, so with no current account the user is told to add one and
        // no dialog opens.
        if (Content.XamlRoot is not { } root || account is not { } owner) { Warn("Add an account first."); return; }
        dialogOpen = true;
        try { await new RulesDialog(this, owner, folders).ShowAsync(root); }
        finally { dialogOpen = false; }
    }

    async Task ShowContactsAsync()
    {
        if (Content.XamlRoot is not { } root) return;
        dialogOpen = true;
        try { await new ContactsDialog(this).ShowAsync(root); }
        finally { dialogOpen = false; }
    }

    /// <summary>
    /// Says what the rules did, if anything did. Saying nothing when nothing ran
    /// is what keeps this from being a popup that appears on every refresh.
    /// </summary>
    void AnnounceRules(SyncReport report)
    {
        RuleRunReport? rules = report.Rules;
        // Nothing is said when no rule report came with the sync or the report says it isn't worth
        // saying.
        if (rules is null || !rules.WorthSaying) return;
        Announce(rules.Announce());
    }
}
