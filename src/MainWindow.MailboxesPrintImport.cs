/*
 * Runs the message and mailbox commands: deleting and subscribing to mailboxes, unsubscribing from
 * a sender, sending read receipts, showing a message's source, printing, and importing mail from
 * files. Each server call goes through MailCore on a worker thread, and the results come back to
 * the UI. Status text is set with Say before a call and cleared after it, and the outcome is given
 * with Announce, Warn or Report. Printing shares the printView and printLoaded fields with
 * ReleasePrinter and PrintPageLoaded. Import runs in batches on a background loop that posts
 * progress to a dialog until MailCore says it is done or Stop is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;
using Windows.Foundation;
using Windows.UI;

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    async Task AskDeleteAsync(FolderRecord mailbox)
    {
        // The account is copied to a local, so every step after an await still acts on the account
        // the delete began with, even if the user switches accounts meanwhile.
        var account = this.account;
        // No delete dialog is stacked on top of a dialog that is already open.
        if (account == null || dialogOpen) return;
        // Deleting is not something to be done with a single key.
        var sure = new TextBlock
        {
            Text = mailbox.Total == 0
                ? $"{mailbox.Name} is removed from the server. This cannot be undone."
                : $"{mailbox.Name} and the {mailbox.Total} messages in it are removed from the "
                    + "server. This cannot be undone.",
            TextWrapping = TextWrapping.Wrap,
        };
        // Only the Primary ("Delete") button goes ahead; closing the dialog any other way leaves
        // the mailbox alone.
        if (await ShowDialogAsync(Dialog($"Delete {mailbox.Name}?", sure, "Delete"))
            != ContentDialogResult.Primary) return;
        Say("Deleting…");
        try
        {
            // Running on the thread pool keeps the window responsive while the server works.
            await Task.Run(() => MailCore.MailboxDelete(account.Id, mailbox.Path));
            Say("");
            // The open mailbox is forgotten if it is the deleted one, before the reload shows the
            // list without it, and the inbox is opened in its place.
            var open = folder?.Path == mailbox.Path;
            if (open) folder = null;
            await ReloadFoldersAsync(account);
            if (open) await ShowMailboxAsync(account, null);
            Announce($"{mailbox.Name} deleted.");
        }
        catch (Exception err) { Say(""); Report(err); }
    }

    async Task SubscribeAsync(FolderRecord mailbox, bool on)
    {
        var account = this.account;
        if (account == null) return;
        try
        {
            await Task.Run(() => MailCore.MailboxSubscribe(account.Id, mailbox.Path, on));
            await ReloadFoldersAsync(account);
            Announce(on
                ? $"Subscribed to {mailbox.Name}."
                : $"Unsubscribed from {mailbox.Name}. It stays in the list, greyed, until you "
                    + "hide unsubscribed mailboxes.");
        }
        catch (Exception err) { Report(err); }
    }

    async Task ReloadFoldersAsync(AccountRecord owner)
    {
        var list = await Task.Run(() => MailCore.Folders(owner.Id));
        // The reload may finish after the user has moved to another account; that account's list
        // must not be replaced with this one, so the result is dropped.
        if (account?.Id != owner.Id) return;
        folders = list;
        ShowFolders();
    }

    /// <summary>Reloads the mailbox list of the current account, quietly: a failure is not worth a
    /// message.</summary>
    async Task RefreshFoldersQuietlyAsync()
    {
        var owner = account;
        if (owner == null) return;
        // Errors are swallowed on purpose, as the summary says, so a background refresh never
        // interrupts the user.
        try { await ReloadFoldersAsync(owner); } catch (Exception) { }
    }

    internal async Task UnsubscribeAsync(AccountRecord owner, FolderRecord mailbox, uint uid)
    {
        Say("Unsubscribing…");
        UnsubscribeAnswer done = await Task.Run(() => MailCore.Unsubscribe(owner.Id, mailbox.Path, uid));
        Say("");
        // MailCore reports which way it unsubscribed. Any method other than "one_click" or
        // "mailto" falls back to the page in OpenUrl, and with no URL nothing is announced.
        switch (done.Method)
        {
            case "one_click":
                Announce("You have been unsubscribed.");
                break;
            case "mailto":
                Announce("An unsubscribe message is on its way.");
                // A mailto unsubscribe queues a message, so the Outbox is refreshed to show it.
                await RefreshOutboxAsync();
                break;
            default:
                if (done.OpenUrl is { Length: > 0 } page)
                {
                    Announce("Opening the unsubscribe page in your browser…");
                    OpenExternally(page);
                }
                break;
        }
    }

    internal void QueuedReply(string said)
    {
        Announce($"{said} You can take it back from the Outbox until it goes.");
        // The refresh is started but not awaited, so this method returns before the Outbox is
        // updated.
        RefreshOutboxAsync();
    }

    internal async Task<ReceiptOutcome> SendReceiptAsync(AccountRecord owner, FolderRecord mailbox,
        uint uid, bool quietly, bool automatic = false)
    {
        try
        {
            var answer = await Task.Run(
                () => MailCore.ReceiptSend(owner.Id, mailbox.Path, uid, automatic));
            // Neither of these outcomes queued anything, so they return before the Outbox refresh,
            // and without an announcement even when not quiet.
            if (answer.NeedsAPerson) return ReceiptOutcome.NeedsAPerson;
            if (answer.Suppressed) return ReceiptOutcome.Suppressed;
            await RefreshOutboxAsync();
            if (!quietly)
            {
                var to = answer.To;
                // Three wordings: no recipient known, a recipient outside the sender's domain
                // (flagged as a warning), or the plain case.
                Announce(to is { Length: > 0 }
                    ? answer.OffDomain
                        ? $"A receipt is on its way to {to}, which is not the sender's own address."
                        : $"A receipt is on its way to {to}."
                    : "A receipt is on its way.");
            }
            return ReceiptOutcome.Sent;
        }
        catch (Exception err)
        {
            // A quiet call, such as an automatic receipt, fails without showing the error; the
            // caller only sees Failed.
            if (!quietly) Report(err);
            return ReceiptOutcome.Failed;
        }
    }

    async void ShowSourceClicked(object sender, RoutedEventArgs args)
    {
        if (Selected() is { } item) await Guarded(() => ShowSourceAsync(item));
    }

    async Task ShowSourceAsync(MailItem item)
    {
        // HomeOf must give both an account and a mailbox; if either is missing, nothing is
        // fetched.
        if (HomeOf(item) is not (var owner, var mailbox))
        {
            Warn("Open a message first.");
            return;
        }
        Say("Fetching the message…");
        MessageSource source = await Task.Run(() => MailCore.Source(owner.Id, mailbox.Path, item.Uid));
        Say("");
        // The source window gets a callback, so its own save command saves this one message
        // through the same path as Save As.
        new SourceWindow(item.Subject, source, ChosenTheme, () =>
            _ = Guarded(() => SaveMailAsync(new[] { item }))).Activate();
    }

    async void SaveAsClicked(object sender, RoutedEventArgs args)
        => await Guarded(() => SaveMailAsync(Chosen()));

    async void BulkSaveAsClicked(object sender, RoutedEventArgs args)
        => await Guarded(() => SaveMailAsync(ChosenInList()));

    async void PrintWithImagesClicked(object sender, RoutedEventArgs args)
        => await Guarded(() => PrintAsync(allowRemote: true));

    /// <summary>Print the message through its HTML part in a hidden page. If that page cannot be
    /// printed at all, what is already on screen is printed instead rather than nothing at all.</summary>
    async Task PrintAsync(bool allowRemote)
    {
        if (Selected() is not { } item || HomeOf(item) is not (var owner, var mailbox))
        {
            Warn("Open a message before printing.");
            return;
        }
        Say("Preparing the page…");
        PrintableMessage document;
        try
        {
            // The finally clears the status text whether or not the fetch throws; a fetch error is
            // not caught by the fallback below and reaches the caller.
            document = await Task.Run(
                () => MailCore.PrintHtml(owner.Id, mailbox.Path, item.Uid, allowRemote));
        }
        finally { Say(""); }
        try
        {
            await PrintDocumentAsync(document.Html);
            // The note is shown only when images were really left out and the user did not ask for
            // them.
            if (document.BlockedRemote && !allowRemote)
                Say("Pictures were left out, as they are in the reader. " +
                    "“Print with images” includes them.");
        }
        catch (Exception)
        {
            // With a focused reading pane, what it shows is printed instead; with none, the
            // original error is rethrown.
            if (focused is { } pane) { await pane.PrintHereAsync(); return; }
            throw;
        }
    }

    void ReleasePrinter()
    {
        // The field is cleared before anything else, so a second call made during the teardown
        // finds null and returns.
        var view = printView;
        if (view is null) return;
        printView = null;
        // A print still waiting for the page to load is woken with false rather than left waiting
        // forever.
        printLoaded?.TrySetResult(false);
        printLoaded = null;
        // The handler is detached before the view is removed and closed, so a late navigation
        // event cannot resolve a newer print's wait.
        view.NavigationCompleted -= PrintPageLoaded;
        PrintHost.Children.Remove(view);
        view.Close();
    }

    /// <summary>
    /// TrySetResult makes a second completion, or one after ReleasePrinter has already set false,
    /// harmless.
    /// </summary>
    void PrintPageLoaded(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        => printLoaded?.TrySetResult(args.IsSuccess);

    // The settings section that offers to read mail from another client's files into one of this
    // account's mailboxes.
    FrameworkElement ImportSection(ContentDialog? sheet)
    {
        var stack = new StackPanel { Spacing = 12 };

        var note = new TextBlock
        {
            Text = "Read a message, a mailbox file or a Maildir from another mail client into "
                + "one of your mailboxes. A message already there is skipped rather than filed "
                + "twice.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
        };
        stack.Children.Add(note);

        var formats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var (label, format) in new[]
        {
            ("A message (.eml)…", MailCore.EmlFormat),
            ("A mailbox file (mbox)…", MailCore.MboxFormat),
            ("A Maildir folder…", MailCore.MaildirFormat),
        })
        {
            var button = new Button { Content = label };
            button.Click += (_, _) =>
            {
                // The import is stored in afterSettings rather than started here, and the settings
                // sheet is hidden, so two dialogs are never open at once.
                afterSettings = () => MenuImport(format);
                sheet?.Hide();
            };
            formats.Children.Add(button);
        }
        stack.Children.Add(formats);
        return Section("Import mail", stack);
    }

    /// <summary>Import one batch at a time, so the sheet can show the progress of the whole run and
    /// stop it early.</summary>
    async Task RunImportAsync(AccountRecord owner, string target, string format, string path,
        bool upload)
    {
        // The sheet shows the progress of the whole run, and offers to stop it early.
        var bar = new ProgressBar { Maximum = 100, IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Stretch, };
        var counted = new TextBlock { Text = "Starting…", TextWrapping = TextWrapping.Wrap, };
        var stack = new StackPanel { Spacing = 12, Width = 420d };
        stack.Children.Add(bar);
        stack.Children.Add(counted);
        // The token is read only between batches, so Stop lets the batch in progress finish before
        // the loop ends.
        var cancel = new CancellationTokenSource();
        var sheet = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
            Title = "Importing mail", Content = stack,
            CloseButtonText = "Stop",
        };
        sheet.CloseButtonClick += (_, _) => cancel.Cancel();

        int imported = 0, skipped = 0;
        var problems = new List<ImportProblem>();
        Exception? failure = null;
        // The counters and the problem list are changed only by this loop, and they are read only
        // after it has been awaited.
        var running = Task.Run(async () =>
        {
            long offset = 0;
            while (!cancel.IsCancellationRequested)
            {
                // Each call reads at most ImportBatchSize messages starting at offset, and gives
                // the offset to continue from.
                var done = await Task.Run(() => MailCore.MailImport(
                    owner.Id, target, format, path, upload, offset, ImportBatchSize));
                imported += done.Imported;
                skipped += done.Skipped;
                problems.AddRange(done.Trouble);
                long? total = done.Total; long reached = done.NextOffset;
                // The totals are copied into locals, so the queued UI update shows the numbers of
                // this batch even if the loop moves on before it runs.
                int now = imported, passed = skipped, troubled = problems.Count;
                DispatcherQueue.TryEnqueue(() =>
                {
                    // Without a known, positive total, the bar stays indeterminate. With one, 250
                    // reached of 1000 shows 25; the clamp keeps overshoots at 100.
                    if (total is long all && all > 0)
                    {
                        bar.IsIndeterminate = false;
                        bar.Value = Math.Clamp((double)reached / all * 100, 0, 100);
                    }
                    counted.Text = Counted(now, passed, troubled);
                });
                // Done ends the run; otherwise the next batch starts where this one stopped.
                if (done.Done) break;
                offset = done.NextOffset;
            }
        });
        // The dialog task is kept and not awaited here, since it completes only when the dialog
        // closes.
        var shown = ShowDialogAsync(sheet);
        try { await running; }
        catch (Exception err) { failure = err; }
        finally { sheet.Hide(); await shown; cancel.Dispose(); }

        // After a failure, whatever was imported before it is still reported below.
        if (failure is not null) Report(failure);
        await ReportImportAsync(imported, skipped, problems, target, upload);
    }

    static string Counted(int imported, int skipped, int problems)
    {
        // In an English culture, (1234, 0, 1) gives "1,234 imported · 1 problem"; zero counts of
        // skipped or problems are left out.
        var parts = new List<string> { $"{imported:N0} imported" };
        if (skipped > 0) parts.Add($"{skipped:N0} already here");
        if (problems > 0) parts.Add(problems == 1 ? "1 problem" : $"{problems:N0} problems");
        return string.Join(" · ", parts);
    }

    async Task ReportImportAsync(int imported, int skipped, List<ImportProblem> problems,
        string target, bool upload)
    {
        // All zero means the file held nothing readable, not a quiet success.
        if (imported == 0 && skipped == 0 && problems.Count == 0)
        {
            Warn("Nothing in that file could be read as mail.");
            return;
        }

        // Any problem turns the summary into a warning, even when most messages were imported.
        Problem(problems.Count == 0 ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
            $"Imported into {target}",
            $"{Counted(imported, skipped, problems.Count)}"
                + (upload ? " · uploaded to your server." : " · kept on this PC."));

        // The detail list is skipped if another dialog is open; the summary above still gives the
        // count.
        if (problems.Count > 0 && !dialogOpen)
        {
            var stack = new StackPanel { Spacing = 6 };
            foreach (var problem in problems)
                stack.Children.Add(new TextBlock
                {
                    Text = $"Message {problem.Index + 1}: {problem.Error}",
                    TextWrapping = TextWrapping.Wrap,
                });
            var sheet = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
                Title = problems.Count == 1
                    ? "One message could not be read"
                    : $"{problems.Count} messages could not be read",
                Content = new ScrollViewer { Content = stack, MaxHeight = 380 },
                CloseButtonText = "Done",
            };
            await ShowDialogAsync(sheet);
        }

        // Counts are refreshed for whatever account is current now, and the target mailbox is
        // reopened only if it is the one on screen, so new messages appear.
        if (account is { } owner)
        {
            await RefreshFolderCountsAsync(owner);
            if (folder?.Path == target) await OpenFolderAsync();
        }
    }
}
