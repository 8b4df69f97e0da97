/*
 * Runs the cloud service dialog: one of three screens (sign-in, account and sync controls, or a
 * newly made recovery code) is rebuilt inside a single panel from the fields status, code and
 * joining. Every button hands its service call to RunAsync, which runs it on a worker thread, dims
 * the panel, reports any failure in the info bar and then redraws. Calls that change sync fetch
 * the status again in the same worker call, so the redraw matches the service. The dialog refuses
 * to close while a request runs or while a recovery code is on screen.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Nail.WinUI;

// Nail Cloud: sign in, turn sync on or join it with a recovery code, and show a new code when one
// is made. Everything that can fail asks the network, so every answer is taken off the UI thread
// and the dialog says something while it waits.
internal sealed class CloudDialog
{
    // The last address signed into, kept so a second try is one click rather than a second paste.
    // It is an address, not a secret.
    private const string LastRelaySetting = "device.cloud_last_url";

    /// <summary>
    /// Sent with the sign-in request.
    /// </summary>
    private readonly string appVersion;
    /// <summary>
    /// Cleared and refilled by every Draw, and dimmed by RunAsync while a request runs.
    /// </summary>
    private readonly StackPanel body;
    private readonly ProgressBar working;
    private readonly InfoBar told;
    /// <summary>
    /// Filled from the saved setting when the dialog opens.
    /// </summary>
    private readonly TextBox relay;
    private readonly TextBox email;
    private readonly PasswordBox password;
    private readonly TextBox typedCode;
    /// <summary>
    /// Null until ShowAsync runs, so Draw checks it before touching the close button.
    /// </summary>
    private ContentDialog? dialog;
    /// <summary>
    /// Last status the service returned. While it is null or not signed in, Draw shows the sign-in
    /// screen.
    /// </summary>
    private CloudStatus? status;
    private string? code;
    private bool joining;
    /// <summary>
    /// True for the length of RunAsync, and it blocks closing.
    /// </summary>
    private bool busy;

    // True once a sync pulled data in.
    internal bool ProfileChanged { get; private set; }
    /// <summary>
    /// Null-forgiving: it stays null if no status fetch has succeeded yet.
    /// </summary>
    internal CloudStatus Status => status!;

    /// <summary>
    /// The input controls are made once and reused on every redraw, so typed text survives a Draw.
    /// </summary>
    internal CloudDialog(string appVersion)
    {
        this.appVersion = appVersion;
        body = new StackPanel { Spacing = 12, Width = 480 };
        working = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        told = new InfoBar { IsClosable = false, IsOpen = false };
        relay = new TextBox { Header = "Nail Cloud address", PlaceholderText = "https://cloud.example.org", IsSpellCheckEnabled = false };
        email = new TextBox { Header = "Email address", IsSpellCheckEnabled = false };
        password = new PasswordBox { Header = "Password" };
        // Upper casing turns a code typed in lowercase into uppercase before it is read.
        typedCode = new TextBox
        {
            Header = "Recovery code",
            PlaceholderText = "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ-2345-6789",
            IsSpellCheckEnabled = false,
            CharacterCasing = CharacterCasing.Upper,
            FontFamily = new FontFamily("Cascadia Mono, Consolas")
        };
    }

    internal async Task ShowAsync(XamlRoot xamlRoot)
    {
        // Content is set only once; after that, only the children of body change.
        dialog = new ContentDialog { XamlRoot = xamlRoot, RequestedTheme = Chrome.ThemeOf(xamlRoot), Title = "Nail Cloud", Content = Frame(), CloseButtonText = "Close" };
        // Cancelling here covers every way of closing, not only the Close button.
        dialog.Closing += (_, args) => { if (busy || code != null) args.Cancel = true; };
        dialog.Opened += async (_, _) =>
        {
            try
            {
                // The setting is read off the UI thread, and a null result becomes an empty field.
                relay.Text = await Task.Run(() => MailCore.Setting(LastRelaySetting)) ?? string.Empty;
            }
            catch (Exception)
            {
                // Only a convenience: an empty address field is fine.
            }
            // Runs after the address is filled. The status it returns decides which screen the
            // redraw in RunAsync shows.
            await RunAsync(() => MailCore.CloudStatus(true), next => status = next);
        };
        // Returns only after the dialog has closed.
        await dialog.ShowAsync();
    }

    private UIElement Frame()
    {
        StackPanel frame = new StackPanel { Spacing = 12 };
        frame.Children.Add(body);
        frame.Children.Add(working);
        frame.Children.Add(told);
        return frame;
    }

    // Every request runs off the UI thread, because each one may block for as long as the
    // network does. Returns whether it worked.
    private async Task<bool> RunAsync<T>(Func<T> work, Action<T> took)
    {
        // These steps come before the await, so a second click cannot start another request while
        // this one runs.
        busy = true;
        working.Visibility = Visibility.Visible;
        told.IsOpen = false;
        body.IsHitTestVisible = false;
        body.Opacity = 0.6;
        try
        {
            // Work runs on the thread pool. The continuation, and so took, resumes on the UI
            // context that called RunAsync.
            T answer = await Task.Run(work);
            // took runs only on success, so a failed request leaves status and code as they were.
            took(answer);
            return true;
        }
        catch (Exception refused)
        {
            // A failed authentication while the last status says signed in switches the account
            // screen to asking for a recovery code.
            if (refused is MailCoreException mail && mail.IsAuthenticationFailure && status is { SignedIn: true })
                joining = true;
            Say(InfoBarSeverity.Error, CloudWords.Explain(refused));
            return false;
        }
        finally
        {
            // Runs on success and on failure. The message set by Say stays visible because Draw
            // does not touch the info bar.
            busy = false;
            working.Visibility = Visibility.Collapsed;
            body.IsHitTestVisible = true;
            body.Opacity = 1;
            Draw();
        }
    }

    private void Say(InfoBarSeverity severity, string message)
    {
        told.Severity = severity;
        told.Message = message;
        told.IsOpen = true;
    }

    // Everything the dialog can show is one of these three screens; redrawing replaces it.
    private void Draw()
    {
        // Clearing first detaches the reused controls, which a XAML element needs because it can
        // have only one parent.
        body.Children.Clear();

        if (dialog is { } open)
            open.CloseButtonText = code is null ? "Close" : string.Empty;

        // The code screen takes priority over everything else, then sign-in, then the account
        // screen.
        if (code is { } revealed)
        {
            DrawCode(revealed);
            return;
        }
        if (status is not { SignedIn: true })
        {
            DrawSignIn();
            return;
        }
        DrawAccount(status);
    }

    private static TextBlock Prose(string text, double opacity = 0.8)
        => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = opacity };

    private static StackPanel Row(params UIElement[] children)
    {
        StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (UIElement child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// The accent style is looked up in the application resources. The click handler awaits
    /// pressed.
    /// </summary>
    private static Button Action(string label, Func<Task> pressed, bool accent = false, bool enabled = true)
    {
        Button button = new Button { Content = label, IsEnabled = enabled };
        if (accent) button.Style = Application.Current.Resources["AccentButtonStyle"] as Style;
        button.Click += async (_, _) => await pressed();
        return button;
    }

    private void DrawSignIn()
    {
        body.Children.Add(Prose("Nail Cloud keeps your mail accounts and settings the same on every device. They are encrypted on this PC first; the service stores what it cannot read. It never sees your mail."));
        body.Children.Add(relay);
        body.Children.Add(email);
        body.Children.Add(password);
        body.Children.Add(Prose("This is your Nail Cloud password, not a mail password. It is sent once to sign this PC in and is not kept.", 0.65));
        body.Children.Add(Row(Action("Sign in", SignInAsync, accent: true)));
    }

    private async Task SignInAsync()
    {
        // Address and email are trimmed; the password is used exactly as typed.
        string address = relay.Text.Trim();
        string who = email.Text.Trim();
        string secret = password.Password;
        if (address.Length == 0 || who.Length == 0 || secret.Length == 0)
        {
            Say(InfoBarSeverity.Warning, "Enter the address, your email address and your password.");
            return;
        }
        // The password box is cleared only when sign-in succeeded.
        if (await RunAsync(() =>
        {
            CloudStatus account = MailCore.CloudSignIn(address, who, secret, appVersion);
            // Keep the address rather than asking for it again next time.
            MailCore.SetSetting(LastRelaySetting, account.Url);
            return account;
        }, next => status = next))
            password.Password = string.Empty;
    }

    private void DrawAccount(CloudStatus signedIn)
    {
        StackPanel who = new StackPanel { Spacing = 2 };
        who.Children.Add(new TextBlock { Text = signedIn.Email, Style = Application.Current.Resources["BodyStrongTextBlockStyle"] as Style });
        who.Children.Add(new TextBlock
        {
            Text = signedIn.Plan.Length > 0 ? $"{CloudWords.Host(signedIn.Url)} · {signedIn.Plan}" : CloudWords.Host(signedIn.Url),
            Opacity = 0.7,
            Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
        });
        body.Children.Add(who);

        // Trouble returning null means no notice. The "unreachable" state gets an informational
        // bar; any other notice gets a warning.
        if (CloudWords.Trouble(signedIn) is { } notice)
            body.Children.Add(new InfoBar
            {
                Severity = signedIn.State == "unreachable" ? InfoBarSeverity.Informational : InfoBarSeverity.Warning,
                Message = notice,
                IsClosable = false,
                IsOpen = true
            });

        body.Children.Add(new TextBlock
        {
            Text = "Sync",
            Style = Application.Current.Resources["BodyStrongTextBlockStyle"] as Style,
            Margin = new Thickness(0, 6, 0, 0)
        });

        bool someoneElse = signedIn.Sync.SetUpElsewhere;
        // Either flag replaces the usual sync controls with the recovery-code prompt.
        if (joining || someoneElse)
        {
            body.Children.Add(Prose((someoneElse ? "Sync is already on for this account on another device. " : string.Empty)
                + "Enter the recovery code from the device sync was turned on with, or the newest one if it has been replaced since. What is already on this PC is kept and merged in."));
            body.Children.Add(typedCode);
            // Cancel is offered only when joining was chosen here; when sync is set up elsewhere,
            // joining is the only way forward.
            body.Children.Add(someoneElse
                ? Row(Action("Join sync", JoinAsync, accent: true))
                : Row(
                    Action("Join sync", JoinAsync, accent: true),
                    Action("Cancel", () => { joining = false; Draw(); return Task.CompletedTask; })));
            if (someoneElse)
                body.Children.Add(Prose("Lost the code? Make a new one on a device that is already syncing.", 0.65));
        }
        else if (signedIn.Sync.Enabled)
        {
            body.Children.Add(Prose($"Your accounts, their passwords and your settings are kept the same on every device that has joined. Last synced {CloudWords.Ago(signedIn.Sync.SyncedAt, DateTimeOffset.Now)}."));
            body.Children.Add(Row(
                Action("Sync now", SyncAsync, enabled: signedIn.Serving),
                Action("Stop syncing on this PC", StopAsync)));
            body.Children.Add(Prose("Lost the recovery code, or think somebody else has seen it? Make a new one here. Your other devices will ask for it the next time they sync.", 0.65));
            body.Children.Add(Row(Action("New recovery code", NewCodeAsync, enabled: signedIn.Serving)));
        }
        else
        {
            body.Children.Add(Prose("Off on this PC. Turning it on sends your accounts, their passwords and your settings to Nail Cloud, encrypted with a key only your devices have."));
            body.Children.Add(Row(
                Action("Turn on sync", StartAsync, accent: true, enabled: signedIn.Serving),
                Action("I have a recovery code", () => { joining = true; Draw(); return Task.CompletedTask; }, enabled: signedIn.Serving)));
        }

        StackPanel account = Row(Action("Sign out", SignOutAsync));
        // Manage account appears only for a non-empty absolute URI, and it is inserted first so it
        // sits before Sign out.
        if (signedIn.AccountUrl is { Length: > 0 } page && Uri.TryCreate(page, UriKind.Absolute, out Uri? link))
            account.Children.Insert(0, Action("Manage account", async () => await Windows.System.Launcher.LaunchUriAsync(link)));
        account.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(account);
    }

    // Everything that changes the data is reported back, and the status is fetched again
    // because what is on screen may have changed with it.
    private async Task Applied(Func<CloudSyncReport> work)
    {
        CloudSyncReport? report = null;
        // Both calls run in one worker call; if either throws, neither report nor status is
        // assigned.
        bool worked = await RunAsync(
            () => (work(), MailCore.CloudStatus(false))!,
            answer => { report = answer.Item1; status = answer.Item2; });
        if (worked && report is not null)
        {
            // With |=, ProfileChanged stays true once any sync has pulled data in.
            ProfileChanged |= report.Pulled;
            Say(InfoBarSeverity.Success, CloudWords.Told(report));
        }
    }

    private Task SyncAsync() => Applied(MailCore.CloudSync);

    private async Task JoinAsync()
    {
        // The untrimmed text is passed on; it is trimmed only for the emptiness check.
        string typed = typedCode.Text;
        if (typed.Trim().Length == 0)
        {
            Say(InfoBarSeverity.Warning, "Enter the recovery code.");
            return;
        }
        // The typed code is only cleared once the join has brought back a new status.
        CloudStatus? before = status;
        // status is replaced only when the join and the status fetch both succeed, so a changed
        // reference means success.
        await Applied(() => MailCore.CloudSyncJoin(typed));
        if (!ReferenceEquals(before, status))
        {
            typedCode.Text = string.Empty;
            joining = false; // the screen that was asking for one is gone now
            Draw();
        }
    }

    /// <summary>
    /// Only StartAsync passes alreadySetUp true, so only a failed attempt to turn sync on can fall
    /// back to the join prompt.
    /// </summary>
    private Task StartAsync() => ShowCodeAsync(MailCore.CloudSyncStart, alreadySetUp: true);
    private Task NewCodeAsync() => ShowCodeAsync(MailCore.CloudSyncNewCode, alreadySetUp: false);

    private async Task ShowCodeAsync(Func<CloudRecoveryCode> ask, bool alreadySetUp)
    {
        // The code and the fresh status are set together, and the redraw in RunAsync then shows
        // the code screen.
        bool shown = await RunAsync(() => (ask().Code, MailCore.CloudStatus(false))!, answer => { code = answer.Item1; status = answer.Item2; });

        // Turning sync on failed while it is still off here: offer to join with an existing code instead.
        if (!shown && alreadySetUp && status is { Sync.Enabled: false })
        {
            joining = true;
            Draw();
        }
    }

    /// <summary>
    /// Stops sync, then fetches the status so the account screen shows sync as it now is.
    /// </summary>
    private Task StopAsync() => RunAsync(() => { MailCore.CloudSyncStop(); return MailCore.CloudStatus(false)!; }, next => status = next);

    /// <summary>
    /// Clearing joining keeps a later sign-in from opening straight onto the recovery-code prompt.
    /// </summary>
    private Task SignOutAsync() => RunAsync(
        () => { MailCore.CloudSignOut(); return MailCore.CloudStatus(false)!; },
        next => { status = next; joining = false; });

    // The code is shown once. It is the key everything was encrypted with, and the service
    // never sees it, so there is no copy to put back — only this screen, once.
    private void DrawCode(string shown)
    {
        body.Children.Add(new TextBlock { Text = "Your recovery code", Style = Application.Current.Resources["BodyStrongTextBlockStyle"] as Style });
        body.Children.Add(new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = new TextBlock
            {
                Text = shown,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 16,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        });
        body.Children.Add(Prose("Every other device needs this code to join sync. It is the key your accounts and settings are encrypted with before they leave this PC, and Nail Cloud is never given it."));
        body.Children.Add(new InfoBar
        {
            Severity = InfoBarSeverity.Warning,
            Title = "It cannot be shown again",
            Message = "Write it down or keep it in a password manager now. If you lose it and no device is still signed in, nobody can open what was synced — not you, and not us.",
            IsClosable = false,
            IsOpen = true
        });

        // The button keeps reading "Copied" until the next redraw replaces it.
        Button copy = new Button { Content = "Copy" };
        copy.Click += (_, _) =>
        {
            DataPackage package = new DataPackage();
            package.SetText(shown);
            // Puts the code on the system clipboard as plain text.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            copy.Content = "Copied";
        };
        // Clearing code lets the dialog close again and returns it to the account screen.
        body.Children.Add(Row(copy, Action("I have saved it", () => { code = null; Draw(); return Task.CompletedTask; }, accent: true)));
    }
}
