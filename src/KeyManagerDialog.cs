/*
 * Shows this machine's keys in a dialog and runs the actions on them, most of which call MailCore
 * on a background thread and then reload the list. ShowAsync stores the XamlRoot, fills the list
 * through ReloadAsync and Redraw, and shows the dialog through the shared Sheet. Row and Actions
 * build each key's row and buttons, and every button keeps the KeyInfo it was made for. Import,
 * make, unlock, delete and secret export open further dialogs through sheet.Then, while Lock and
 * public export are started directly. Outcomes go to the single InfoBar through Say, and the
 * dialog-opening methods stop early until ShowAsync has set root.
 */
namespace Nail.WinUI;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

// Managing the keys on this machine: importing them from whoever sent them,
// exporting your own so that somebody else can write to you, making new ones,
// locking and deleting.

internal sealed class KeyManagerDialog
{
    /// <summary>
    /// Its window handle is passed to the file pickers, which need a parent window to open.
    /// </summary>
    readonly MainWindow owner;
    /// <summary>
    /// The accounts offered when picking whose key it is; GenerateAsync also looks up name and
    /// address here by Id.
    /// </summary>
    readonly IReadOnlyList<AccountRecord> accounts;

    /// <summary>
    /// Holds one ready-made row element per key, filled by Redraw.
    /// </summary>
    readonly ListView list = new()
    {
        SelectionMode = ListViewSelectionMode.Single,
        MaxHeight = 380,
    };
    /// <summary>
    /// Shown in place of the list whenever there are no keys, including after a failed read.
    /// </summary>
    readonly TextBlock empty = new()
    {
        Text = "No keys yet. Import one somebody sent you, or make one for an address of your own.",
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.7,
    };
    /// <summary>
    /// Shared by every action, so each Say call replaces whatever message was showing before.
    /// </summary>
    readonly InfoBar note = new()
    {
        IsClosable = true,
        IsOpen = false,
        Margin = new Thickness(0, 4, 0, 0),
    };
    /// <summary>
    /// Shown only while ReloadAsync is reading the key list.
    /// </summary>
    readonly ProgressBar working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Replaced as a whole by ReloadAsync and read by Redraw; never changed in place.
    /// </summary>
    List<KeyInfo> keys = [];
    // The actions that open another dialog hide this one while they run (see Sheet).
    readonly Sheet sheet = new();
    /// <summary>
    /// Set by ShowAsync; until then the methods that open dialogs return without doing anything.
    /// </summary>
    XamlRoot? root;

    internal KeyManagerDialog(MainWindow owner, IReadOnlyList<AccountRecord> accounts)
    {
        this.owner = owner;
        this.accounts = accounts;
    }

    internal async Task ShowAsync(XamlRoot xamlRoot)
    {
        root = xamlRoot;

        // Redraw adds finished elements rather than data items, so no template is wanted.
        list.ItemTemplate = null;

        var body = new StackPanel { Spacing = 10, MinWidth = 560 };
        body.Children.Add(new TextBlock
        {
            Text = Security.SubjectTravelsInTheClear,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
        });
        body.Children.Add(Toolbar());
        body.Children.Add(working);
        body.Children.Add(empty);
        body.Children.Add(list);
        body.Children.Add(note);

        // The ScrollViewer is what gives the list somewhere to scroll to once
        // it has more rows than fit; without it MaxHeight is only a wish.
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = Chrome.ThemeOf(xamlRoot),
            Title = "Keys",
            Content = new ScrollViewer { Content = body, MaxHeight = 620 },
            CloseButtonText = "Done",
        };

