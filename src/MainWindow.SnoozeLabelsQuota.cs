using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace Nail.WinUI;

/// Nothing in here touches an IMAP socket. Every call into MailCore that might block runs
/// on a thread pool thread and comes back as an awaited continuation on the UI thread.
public sealed partial class MainWindow : Window
{
    /// <summary>Snooze the chosen messages until the stamped time.</summary>
    private async Task SnoozeAsync(IReadOnlyList<MailItem> chosen, DateTime when)
    {
        // Held in locals because the fields can change while awaiting. The server call and the
        // count refresh must name the same account and folder.
        var selectedAccount = account;
        var selectedFolder = folder;
        if (chosen.Count == 0 || !AcrossAccounts(chosen) && (selectedAccount is null || selectedFolder is null)) return;
        if (when <= DateTime.Now) { Warn("That time has already passed."); return; }

        var uids = chosen.Select(item => item.Uid).ToList();
        // A DateTime that is not UTC is read in the local offset, so the picked wall-clock time
        // becomes the Unix seconds sent.
        long until = new DateTimeOffset(when).ToUnixTimeSeconds();
        // Rows leave the list before the server answers. If the call throws, reopening the folder
        // brings back whatever did not move.
        RemoveLocally(chosen);

        // Rows from other mailboxes (a search, a unified list) are snoozed from where each one is.
        if (AcrossAccounts(chosen))
        {
            var (applied, queued, failed) = await AcrossAsync(chosen, (id, path, group) => MailCore.Snooze(id, path, group, until));
            Announce(Counted(SnoozedTag, applied, queued, failed));
            await OpenUnifiedAsync();
            return;
        }
        BulkReport report;
        try {
            report = await Task.Run(() => MailCore.Snooze(selectedAccount.Id, selectedFolder.Path, uids, until));
        } catch (Exception problem) {
            Report(problem);
            await OpenFolderAsync();
            return;
        }

        // Refused messages are still there, and reopening the folder brings them back.
        if (report.Failed.Count > 0)
            await OpenFolderAsync();
        await RefreshFolderCountsAsync(selectedAccount);
        // A queued snooze counts as away as well as an applied one. The announcement is skipped
        // only when neither happened.
        int away = report.Applied.Count + report.Queued.Count;
        await AfterBulkAsync(report, chosen.Count, SnoozedTag, away == 0);
        if (away > 0)
            Announce(away == 1 ? "Back " + Nearly(when) + "." : $"{away} messages come back {Nearly(when)}.");
    }


    // Rough words for how long away, counted from today rather than from now, so that a late
    // hour does not turn "Friday" into "tomorrow" for anyone arriving past midnight.
    private static string Nearly(DateTime when) => Schedule.Nearly(when, DateTime.Today);

    /// The messages that are waiting out a snoozed time.
    private void OpenSnoozed()
    {
        // With no folder, folder-bound work such as snoozing and the label menus sees nothing
        // open.
        folder = null;
        StopWatching();
        Settle();
        // Bumping the generation makes any folder or snoozed load still in flight drop its result
        // instead of filling this list.
        listGeneration++;
        FolderTitle.Text = "Snoozed";

        ClearSearch();
        ClearReader();
        ShowPane(ListPane.Snoozed);
        Guarded(LoadSnoozedAsync);
    }

    private async Task LoadSnoozedAsync()
    {
        var selected = account;
        if (selected is null) { sleeping.Clear(); return; }

        int issued = listGeneration;
        var found = await Task.Run(() => MailCore.SnoozeList(selected.Id));
        // Another list was opened while the server answered, so this result belongs to a view no
        // longer shown.
        if (issued != listGeneration) return;

        sleeping.Clear();
        foreach (var row in found) sleeping.Add(row);
        UpdateEmptyState();
    }

