/*
 * Shows a dialog that lists the stored CardDAV address books, adds new ones found at a server
 * address, and syncs or removes single books, with the work done by MailCore calls run through
 * Task.Run. ShowAsync stores the XamlRoot, fills the list through ReloadAsync and then shows the
 * dialog through the Sheet. Discovery, the pick-list and removal each open their own dialog on
 * that stored root through sheet.Then. Every action that changes the stored books ends with
 * ReloadAsync, which replaces the books field and has Redraw rebuild the rows panel from it.
 * Progress and messages go through one shared progress bar and one shared InfoBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// Lists the CardDAV address books, finds new ones on a server, and syncs or removes them.
sealed class CardDavDialog
{
    /// <summary>
    /// Used only to read KnownAccounts when offering a mail account's sign-in for discovery.
    /// </summary>
    readonly MainWindow owner;
    /// <summary>
    /// Emptied and refilled by Redraw each time the book list is reloaded.
    /// </summary>
    readonly StackPanel rows = new() { Spacing = 6 };
    /// <summary>
    /// One shared InfoBar: each call to Say overwrites the previous severity, title and message.
    /// </summary>
    readonly InfoBar note = new() { IsClosable = true, IsOpen = false };
    readonly ProgressBar working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Replaced as a whole by ReloadAsync; Redraw reads it and does not change it.
    /// </summary>
    List<CardDavCollection> books = [];
    // The actions that open another dialog hide this one while they run (see Sheet).
    readonly Sheet sheet = new();
    Microsoft.UI.Xaml.XamlRoot? root;

    internal CardDavDialog(MainWindow owner) => this.owner = owner;

    internal async Task ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        // Kept so that the later dialogs for discovery, the pick-list and removal open on the same
        // root; each of them returns at once while it is null.
        root = xamlRoot;
        Button find = new() { Content = "Add an address book…" };
        // This dialog hides while discovery runs, and comes back once it is done.
        find.Click += (_, _) => sheet.Then(DiscoverAsync);
        StackPanel content = new() { Spacing = 10, MinWidth = 540 };
        content.Children.Add(find);
        content.Children.Add(working);
        content.Children.Add(rows);
        content.Children.Add(note);
        ContentDialog dialog = new()
        {
            XamlRoot = xamlRoot,
            RequestedTheme = Chrome.ThemeOf(xamlRoot),
            Title = "Address books",
            Content = new ScrollViewer { Content = content, MaxHeight = 600 },
            CloseButtonText = "Done",
        };
        // Loaded before the dialog opens, so the list is already filled when it appears.
        await ReloadAsync();
        await sheet.ShowAsync(dialog);
    }

    async Task ReloadAsync()
    {
        Busy(true);
        try
        {
            books = await Task.Run(MailCore.CarddavList);
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Could not read your address books", MainWindow.Describe(ex));
            // After a failed read the list is emptied, so Redraw shows the empty-state text below
            // the error note.
            books = [];
        }
        finally
        {
            Busy(false);
        }
        Redraw();
    }

    void Redraw()
    {
        rows.Children.Clear();
        // With no books the panel shows one hint line and no rows.
        if (books.Count == 0)
        {
            rows.Children.Add(new TextBlock
            {
                Text = "No address books yet. Add a CardDAV URL and Nail will find what is there.",
                TextWrapping = TextWrapping.WrapWholeWords,
                Opacity = 0.7,
            });
            return;
        }
        foreach (CardDavCollection book in books)
            rows.Children.Add(Row(book));
    }

    FrameworkElement Row(CardDavCollection book)
    {
        Grid grid = new() { ColumnSpacing = 10, Padding = new Thickness(8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel text = new() { Spacing = 2 };
        StackPanel head = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock { Text = book.Title, FontWeight = FontWeights.SemiBold });
        if (book.ReadOnly)
            head.Children.Add(new TextBlock { Text = "read-only", Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center });
        text.Children.Add(head);
        text.Children.Add(Caption(book.Url));
        text.Children.Add(Caption(book.Access));
        TextBlock state = Caption(book.State);
        // Books whose HasTrouble flag is set get their status line in the warning brush; other
        // rows keep the normal caption colour.
        if (book.HasTrouble)
            state.Foreground = Chrome.Warning();
        text.Children.Add(state);
        grid.Children.Add(text);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Button sync = new() { Content = "Sync now" };
        AutomationProperties.SetName(sync, $"Sync {book.Title} now");
        // Sync runs in place without the Sheet; a dialog only follows if the sync reports
        // conflicts.
        sync.Click += (_, _) => SyncAsync(book);
        actions.Children.Add(sync);
        Button remove = new() { Content = "Remove" };
        // Removal goes through the Sheet because it asks for confirmation in a dialog of its own.
        remove.Click += (_, _) => sheet.Then(() => RemoveAsync(book));
        actions.Children.Add(remove);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new Border { CornerRadius = new CornerRadius(4), Background = Chrome.Field(), Child = grid };
    }

    async Task DiscoverAsync()
    {
        if (root is null)
            return;
        ContentDialog dialog = new()
        {
            Title = "Add an address book",
            PrimaryButtonText = "Find them",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.XamlRoot = root;
        dialog.RequestedTheme = Chrome.ThemeOf(root);

        TextBox address = new() { Header = "Address", PlaceholderText = "https://dav.example.test" };
        TextBox login = new() { Header = "Username" };
        PasswordBox password = new() { Header = "Password" };
        ComboBox reuse = new() { Header = "Or reuse a mail account's sign-in", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The first entry carries an empty Tag, which later means password sign-in; every other
        // entry carries an account Id.
        reuse.Items.Add(new ComboBoxItem { Content = "Use the password above", Tag = string.Empty });
        foreach (AccountRecord entry in owner.KnownAccounts)
            reuse.Items.Add(new ComboBoxItem { Content = entry.Email, Tag = entry.Id });
        reuse.SelectedIndex = 0;
        StackPanel content = new() { Spacing = 10, MinWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = "Nail asks the server what address books are there. Nothing is synced until you say so.",
            TextWrapping = TextWrapping.WrapWholeWords,
            Opacity = 0.8,
        });
        content.Children.Add(address);
        content.Children.Add(login);
        content.Children.Add(password);
        content.Children.Add(reuse);
        dialog.Content = content;

        // Cancelling, or leaving an address that is empty or only whitespace, ends here with
        // nothing sent to the server.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || address.Text.Trim().Length == 0)
            return;

        // A missing selection or a Tag that is not a string also gives an empty Id, so the
        // password route is taken; picking a mail account gives a non-empty Id and the OAuth2
        // route.
        string accountId = (reuse.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        string secret = password.Password;
        string url = address.Text.Trim();
        string name = login.Text.Trim();

        Busy(true);
        List<CardDavCollection> found;
        try
        {
            // With a reused account, the Id is passed and the typed password is not; with the
            // password route, the Id is null. The username is passed in both cases.
            found = await Task.Run(() => accountId.Length > 0
                ? MailCore.CarddavAdd(url, name, Book.OAuth2Auth, null, accountId, null)
                : MailCore.CarddavAdd(url, name, Book.PasswordAuth, secret, null, null));
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Nothing was found there", MainWindow.Describe(ex));
            // A failure skips both the pick-list and the reload; the finally block still hides the
            // progress bar.
            return;
        }
        finally
        {
            Busy(false);
        }

        // The reload happens only after the pick-list closes, so the list also shows any books
        // that were left unticked there and then removed.
        await ChooseAsync(found);
        await ReloadAsync();
    }

    async Task ChooseAsync(IReadOnlyList<CardDavCollection> found)
    {
        // If nothing was found, no pick-list is shown.
        if (root is null || found.Count == 0)
            return;
        ListView list = new() { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 300 };
        foreach (CardDavCollection entry in found)
        {
            StackPanel row = new() { Spacing = 1 };
            row.Children.Add(new TextBlock { Text = entry.Title });
            row.Children.Add(Caption(entry.Access));
            ListViewItem item = new() { Content = row, Tag = entry.Id };
            list.Items.Add(item);
            // Every entry starts ticked, so keeping everything is the default.
            list.SelectedItems.Add(item);
        }
        StackPanel content = new() { Spacing = 10, MinWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = found.Count == 1
                ? "One address book was found. Keep it?"
                : $"{found.Count} address books were found. Keep the ones you want.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        content.Children.Add(list);
        ContentDialog dialog = new()
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = "Which address books?",
            Content = content,
            PrimaryButtonText = "Keep these",
            CloseButtonText = "Keep them all",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Both the "Keep them all" button and any other way of closing return here without
        // removing anything, so every found book stays.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // The Ids of the ticked items form an ordinal set; an item whose Tag is not a string
        // counts as the empty Id.
        HashSet<string> kept = list.SelectedItems.OfType<ListViewItem>().Select(item => item.Tag as string ?? string.Empty)
            .ToHashSet(StringComparer.Ordinal);
        // Each found book whose Id is not in the set is removed. With three found and one
        // unticked, one CarddavRemove call is made.
        foreach (CardDavCollection entry in found.Where(entry => !kept.Contains(entry.Id)))
        {
            try
            {
                // A failed removal is ignored, and the loop goes on to the next unticked book.
                await Task.Run(() => MailCore.CarddavRemove(entry.Id));
            }
            catch (Exception)
            {
            }
        }
    }

    async Task SyncAsync(CardDavCollection book)
    {
        Busy(true);
        CardDavSyncReport report;
        try
        {
            report = await Task.Run(() => MailCore.CarddavSync(book.Id));
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That address book could not be synced", MainWindow.Describe(ex));
            // On failure the reload is skipped, so the rows keep their state from before the sync.
            return;
        }
        finally
        {
            Busy(false);
        }
        // A failed report gives a warning saying the book could not be reached. A report that has
        // not failed but still lists unsent items gives a warning saying not everything went up.
        // Any other report gives success. The report's own Describe text is the message in every
        // case.
        Say(report.Failed || report.NotSyncedYet.Count > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
            report.Failed ? "That address book could not be reached"
            : report.NotSyncedYet.Count > 0 ? "Synced, but not everything went up"
            : "Synced",
            report.Describe());
        // Conflicts are shown only after the summary, in this dialog's place, and the list is
        // reloaded so each row's state reflects the sync.
        if (report.Disagreements.Count > 0 && root is not null)
            sheet.Then(() => ShowConflictsAsync(sheet.Root, report));
        await ReloadAsync();
    }

    /// Lists the contacts that were changed both here and on the server.
    static async Task ShowConflictsAsync(Microsoft.UI.Xaml.XamlRoot root, CardDavSyncReport report)
    {
        StackPanel list = new() { Spacing = 10, MinWidth = 460 };
        list.Children.Add(new TextBlock
        {
            Text = "These contacts were changed here and on the server. "
                + "Nothing has been overwritten either way. "
                + "Open one and save it to make this PC's version the one that goes up.",
            TextWrapping = TextWrapping.WrapWholeWords,
        });
        foreach (CardDavConflict conflict in report.Disagreements)
        {
            StackPanel row = new() { Spacing = 1 };
            row.Children.Add(new TextBlock { Text = conflict.Title });
            row.Children.Add(Caption(conflict.Why));
            list.Children.Add(row);
        }
        ContentDialog dialog = new()
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = "Two versions of the same contact",
            Content = new ScrollViewer { Content = list, MaxHeight = 480 },
            CloseButtonText = "Done",
        };
        await dialog.ShowAsync();
    }

    async Task RemoveAsync(CardDavCollection book)
    {
        // Without a stored root there is no place to show the confirmation, so nothing is removed.
        if (root is null)
            return;
        ContentDialog dialog = new()
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = $"Remove {book.Title}?",
            Content = new TextBlock
            {
                Text = "The sign-in and every contact that came down with it go from this PC. "
                    + "Nothing is deleted on the server, and contacts you made here are untouched.",
                TextWrapping = TextWrapping.WrapWholeWords,
            },
            PrimaryButtonText = "Remove",
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        try
        {
            await Task.Run(() => MailCore.CarddavRemove(book.Id));
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That could not be removed", MainWindow.Describe(ex));
        }
        // The list is reloaded even after an error, so the rows match what is actually stored.
        await ReloadAsync();
    }

    static TextBlock Caption(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.WrapWholeWords, Opacity = 0.7, Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style };

    /// <summary>
    /// One progress bar is shared by every action, and each action turns it off in its own finally
    /// block.
    /// </summary>
    void Busy(bool active) => working.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    void Say(InfoBarSeverity severity, string title, string message)
    {
        note.Severity = severity;
        note.Title = title;
        note.Message = message;
        // Reopens the bar even after the user has closed it, so every new result is shown.
        note.IsOpen = true;
    }
}