        // Loading before the dialog opens means it appears with its rows or its empty text already
        // in place.
        await ReloadAsync();
        await sheet.ShowAsync(dialog);
    }

    FrameworkElement Toolbar()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        // Import opens a file picker and then more dialogs, so it goes through sheet.Then.
        var import = new Button { Content = "Import a key file…" };
        import.Click += (_, _) => sheet.Then(ImportAsync);
        AutomationProperties.SetName(import, "Import a key file");
        bar.Children.Add(import);

        var generate = new Button { Content = "Make a key…" };
        generate.Click += (_, _) => sheet.Then(GenerateAsync);
        AutomationProperties.SetName(generate, "Make a key for one of your addresses");
        bar.Children.Add(generate);

        return bar;
    }

    /// <summary>
    /// Reads the keys off the UI thread with KeyList(null), then rebuilds the rows whether or not
    /// the read worked.
    /// </summary>
    async Task ReloadAsync()
    {
        Busy(true);
        try
        {
            keys = await Task.Run(() => MailCore.KeyList(null));
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Could not read the keys", MainWindow.Describe(ex));
            // On failure the list is emptied, so old rows are not left on screen beside the error
            // message.
            keys = [];
        }
        finally
        {
            Busy(false);
        }
        // Runs after the finally block, so the progress bar is already hidden when the rows are
        // rebuilt.
        Redraw();
    }

    void Redraw()
    {
        list.Items.Clear();
        empty.Visibility = keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        list.Visibility = keys.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Taken once, so every row's expiry warning is judged against the same instant.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var key in keys)
            list.Items.Add(Row(key, now));
    }

    /// <summary>
    /// Builds one key's row: a name line with chips, three caption lines, a warning line and the
    /// action buttons.
    /// </summary>
    FrameworkElement Row(KeyInfo key, long now)
    {
        var box = new StackPanel { Spacing = 2, Padding = new Thickness(4, 8, 4, 8) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock
        {
            Text = key.Who,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        head.Children.Add(Chip(key.ProtocolLabel));
        if (key.HasSecret) head.Children.Add(Chip("Yours"));
        // The Unlocked chip is only shown for keys that have a secret half.
        if (key.Unlocked && key.HasSecret) head.Children.Add(Chip("Unlocked"));
        box.Children.Add(head);

        box.Children.Add(Caption(key.Addresses));
        box.Children.Add(Caption(key.Readable));
        box.Children.Add(Caption($"{key.Halves} · {key.Origin} · {key.Algorithm}"));

        string warning = key.Warning(now);
        // Only revoked or expired keys get the warning colour; other warnings use the plain
        // caption style.
        bool concerning = key.Revoked || key.HasExpired(now);
        var notice = Caption(warning);
        if (concerning) notice.Foreground = Chrome.Warning();
        box.Children.Add(notice);

        box.Children.Add(Actions(key));
        return box;
    }

    /// <summary>
    /// Unlock and Lock are alternatives: a key that can be unlocked gets Unlock, and otherwise an
    /// unlocked own key gets Lock.
    /// </summary>
    FrameworkElement Actions(KeyInfo key)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };

        // S/MIME certificates have no passphrase to protect, so locking is
        // not offered for them.
        if (key.CanUnlock)
        {
            var unlock = new Button { Content = "Unlock…" };
            unlock.Click += (_, _) => sheet.Then(() => UnlockAsync(key));
            row.Children.Add(unlock);
        }
        else if (key.Unlocked && key.HasSecret && key.Protocol != Security.Smime)
        {
            var lockIt = new Button { Content = "Lock" };
            // Lock opens no other dialog, so it is not passed through sheet.Then and its task is
            // simply discarded.
            lockIt.Click += (_, _) => _ = LockAsync(key);
            row.Children.Add(lockIt);
        }

        var exportPublic = new Button { Content = "Export public key…" };
        // Public export asks for no passphrase and only shows a file picker, so it also runs
        // directly.
        exportPublic.Click += (_, _) => _ = ExportAsync(key, secret: false);
        row.Children.Add(exportPublic);

        if (key.HasSecret && key.Protocol != Security.Smime)
        {
            var exportSecret = new Button { Content = "Export secret key…" };
            // Secret export first asks for a passphrase in another dialog, so it goes through
            // sheet.Then.
            exportSecret.Click += (_, _) => sheet.Then(() => ExportAsync(key, secret: true));
            row.Children.Add(exportSecret);
        }

        var delete = new Button { Content = "Delete…" };
        delete.Click += (_, _) => sheet.Then(() => DeleteAsync(key));
        row.Children.Add(delete);

        return row;
    }

    /// <summary>
    /// Picks a file, asks whose key it is, then keeps trying the import and asks for a passphrase
    /// each time the failure is one that can be retried.
    /// </summary>
    async Task ImportAsync()
    {
        var picker = new FileOpenPicker();
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        foreach (var ext in new[] { ".asc", ".gpg", ".pgp", ".key", ".p12", ".pfx", ".pem", ".cer", ".crt" })
            picker.FileTypeFilter.Add(ext);
        // The catch-all entry lets a key file with any other extension be chosen too.
        picker.FileTypeFilter.Add("*");

        StorageFile? file;
        try { file = await picker.PickSingleFileAsync(); }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Could not open that file", MainWindow.Describe(ex));
            return;
        }
        // A cancelled picker returns null and ends the import quietly.
        if (file == null || root == null) return;

        // The whole file goes to mailcore in one string. A key file is small.
        IBuffer buffer;
        try { buffer = await FileIO.ReadBufferAsync(file); }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Could not open that file", MainWindow.Describe(ex));
            return;
        }
        // Base64 carries binary formats such as .p12 or .gpg in a string without changing any
        // bytes.
        string data = Convert.ToBase64String(buffer.ToArray());

        // A cancelled prompt and the "Somebody else's key" choice both return null, and in both
        // cases the import goes ahead with no account.
        string? account = await WhichAccountAsync(
            "Whose key is this?",
            "Leave this unset for somebody else's public key. A secret key belongs to one of your accounts.");

        string? passphrase = null;

        for (;;)
        {
            try
            {
                // On the first pass passphrase is null; later passes carry the one typed in the
                // prompt below.
                KeyImportReport report = await Task.Run(() => MailCore.KeyImport(data, passphrase, account));
                Say(InfoBarSeverity.Success, report.Describe(), string.Empty);
                await ReloadAsync();
                return;
            }
            catch (MailCoreException mce)
            {
                // The error's kind and message are turned into a problem title, an explanatory
                // answer and whether another passphrase could help.
                var (problem, answer, retryable) = Security.Explain(Security.Diagnose(mce.Kind, mce.Message));

                if (!retryable)
                {
                    Say(InfoBarSeverity.Error, problem, answer);
                    return;
                }

                // The first prompt uses a plain request; after that a passphrase has already
                // failed, so the prompt shows the answer from the last error instead.
                passphrase = await PassphraseDialog.ForFileAsync(
                    root!,
                    "This key file is protected",
                    "Passphrase",
                    passphrase == null
                        ? "This file is encrypted. Type the passphrase it was written with."
                        : answer);
                // A null here means the passphrase prompt was cancelled, which ends the loop.
                if (passphrase == null) return;
            }
            catch (Exception ex)
            {
                Say(InfoBarSeverity.Error, "That key could not be imported", MainWindow.Describe(ex));
                return;
            }
        }
    }

    /// <summary>
    /// For a secret key, asks for a passphrase to encrypt the file, has MailCore build the export,
    /// then asks where to save it and writes the decoded bytes there.
    /// </summary>
    async Task ExportAsync(KeyInfo key, bool secret)
    {
        if (root == null) return;

        string? passphrase = null;
        if (secret)
        {
            passphrase = await PassphraseDialog.ForFileAsync(
                root,
                "Choose a passphrase for the file",
                "Passphrase for the exported file",
                "This is not the passphrase the key is stored under. It is the one the file you are about to write will be encrypted with, and it is the only thing between that file and whoever finds it.");
            // Both a cancelled prompt and an empty passphrase stop the export, so a secret key
            // file is never written without one.
            if (string.IsNullOrEmpty(passphrase)) return;
        }

        KeyExport export;
        // The export is built before the save picker opens, so cancelling the picker simply
        // discards it.
        try { export = await Task.Run(() => MailCore.KeyExport(key.Fingerprint, secret, passphrase)); }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That key could not be exported", MainWindow.Describe(ex));
            return;
        }

        var picker = new FileSavePicker { SuggestedFileName = export.Filename };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        // The one file type offered takes its extension from the suggested name; for example
        // "alice.asc" gives ".asc".
        picker.FileTypeChoices.Add(export.Format == "armored" ? "Key file" : "Certificate",
            new List<string> { Path.GetExtension(export.Filename) });

        StorageFile? file = await picker.PickSaveFileAsync();
        if (file == null) return;

        try
        {
            await FileIO.WriteBytesAsync(file, Convert.FromBase64String(export.DataBase64));
            Say(InfoBarSeverity.Success,
                secret ? "Secret key written" : "Public key written",
                secret
                    ? "Keep that file somewhere safe, and delete it once whatever needed it has it."
                    : "Send that file to whoever needs to write to you.");
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "Could not write that file", MainWindow.Describe(ex));
        }
    }

    /// <summary>
    /// Asks which account, then shows a form whose submit handler makes the key and keeps the form
    /// open on any problem.
    /// </summary>
    async Task GenerateAsync()
    {
        if (root == null) return;

        string? accountId = await WhichAccountAsync("Make a key for which address?",
            "The secret half goes into Windows Credential Manager. Nothing is uploaded anywhere, then or ever.");
        // Null covers a cancelled prompt, the "Somebody else's key" choice and having no accounts
        // at all, and none of these can have a key made.
        if (accountId == null) return;

        var account = accounts.FirstOrDefault(entry => entry.Id == accountId);
        if (account == null) return;

        var name = new TextBox { Header = "Name", Text = account.Name };
        // Choice falls back to the first option if "ed25519" is not among the Security.Algorithms
        // values.
        var kind = Choice("Kind of key", Security.Algorithms, "ed25519");
        // The default, "730", is passed as a day count; Choice falls back to the first option if
        // it is not offered.
        var expires = Choice("Expires", Security.Expiries, "730");
        var secret = new PasswordBox { Header = "Passphrase", PlaceholderText = "Required — a secret key without one is a key anything can take" };
        var formProblem = new InfoBar { Severity = InfoBarSeverity.Error, IsClosable = false, IsOpen = false };
        var busy = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };

        var body = new StackPanel { Spacing = 10, MaxWidth = 460 };
        body.Children.Add(new TextBlock { Text = account.Email, Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(name);
        body.Children.Add(kind);
        body.Children.Add(expires);
        body.Children.Add(secret);
        body.Children.Add(busy);
        body.Children.Add(formProblem);

        // Defined inside GenerateAsync so that it can read the form controls directly.
        async void Submit(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the dialog waiting until the awaited MailCore call finishes, so
            // setting Cancel afterwards still keeps the dialog open.
            var deferral = args.GetDeferral();
            try
            {
                string typed = secret.Password;
                if (typed.Length == 0)
                {
                    formProblem.Title = "A key needs a passphrase";
                    formProblem.Message = "Without one, anything running as you can take the key.";
                    formProblem.IsOpen = true;
                    // Cancel keeps the dialog open with the problem showing instead of closing it.
                    args.Cancel = true;
                    return;
                }

                string days = Selection(expires);
                string who = name.Text;
                string algorithm = Selection(kind);

                busy.Visibility = Visibility.Visible;
                try
                {
                    // An expiry of "0" means no expiry and is passed as null; any other value is
                    // parsed, so "730" becomes 730.
                    KeyInfo made = await Task.Run(() => MailCore.KeyGenerate(
                        account.Id, account.Email, who, algorithm,
                        days == "0" ? (uint?)null : uint.Parse(days), typed));
                    // Success goes to the manager's InfoBar, which the user sees once this form
                    // closes.
                    Say(InfoBarSeverity.Success,
                        $"Key made for {account.Email}",
                        $"Its fingerprint is {made.Readable}. Export the public half and send it to whoever should be able to write to you.");
                }
                catch (Exception ex)
                {
                    formProblem.Title = "That key could not be made";
                    formProblem.Message = MainWindow.Describe(ex);
                    formProblem.IsOpen = true;
                    // The form stays open with MailCore's reason shown, so the user can change a
                    // choice and try again.
                    args.Cancel = true;
                }
                finally
                {
                    busy.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root!),
            Title = "Make a key",
            Content = body,
            PrimaryButtonText = "Make it",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += Submit;

        // The result is Primary only when Submit did not cancel, so the list is reloaded only
        // after a key was made.
        ContentDialogResult result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await ReloadAsync();
    }

    async Task UnlockAsync(KeyInfo key)
    {
        if (root == null) return;

        // A null result means the passphrase dialog was left without unlocking.
        var result = await new PassphraseDialog().ShowAsync(root, key);
        if (result == null) return;

        Say(InfoBarSeverity.Success, "Key unlocked", result.Describe());
        await ReloadAsync();
    }

    /// <summary>
    /// Tells MailCore to lock the key, then reloads so the row's chip and button change; nothing is
    /// reloaded on failure.
    /// </summary>
    async Task LockAsync(KeyInfo key)
    {
        try { await Task.Run(() => MailCore.KeyPassphraseLock(key.Fingerprint)); }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That key could not be locked", MainWindow.Describe(ex));
            return;
        }
        await ReloadAsync();
    }

    /// <summary>
    /// Confirms with wording that depends on whether the key has a secret half, then deletes it and
    /// reloads.
    /// </summary>
    async Task DeleteAsync(KeyInfo key)
    {
        if (root == null) return;

        var explain = new StackPanel { Spacing = 10, MaxWidth = 460 };
        explain.Children.Add(new TextBlock { Text = $"{key.Who} — {key.Readable}", TextWrapping = TextWrapping.Wrap });
        explain.Children.Add(new TextBlock
        {
            Text = key.HasSecret
                ? "This is one of your own keys. Deleting it removes the secret half from Windows Credential Manager, and every message ever encrypted to it becomes unreadable for good. There is no other copy and this cannot be undone. Export it first if you may ever want that mail."
                : "This is somebody else's public key. Deleting it means you can no longer encrypt to them or check their signatures until you have it again.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });

        // For own keys the primary button offers an export first and deleting moves to the
        // secondary button; the default is Cancel, so pressing Enter deletes nothing.
        var ask = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = "Delete this key?",
            Content = explain,
            PrimaryButtonText = key.HasSecret ? "Export it first…" : "Delete it",
            SecondaryButtonText = key.HasSecret ? "Delete it anyway" : null,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };

        ContentDialogResult result = await ask.ShowAsync();

        // Offer the way out before committing to the one that cannot be
        // reversed.
        if (key.HasSecret && result == ContentDialogResult.Primary)
        {
            // For S/MIME keys this exports only the public part, as Actions offers no secret
            // export for them; nothing is deleted on this path.
            await ExportAsync(key, key.Protocol != Security.Smime);
            return;
        }

        // Only the button that means delete for this kind of key gets past here: Secondary for own
        // keys, Primary for others.
        if (result != (key.HasSecret ? ContentDialogResult.Secondary : ContentDialogResult.Primary))
            return;

        try
        {
            await Task.Run(() => MailCore.KeyDelete(key.Fingerprint));
            Say(InfoBarSeverity.Success, "That key is gone", string.Empty);
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That key could not be deleted", MainWindow.Describe(ex));
        }

        // Reloads after a failure too, so the list shows what is actually stored.
        await ReloadAsync();
    }

    /// <summary>
    /// Returns the chosen account's Id, or null for "Somebody else's key", for cancel, or without
    /// asking when there are no accounts or no root.
    /// </summary>
    async Task<string?> WhichAccountAsync(string title, string explanation)
    {
        if (root == null || accounts.Count == 0) return null;

        var which = new ComboBox { Header = "Account", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The empty Tag marks this entry, so it can be told apart from a real account Id below.
        which.Items.Add(new ComboBoxItem { Content = "Somebody else's key", Tag = string.Empty });
        foreach (var entry in accounts)
            which.Items.Add(new ComboBoxItem { Content = entry.Email, Tag = entry.Id });
        which.SelectedIndex = 0;

        var body = new StackPanel { Spacing = 10, MaxWidth = 460 };
        body.Children.Add(new TextBlock { Text = explanation, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        body.Children.Add(which);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = title,
            Content = body,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;

        // An item with no string Tag is treated like the empty one, so the result is either a
        // non-empty Id or null.
        string? value = (which.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Builds a ComboBox whose items show Text and keep Value in Tag, with the item matching
    /// selected chosen, or the first if none matches.
    /// </summary>
    static ComboBox Choice(string header, IReadOnlyList<(string Value, string Text)> options, string selected)
    {
        var box = new ComboBox { Header = header, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var (value, text) in options)
        {
            var item = new ComboBoxItem { Content = text, Tag = value };
            box.Items.Add(item);
            if (value == selected) box.SelectedItem = item;
        }
        if (box.SelectedItem == null && box.Items.Count > 0) box.SelectedItem = box.Items[0];
        return box;
    }

    /// <summary>
    /// Returns the selected item's Value, or an empty string when nothing is selected.
    /// </summary>
    static string Selection(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;

    static TextBlock Caption(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.7,
        Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
    };

    /// <summary>
    /// A small rounded label used for the protocol, "Yours" and "Unlocked" marks in a row's name
    /// line.
    /// </summary>
    static FrameworkElement Chip(string text) => new Border
    {
        Padding = new Thickness(6, 0, 6, 0),
        CornerRadius = new CornerRadius(8),
        VerticalAlignment = VerticalAlignment.Center,
        Background = Chrome.Field(),
        Child = new TextBlock { Text = text, FontSize = 11 },
    };

    void Busy(bool active) =>
        working.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Sets all three parts together and reopens the bar, in case the user had closed it earlier.
    /// </summary>
    void Say(InfoBarSeverity severity, string title, string message)
    {
        note.Severity = severity;
        note.Title = title;
        note.Message = message;
        note.IsOpen = true;
    }
}
