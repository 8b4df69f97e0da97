/*
 * Builds a dialog that collects one mail account's name, address, servers and credentials. It
 * tests them through MailCore.AddAccount on a worker thread and returns the record only when that
 * call succeeds; on failure the dialog stays open and shows the reason. Until the user edits a
 * host field, the host fields follow the address's domain or the chosen OAuth provider. The
 * serversTyped and filling flags keep the dialog's own writes from counting as user edits. Each
 * security box moves its port while that port is still a standard one, and a static helper class
 * checks, parses and splits recipient addresses typed elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

// The dialog that adds one account, testing both servers before anything is
// stored, and the helpers that read the recipient addresses people type.
internal sealed class AccountDialog
{
    private readonly TextBox name = Field("Your name", null);
    private readonly TextBox email = Field("Email address", "you@example.com");
    private readonly TextBox imapHost = Field("IMAP server", "imap.example.com");
    private readonly TextBox smtpHost = Field("SMTP server", "smtp.example.com");
    /// <summary>
    /// Starts at 993 to match the SSL/TLS choice that imapSecurity starts with; Follow swaps it
    /// with 143 when STARTTLS is picked.
    /// </summary>
    private readonly NumberBox imapPort = new()
    {
        Header = "Port", Value = 993, Minimum = 1, Maximum = 65535,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    /// <summary>
    /// Starts at 465 for SSL/TLS; Follow swaps it with 587 for STARTTLS.
    /// </summary>
    private readonly NumberBox smtpPort = new()
    {
        Header = "Port", Value = 465, Minimum = 1, Maximum = 65535,
        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly PasswordBox password = new() { Header = "Password", PlaceholderText = "Password or app password" };
    private readonly ComboBox imapSecurity = Security("SSL/TLS");
    private readonly ComboBox smtpSecurity = Security("SSL/TLS");
    /// <summary>
    /// ShowAsync adds the items in the order password, then OAuth, and UsesOAuth relies on that
    /// order by testing for index 1.
    /// </summary>
    private readonly ComboBox method = new() { Header = "Sign in with", HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly OAuthPanel oauth = new();

    // Whether the user has chosen the servers by hand. Until they have, typing an
    // address fills them in from the domain, because for most accounts that domain
    // is right and typing the same two host names just to be safe is the friction.
    private bool serversTyped;
    /// <summary>
    /// True only while Fill runs a write, so the TextChanged handlers that call Typed ignore
    /// changes the dialog makes itself.
    /// </summary>
    private bool filling;

    /// <summary>
    /// Show opens this with a message, and Busy closes it when a new test starts so an old error is
    /// not left beside the spinner.
    /// </summary>
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        Title = "Could not add this account",
        IsClosable = false,
        IsOpen = false,
        Margin = new Thickness(0, 4, 0, 0),
    };
    // Shown only while the servers are being tested.
    private readonly ProgressBar working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };

    private static TextBox Field(string header, string? placeholder) => new()
    {
        Header = header, PlaceholderText = placeholder ?? string.Empty, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false,
    };

    /// <summary>
    /// The item order matters: Follow, Preset and Scheme all treat index 1 as STARTTLS and any
    /// other index as SSL/TLS.
    /// </summary>
    private static ComboBox Security(string selected)
    {
        ComboBox box = new() { Header = "Security", HorizontalAlignment = HorizontalAlignment.Stretch };
        box.Items.Add("SSL/TLS");
        box.Items.Add("STARTTLS");
        box.SelectedItem = selected;
        return box;
    }

    /// <summary>
    /// Returns the record that passed the server test, or null when the dialog is cancelled; every
    /// handler the form needs is attached here, before the dialog is shown.
    /// </summary>
    internal async Task<AccountRecord?> ShowAsync(XamlRoot xamlRoot)
    {
        // Any edit to a host field marks the servers as chosen by hand, unless Fill is running.
        imapHost.TextChanged += (_, _) => Typed();
        smtpHost.TextChanged += (_, _) => Typed();
        email.TextChanged += (_, _) =>
        {
            // The OAuth panel signs in as the typed address.
            oauth.SignInAs(email.Text);
            // The domain guess applies only to password sign-in; with OAuth, the provider's preset
            // supplies the hosts.
            if (!UsesOAuth && !serversTyped)
            {
                Guess();
            }
        };
        method.Items.Add("Password");
        method.Items.Add("OAuth2 — Gmail, Outlook and Office 365");
        method.SelectedIndex = 0;
        method.SelectionChanged += (_, _) => ShowMethod();
        oauth.ProviderChosen += Preset;
        // Applies the initial choice (password) once, which resets the server fields; Guess then
        // finds no address and leaves them as they are.
        ShowMethod();

        Follow(imapSecurity, imapPort, 993, 143);
        Follow(smtpSecurity, smtpPort, 465, 587);

        ContentDialog dialog = new()
        {
            XamlRoot = xamlRoot,
            RequestedTheme = Chrome.ThemeOf(xamlRoot),
            Title = "Add account",
            Content = Form(),
            PrimaryButtonText = "Test and add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        // Stays null unless AddAccount returns without throwing, so a cancel or a failed test
        // returns null.
        AccountRecord? added = null;
        // The dialog waits on a deferral while both servers are tested, and stays
        // open when the test fails.
        dialog.PrimaryButtonClick += async (current, args) =>
        {
            // The deferral is completed in the finally block on every path, including the early
            // returns, so the dialog can neither close mid-test nor hang.
            ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                string? problem = Missing();
                if (problem is not null)
                {
                    // Cancelling the click keeps the dialog open so the person can correct the
                    // field named in the message.
                    args.Cancel = true;
                    Show(problem);
                    return;
                }

                AccountRecord candidate = ToRecord();
                string secret;
                if (UsesOAuth)
                {
                    // A null blob means there is no usable sign-in yet; blocked may carry the
                    // panel's own reason.
                    TokenBlob? blob = oauth.Collect(out string? blocked);
                    if (blob is null)
                    {
                        args.Cancel = true;
                        Show(blocked ?? "Sign in before adding this account.");
                        return;
                    }
                    secret = blob.ToJson();
                }
                else
                {
                    secret = password.Password;
                }

                // Disabling the primary button stops a second click from starting another test
                // while this one runs.
                current.IsPrimaryButtonEnabled = false;
                Busy(true);
                // The handshake is blocking; doing it on a thread keeps the spinner
                // animating.
                await Task.Run(() => MailCore.AddAccount(candidate, secret));
                // Set only after a successful test; because Cancel is still false, the dialog then
                // closes and ShowAsync returns this record.
                added = candidate;
            }
            catch (Exception error)
            {
                args.Cancel = true;
                Show(Explain(error));

                // A rejected password points at the password; anything else at the servers.
                UIElement target = error is MailCoreException core && core.IsAuthenticationFailure && !UsesOAuth ? password : imapHost;
                target.StartBringIntoView();
            }
            finally
            {
                Busy(false);
                current.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
        return added;
    }

    /// <summary>
    /// Example for IMAP (993, 143): with the port at 993, picking STARTTLS (index 1) sets 143; a
    /// typed 1993 is left alone, and a cleared box (NaN) gets the standard port.
    /// </summary>
    private static void Follow(ComboBox security, NumberBox port, double implicitTls, double startTls) =>
        security.SelectionChanged += (_, _) =>
        {
            double expected = security.SelectedIndex == 1 ? startTls : implicitTls;
            if (port.Value == implicitTls || port.Value == startTls || double.IsNaN(port.Value))
            {
                // A port the person typed is kept; a standard one follows the security choice.
                port.Value = expected;
            }
        };

    private UIElement Form()
    {
        // Three columns: the host takes the spare width, the port 96 and the security box 124; row
        // 0 is IMAP and row 1 is SMTP.
        Grid grid = new() { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        for (int row = 0; row < 2; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        Place(grid, imapHost, 0, 0);
        Place(grid, imapPort, 0, 1);
        Place(grid, imapSecurity, 0, 2);
        Place(grid, smtpHost, 1, 0);
        Place(grid, smtpPort, 1, 1);
        Place(grid, smtpSecurity, 1, 2);

        StackPanel stack = new() { Spacing = 12, Width = 460 };
        stack.Children.Add(name);
        stack.Children.Add(email);
        stack.Children.Add(method);
        stack.Children.Add(oauth.View);
        stack.Children.Add(grid);
        stack.Children.Add(password);
        stack.Children.Add(new TextBlock
        {
            Text = "Both servers are tested before anything is saved. The password or sign-in goes straight into "
                 + "Windows Credential Manager and is never written to the message cache.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"] as Style,
        });

        StackPanel status = new() { Spacing = 4 };
        status.Children.Add(working);
        status.Children.Add(problem);

        // The form scrolls in the star row, capped at 520 high, while the progress bar and error
        // sit in the auto row below it, so they stay visible however far the form is scrolled.
        Grid bar = new();
        bar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        ScrollViewer scroller = new() { Content = stack, MaxHeight = 520 };
        Place(bar, scroller, 0, 0);
        Place(bar, status, 1, 0);
        return bar;
    }

    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    private bool UsesOAuth => method.SelectedIndex == 1;

    private void ShowMethod()
    {
        bool oauthSelected = UsesOAuth;
        oauth.View.Visibility = oauthSelected ? Visibility.Visible : Visibility.Collapsed;
        password.Visibility = oauthSelected ? Visibility.Collapsed : Visibility.Visible;

        // Picking OAuth applies the current provider's preset even over hosts typed by hand.
        // Switching back to password, when the hosts were never typed, resets hosts, security and
        // ports to the defaults and then guesses again from the address.
        if (oauthSelected)
        {
            oauth.SignInAs(email.Text);
            Preset(oauth.Chosen);
        }
        else if (!serversTyped)
        {
            Fill(() => { imapHost.Text = string.Empty; smtpHost.Text = string.Empty;
                         imapSecurity.SelectedIndex = 0; smtpSecurity.SelectedIndex = 0;
                         imapPort.Value = 993; smtpPort.Value = 465; });
            Guess();
        }
    }

    private void Typed()
    {
        // Writes made inside Fill leave serversTyped unchanged; once set, nothing in this class
        // clears it.
        if (!filling)
        {
            serversTyped = true;
        }
    }

    // Fills the servers from the domain half of the address, keeping the ports
    // as they are.
    private void Guess()
    {
        string[] parts = email.Text.Split('@');
        if (parts.Length != 2 || !parts[1].Contains('.'))
        {
            return;
        }

        Fill(() => { imapHost.Text = $"imap.{parts[1]}"; smtpHost.Text = $"smtp.{parts[1]}"; });
    }

    // Marks writes made by the dialog itself, so they do not count as the user
    // choosing the servers by hand.
    private void Fill(Action write)
    {
        // The flag is cleared in finally, so an exception thrown by write cannot leave later user
        // edits ignored.
        filling = true;
        try
        {
            write();
        }
        finally
        {
            filling = false;
        }
    }

    /// <summary>
    /// Overwrites the host, port and security of both servers; a security value of "StartTls"
    /// selects index 1, and any other value selects SSL/TLS.
    /// </summary>
    private void Preset(OAuthProvider chosen)
    {
        Fill(() =>
        {
            imapHost.Text = chosen.ImapHost;
            imapPort.Value = chosen.ImapPort;
            imapSecurity.SelectedIndex = chosen.ImapSecurity == "StartTls" ? 1 : 0;
            smtpHost.Text = chosen.SmtpHost;
            smtpPort.Value = chosen.SmtpPort;
            smtpSecurity.SelectedIndex = chosen.SmtpSecurity == "StartTls" ? 1 : 0;
        });
    }

    /// <summary>
    /// Returns the message for the first problem found, checked in the order the fields appear, or
    /// null when the form can be tested. The address check looks only for an '@', and the password
    /// is required only for password sign-in.
    /// </summary>
    private string? Missing()
    {
        if (name.Text.Trim().Length == 0)
        {
            return "Enter the name you want on outgoing mail.";
        }
        if (!email.Text.Contains('@'))
        {
            return "Enter the account's email address.";
        }
        if (imapHost.Text.Trim().Length == 0)
        {
            return "Enter the IMAP server.";
        }
        if (smtpHost.Text.Trim().Length == 0)
        {
            return "Enter the SMTP server.";
        }
        if (!UsesOAuth && password.Password.Length == 0)
        {
            return "Enter the account's password.";
        }
        return null;
    }

    /// <summary>
    /// Each call makes a new GUID id. Both servers take the trimmed address as their user and share
    /// one authentication kind, and the final argument is always null.
    /// </summary>
    private AccountRecord ToRecord()
    {
        string address = email.Text.Trim();
        string authentication = UsesOAuth ? MailCore.OAuth2Auth : MailCore.PasswordAuth;
        return new AccountRecord(
            Guid.NewGuid().ToString(),
            name.Text.Trim(),
            address,
            new ServerRecord(imapHost.Text.Trim(), Port(imapPort, 993), address, Scheme(imapSecurity), authentication),
            new ServerRecord(smtpHost.Text.Trim(), Port(smtpPort, 465), address, Scheme(smtpSecurity), authentication),
            null);
    }

    /// <summary>
    /// A cleared (NaN) or non-positive value falls back to the standard port; any other value is
    /// cut to an int, so 587.9 becomes 587.
    /// </summary>
    private static int Port(NumberBox box, int fallback) => double.IsNaN(box.Value) || box.Value <= 0 ? fallback : (int)box.Value;

    private static string Scheme(ComboBox security) => security.SelectedIndex == 1 ? "StartTls" : "Tls";

    private void Busy(bool busy)
    {
        working.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            problem.IsOpen = false;
        }
    }

    private void Show(string message)
    {
        problem.Message = message;
        problem.IsOpen = true;
    }

    // What the user needs to act on: a plain sentence for the failures that have
    // one, otherwise every distinct message in the exception chain.
    private static string Explain(Exception error)
    {
        if (error is MailCoreException auth && auth.IsAuthenticationFailure)
        {
            return "The server rejected these credentials. An account signing in with a password and "
                 + "two-factor authentication needs an app password rather than your normal one; Gmail and Office 365 "
                 + "need OAuth2, which is the other choice above."
                 + Detail(auth.Message);
        }
        if (error is MailCoreException unreachable && unreachable.IsOffline)
        {
            return "Neither server could be reached. Check the host names and the connection." + Detail(unreachable.Message);
        }
        string text = Flatten(error);
        return text.Length > 0 ? text : $"{error.GetType().Name} with no description (HRESULT 0x{error.HResult:X8}).";
    }

    /// <summary>
    /// Walks the InnerException chain, taking Shown from MailCore exceptions and Message from any
    /// other. It trims each text, skips blanks and exact repeats, and joins the rest; for example,
    /// an outer "Connect failed" with an inner "Connect failed" and then "Timeout" gives "Connect
    /// failed — Timeout".
    /// </summary>
    private static string Flatten(Exception error)
    {
        List<string> parts = new();
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            string text = (current is MailCoreException core ? core.Shown : current.Message)?.Trim() ?? string.Empty;
            if (text.Length > 0 && !parts.Contains(text))
            {
                parts.Add(text);
            }
        }
        return string.Join(" — ", parts);
    }

    // Puts the engine's own reason in a paragraph of its own after the sentence
    // saying what kind of failure this was.
    private static string Detail(string message) => message.Trim().Length > 0 ? $"\n\n{message.Trim()}" : string.Empty;
}

// Reading the addresses people type: checking one, taking the mailbox out of
// `Name <address>`, splitting a box into recipients and comparing two addresses
// without regard to case or surrounding spaces.
internal static class Addresses
{
    // What ends one recipient and begins the next. A separator inside a quoted
    // name does not split it.
    internal static readonly char[] Separators = [',', ';', '\n', '\r'];

    // Whether the text has the shape of a single address.
    internal static bool Valid(string email)
    {
        string trimmed = email.Trim();
        int at = trimmed.IndexOf('@');
        return at > 0
            && at == trimmed.LastIndexOf('@')
            && at < trimmed.Length - 1
            && !trimmed.Any(char.IsWhiteSpace)
            && trimmed.LastIndexOf('.') > at;
    }

    // A recipient from `Name <address>` or a bare address.
    internal static RecipientRecord? Parse(string? typed)
    {
        // Outer quotes are removed first. LastIndexOf picks the last angle-bracketed part, and
        // empty brackets give null. Text without brackets becomes the mailbox as it stands,
        // without a Valid check.
        string text = (typed ?? string.Empty).Trim().Trim('"');
        if (text.Length == 0)
        {
            return null;
        }

        int open = text.LastIndexOf('<');
        int close = text.LastIndexOf('>');
        if (open >= 0 && close > open)
        {
            string mailbox = text[(open + 1)..close].Trim();
            if (mailbox.Length == 0)
            {
                return null;
            }
            string display = text[..open].Trim().Trim('"', '\'');
            return new RecipientRecord(mailbox, display.Length == 0 ? null : display);
        }
        return new RecipientRecord(text, null);
    }

    // The recipients that a separator has finished, and the text still being typed
    // after the last one.
    internal static (List<string> Complete, string Remainder) Split(string typed)
    {
        // Text with no separator at all is returned whole as the remainder, so nothing is
        // finished.
        if (typed.IndexOfAny(Separators) < 0)
        {
            return (new List<string>(), typed);
        }

        List<string> complete = new();
        int start = 0;
        bool quoted = false;
        for (int index = 0; index < typed.Length; index++)
        {
            char current = typed[index];
            if (current == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && Array.IndexOf(Separators, current) >= 0)
            {
                complete.Add(typed[start..index]);
                start = index + 1;
            }
        }
        return (complete, typed[start..].TrimStart());
    }

    internal static bool Same(string left, string right) =>
        left.Trim().Equals(right.Trim(), StringComparison.OrdinalIgnoreCase);
}