    private async Task UnsnoozeAsync(SnoozedMessage row)
    {
        var selected = account;
        if (selected is null) return;

        var woken = await Task.Run(() => MailCore.Unsnooze(selected.Id, row.Folder, [row.Uid]));
        // Reloaded before announcing, so the list is right even when nothing came back.
        await LoadSnoozedAsync();
        await RefreshFolderCountsAsync(selected);

        var back = woken.FirstOrDefault();
        // An empty result means the server had nothing waiting under that UID.
        if (back is null) { Warn("That message was not waiting any more."); return; }
        if (back.MovedByHand)
            Announce($"You had already moved “{back.Title}” yourself, so it stayed where you put it.");
        else
            Announce($"“{back.Title}” is back in {back.Folder}.");
    }

    /// Spoken, and raised as a notice, when the server has brought the snoozed mail back.
    private void AnnounceWoken(SyncReport report)
    {
        // Messages the user had already moved are not announced, but they still leave the snoozed
        // list, so that list is reloaded.
        var fresh = report.Woken.FindAll(message => !message.MovedByHand);
        if (fresh.Count == 0) {
            if (report.Woken.Count > 0 && listShown == ListPane.Snoozed)
                Guarded(LoadSnoozedAsync);
            return;
        }

        var first = fresh[0];
        Announce(fresh.Count == 1
            ? $"“{first.Title}” is back in {first.Folder}."
            : $"{fresh.Count} snoozed messages are back.");
        // With several messages, the notice names only the first one's folder.
        Notices.Show(fresh.Count == 1 ? "A snoozed message is back" : $"{fresh.Count} snoozed messages are back",
            fresh.Count == 1 ? first.Title : first.Folder);
        if (listShown == ListPane.Snoozed) Guarded(LoadSnoozedAsync);
    }

    /// Reads where the open folder allows labels, once per folder, quietly. The menus look at
    /// what is remembered rather than asking on every right-click.
    private async Task LoadKeywordsAsync(AccountRecord owner, FolderRecord mailbox)
    {
        // Must be built exactly as KeywordsForHere builds it, or the remembered labels are never
        // found.
        string key = owner.Id + "\n" + mailbox.Path;
        try
        {
            var report = await Task.Run(() => MailCore.Keywords(owner.Id, mailbox.Path));
            // The user moved to another account or folder while this ran. Storing the answer would
            // label the wrong mailbox.
            if (account?.Id != owner.Id || folder?.Path != mailbox.Path) return;
            keywordsHere = report; keywordsFor = key;
        }
        catch (Exception) { /* The menu keeps saying it is reading, and asks again next time. */ }
    }

    private KeywordReport KeywordsForHere() =>
        account is not null && folder is not null && keywordsFor == account.Id + "\n" + folder.Path
            ? keywordsHere : null;

    /// The label menus, typed once. Which one is open decides what it labels: a message on its
    /// own line, or every selected row at once.
    private void LabelMenuOpening(object sender, object args)
    {
        if (sender is not MenuFlyout menu) return;
        menu.Items.Clear();

        // The bulk menu labels the list selection, and every other label menu labels Chosen().
        var chosen = ReferenceEquals(menu, BulkLabelMenu) ? ChosenInList() : Chosen();
        FillLabels(menu.Items, chosen);
    }

    private MenuFlyoutSubItem LabelSubMenu(IReadOnlyList<MailItem> chosen)
    {
        var menu = new MenuFlyoutSubItem { Text = "Label" };
        FillLabels(menu.Items, chosen);
        return menu;
    }

    private void FillLabels(IList<MenuFlyoutItemBase> items, IReadOnlyList<MailItem> chosen)
    {
        if (chosen.Count == 0) { items.Add(new MenuFlyoutItem { Text = "Nothing selected", IsEnabled = false }); return; }

        var here = KeywordsForHere();
        if (here is null) {
            items.Add(new MenuFlyoutItem { Text = "Reading this mailbox's labels…", IsEnabled = false });
            // Not awaited. The open menu keeps the reading text, and the next opening finds the
            // labels.
            if (account is { } owner && folder is { } mailbox) LoadKeywordsAsync(owner, mailbox);
            return;
        }

        foreach (string keyword in here.Labels)
        {
            // Ticked when every selected message carries it already, otherwise untouched.
            bool everywhere = chosen.All(item => item.Labels.Contains(keyword));
            var entry = new ToggleMenuFlyoutItem
            {
                Text = MailText.PrettyKeyword(keyword),
                IsChecked = everywhere,
            };
            // Clicking adds the label to every chosen message unless all carry it, in which case
            // it removes it from all. With 3 chosen and 2 labelled, the item is unticked and adds
            // it to the third.
            entry.Click += (_, _) => Guarded(() => SetLabelsAsync(chosen, keyword, !everywhere));
            items.Add(entry);
        }

        if (here.Labels.Count > 0 && here.AcceptsNew) items.Add(new MenuFlyoutSeparator());
        if (here.AcceptsNew) items.Add(Command("New label…", () => Guarded(() => AskLabelAsync(chosen))));
        else if (here.Labels.Count == 0) items.Add(new MenuFlyoutItem { Text = "This mailbox keeps no labels", IsEnabled = false });
    }

    /// A new label, typed.
    private async Task AskLabelAsync(IReadOnlyList<MailItem> chosen)
    {
        // Only one ContentDialog may be open at a time, so a second request is dropped.
        if (dialogOpen) return;
        var name = new TextBox { Header = "Label", PlaceholderText = "Invoices" };
        var panel = new StackPanel { Spacing = 12, Width = 320 };
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock { Text = "Your server decides which labels it will keep. One it refuses is refused before anything is written, so a label that appears here will still be here after the next sync.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });

        if (await ShowDialogAsync(Dialog("New label", panel, "Add")) != ContentDialogResult.Primary) return;

        string word = name.Text.Trim();
        // Trimmed first, so only inner spaces are replaced. "Paid invoices" becomes
        // "Paid-invoices".
        if (word.Length == 0) return;
        // IMAP keywords cannot contain spaces, so a space becomes the hyphen everyone writes.
        await SetLabelsAsync(chosen, word.Replace(' ', '-'), true);
    }

    /// One message at a time, for callers that label a single row.
    internal Task SetLabelAsync(MailItem item, string keyword, bool on) =>
        Guarded(() => SetLabelsAsync(new[] { item }, keyword, on));

    private async Task SetLabelsAsync(IReadOnlyList<MailItem> chosen, string keyword, bool on)
    {
        await FlagAsync(chosen, keyword, on);
        // Asked again because adding a label can change the list this mailbox keeps.
        if (account is { } owner && folder is { } mailbox) await LoadKeywordsAsync(owner, mailbox);
        RebuildConversations();
    }

    /// The filter chosen in the app bar. Rebuilt from what the mailbox keeps, each time it opens.
    private void LabelFilterOpening(object sender, object args)
    {
        if (sender is not MenuFlyout menu) return;
        menu.Items.Clear();

        var here = KeywordsForHere();
        // Also shown while the labels are still unknown. This menu does not ask the server itself.
        if (here is null || here.Labels.Count == 0) {
            menu.Items.Add(new MenuFlyoutItem { Text = "No labels in this mailbox", IsEnabled = false });
            return;
        }

        foreach (string keyword in here.Labels)
        {
            var entry = new ToggleMenuFlyoutItem
            {
                Text = MailText.PrettyKeyword(keyword),
                IsChecked = labelFilter == keyword,
            };
            entry.Click += (_, _) =>
            {
                // Only one label filters at a time. Clicking the active one clears it.
                labelFilter = labelFilter == keyword ? null : keyword;
                ShowLabelFilter();
                RebuildConversations();
            };
            menu.Items.Add(entry);
        }
    }

    private void ClearLabelFilterClicked(object sender, RoutedEventArgs args)
    {
        labelFilter = null; ShowLabelFilter(); RebuildConversations();
    }

    private void ShowLabelFilter()
    {
        if (labelFilter is { Length: > 0 })
        {
            LabelFilterChip.Content = MailText.PrettyKeyword(labelFilter) + "  ✕";
            LabelFilterChip.Visibility = Visibility.Visible;
        }
        else LabelFilterChip.Visibility = Visibility.Collapsed;
    }

    /// Set by the app-bar toggle.
    private void UnreadOnlyToggled(object sender, RoutedEventArgs args)
    {
        // IsChecked is a nullable bool, and an indeterminate state counts as off.
        unreadOnly = UnreadOnlyToggle.IsChecked == true;
        ShowUnreadOnlyChip();
        RebuildConversations();
    }
    private void ClearUnreadOnlyClicked(object sender, RoutedEventArgs args)
    {
        // The toggle is unchecked too, so chip and toggle always agree.
        unreadOnly = false; UnreadOnlyToggle.IsChecked = false; ShowUnreadOnlyChip(); RebuildConversations();
    }
    private void ShowUnreadOnlyChip() => UnreadOnlyChip.Visibility = unreadOnly ? Visibility.Visible : Visibility.Collapsed;

    /// Asks the server how full the mailbox is, quietly.
    private async Task LoadQuotaAsync(AccountRecord owner)
    {
        QuotaReport found;
        try { found = await Task.Run(() => MailCore.Quota(owner.Id)); }
        catch (Exception) { return; }
        // A reading for an account no longer open is discarded.
        if (account?.Id != owner.Id) return;
        quota = found;
        ShowQuotaWarning();
    }

    // The banner says what the meter shows, in the same words the mailbox info uses.
    private void ShowQuotaWarning()
    {
        var reading = quota;
        // Closed whenever any condition fails, so a banner from an earlier reading goes away.
        if (reading is null || !reading.Supported || !reading.WorthShowing || !reading.NearlyFull)
        {
            QuotaBar.IsOpen = false;
            return;
        }
        QuotaBar.Title = "This mailbox is nearly full";
        QuotaBar.Message = Reading(reading) + " Mail may start bouncing. Deleting what you do not need, and emptying Trash, is what frees it.";
        QuotaBar.IsOpen = true;
    }

    private static string Reading(QuotaReport reading)
    {
        var parts = new List<string>();
        // A side appears only when both its usage and a positive limit are known. With a message
        // limit of 5000, it reads "4500 of 5000 messages".
        if (reading.UsageBytes is { } used && reading.LimitBytes is { } limit && limit > 0)
            parts.Add($"{Chrome.Size(used)} of {Chrome.Size(limit)} used");
        if (reading.UsageMessages is { } count && reading.LimitMessages is { } most && most > 0)
            parts.Add($"{count} of {most} messages");
        // Empty when neither side is known.
        return parts.Count == 0 ? string.Empty : string.Join(" · ", parts) + ".";
    }

    /// The storage section of the mailbox info. Asks the server only when nothing is known yet.
    private FrameworkElement StorageSection(AccountRecord owner)
    {
        var holder = new StackPanel { Spacing = 8 };
        if (quota is { } known) { DrawStorage(holder, known); return Section("Mailbox size", holder); }
        holder.Children.Add(new TextBlock { Text = "Asking the server…", Opacity = 0.75 });
        // Not awaited. The section returns at once and is filled when the server answers.
        FillStorageAsync(holder, owner);
        return Section("Mailbox size", holder);
    }

    private async Task FillStorageAsync(StackPanel body, AccountRecord owner)
    {
        QuotaReport reading = null;
        try
        {
            reading = await Task.Run(() => MailCore.Quota(owner.Id));
            // Cached only for the open account, but the section is drawn either way.
            if (account?.Id == owner.Id) quota = reading;
        }
        catch (Exception) { /* The section simply keeps saying the server declined. */ }

        body.Children.Clear();
        // After a failure the reading is null, which DrawStorage shows as no answer from the
        // server.
        DrawStorage(body, reading);
    }

    private static void DrawStorage(StackPanel body, QuotaReport reading)
    {
        // Null fails this pattern too.
        if (reading is not { Supported: true, WorthShowing: true })
        {
            body.Children.Add(new TextBlock { Text = "This server does not say how much room the mailbox has.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
            return;
        }
        // Fullness is scaled as a fraction. At 0.92 the bar shows 92 in its paused state, and from
        // 0.95 it shows the error state.
        if (reading.Fullness is { } fullness)
        {
            body.Children.Add(new ProgressBar
            {
                Value = fullness * 100,
                Maximum = 100,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ShowError = fullness >= 0.95,
                ShowPaused = fullness is >= 0.90 and < 0.95,
            });
        }
        body.Children.Add(new TextBlock { Text = Reading(reading), TextWrapping = TextWrapping.Wrap });
        if (reading.Root is { Length: > 0 })
        {
            // The server's own name for the resource, for anyone who wants to check by hand.
            body.Children.Add(new TextBlock
            {
                Text = "Counted by the server as “" + reading.Root + "”.",
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75,
                Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
            });
        }
    }

    /// A collapsible section of the mailbox info.
    private static FrameworkElement Section(string header, FrameworkElement body) => new Expander
    {
        Header = header,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Content = body,
    };

    /// Make, rename, move, subscribe: on a mailbox, or on the account with nothing selected.
    private MenuFlyout FolderMenu(FolderRecord mailbox, string path)
    {
        var menu = new MenuFlyout();

        if (mailbox is not null)
        {
            menu.Items.Add(Command("Mark everything read", () =>
                Guarded(() => account is { } owner ? MarkFolderReadAsync(owner, mailbox) : Task.CompletedTask)));
            menu.Items.Add(new MenuFlyoutSeparator());
        }

        menu.Items.Add(Command("New mailbox inside this one…", () => Guarded(() => AskNewFolderAsync(path))));

        if (mailbox is not null)
        {
            menu.Items.Add(Command("Rename…", () => Guarded(() => AskRenameAsync(mailbox))));
            if (mailbox.IsProtected)
                menu.Items.Add(new MenuFlyoutItem { Text = $"Delete — {mailbox.Name} is your {mailbox.Role.ToLowerInvariant()} mailbox", IsEnabled = false });
            else
                menu.Items.Add(Command("Delete…", () => Guarded(() => AskDeleteAsync(mailbox))));

            menu.Items.Add(new MenuFlyoutSeparator());
            // Inbox cannot be unsubscribed.
            var subscribed = new ToggleMenuFlyoutItem { Text = "Subscribed", IsChecked = mailbox.Subscribed, IsEnabled = mailbox.Role != "Inbox" };
            // Inverts the subscription as it stands at click time.
            subscribed.Click += (_, _) => Guarded(() => SubscribeAsync(mailbox, !mailbox.Subscribed));
            menu.Items.Add(subscribed);
        }

        return menu;
    }

    private async void NewFolderClicked(object sender, RoutedEventArgs args) =>
        await Guarded(() => AskNewFolderAsync(null));

    private async Task AskRenameAsync(FolderRecord mailbox)
    {
        var owner = account;
        if (owner is null || dialogOpen) return;

        var name = new TextBox { Header = "New name", Text = mailbox.Name, SelectionStart = mailbox.Name.Length };
        var panel = new StackPanel { Spacing = 12, Width = 360 };
        panel.Children.Add(name);
        panel.Children.Add(new TextBlock
        {
            Text = "Everything inside it moves with it, and the mail already on this PC moves with it too — renaming a mailbox does not cost a re-download. Write “Work/Projects” to move it under another mailbox.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
        });

        if (await ShowDialogAsync(Dialog("Rename " + mailbox.Name, panel, "Rename")) != ContentDialogResult.Primary) return;

        string typed = name.Text.Trim();
        // The comparison is case-sensitive, so changing only letter case still renames.
        if (typed.Length == 0 || typed == mailbox.Name) return;

        Say("Renaming…");
        try
        {
            var moved = await Task.Run(() => MailCore.MailboxRename(owner.Id, mailbox.Path, typed));
            Say(string.Empty);
            // The old path no longer exists, so the open folder is dropped before the list
            // reloads, and opened again under its new path.
            var open = folder?.Path == mailbox.Path;
            if (open) folder = null;
            await ReloadFoldersAsync(owner);
            if (open) await ShowMailboxAsync(owner, folders.Find(box => box.Path == moved.Path));
            // The server reports its own path, which need not match what was typed.
            Announce($"Renamed to {typed}. Your server calls it {moved.Path}.");
        }
        catch (Exception problem) { Say(string.Empty); Report(problem); }
    }
}
