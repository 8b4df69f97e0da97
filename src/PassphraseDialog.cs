using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>Asks for the passphrase of a key that already has one and unlocks the key with it.
/// The person can also choose to keep the passphrase in Windows Credential Manager.</summary>
internal sealed class PassphraseDialog
{
    private readonly PasswordBox entry = new()
    {
        Header = "Passphrase",
        PlaceholderText = "The passphrase protecting this key",
    };
    private readonly CheckBox remember = new()
    {
        Content = "Keep this passphrase in Windows Credential Manager",
        IsChecked = false,
    };
    private readonly InfoBar kept = new()
    {
        Severity = InfoBarSeverity.Informational,
        Title = "Nail will stop asking for this key",
        Message = "The passphrase is stored beside your account password and has no "
                  + "expiry. Anyone who can sign in to this Windows account can then read "
                  + "this mail. Without it, the key stays unlocked for fifteen minutes at "
                  + "a time.",
        IsClosable = false,
        IsOpen = false,
    };
    private readonly InfoBar problem = new()
    {
        Severity = InfoBarSeverity.Error,
        IsClosable = false,
        IsOpen = false,
        Margin = new Thickness(0, 4, 0, 0),
    };
    private readonly ProgressBar working = new()
    {
        IsIndeterminate = true,
        Visibility = Visibility.Collapsed,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>Ask for and validate the passphrase. Returns the unlocked key, or null when the
    /// dialog was closed without a successful unlock. Failures while unlocking are shown in the
    /// dialog itself.</summary>
    internal async Task<UnlockedKey?> ShowAsync(XamlRoot xamlRoot, KeyInfo key)
    {
        // The warning is shown exactly while storing is chosen.
        remember.Checked += (_, _) => kept.IsOpen = true;
        remember.Unchecked += (_, _) => kept.IsOpen = false;

        var content = new StackPanel { Spacing = 10, MaxWidth = 460 };
        content.Children.Add(new TextBlock
        {
            Text = key.Who + " — " + key.Readable,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        });
        content.Children.Add(entry);
        content.Children.Add(remember);
        content.Children.Add(kept);
        content.Children.Add(working);
        content.Children.Add(problem);

        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = Chrome.ThemeOf(xamlRoot),
            Title = "Unlock this key",
            Content = content,
            PrimaryButtonText = "Unlock",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };

        UnlockedKey? opened = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Keep this dialog up until the passphrase has been checked, so that a failure
            // can be shown in place and the person can try again.
            var hold = args.GetDeferral();
            try
            {
                var typed = entry.Password;
                if (typed.Length == 0)
                {
                    Complain("Type the passphrase for this key", string.Empty);
                    // Cancel keeps the dialog open. It closes only after a successful unlock, with
                    // the result in opened.
                    args.Cancel = true;
                    return;
                }

                var keep = remember.IsChecked == true;
                Busy(true);
                try
                {
                    // Runs off the UI thread so the dialog stays responsive and the progress bar
                    // animates. The passphrase and checkbox are read above because controls must
                    // be read on the UI thread.
                    opened = await Task.Run(() => MailCore.KeyPassphraseUnlock(key.Fingerprint, typed, keep));
                }
                catch (MailCoreException error)
                {
                    var (title, detail, wrongPassphrase) = Security.Explain(Security.Diagnose(error.Kind, error.Message));
                    Complain(title, detail);
                    args.Cancel = true;
                    // Only a wrong passphrase clears the field. Other failures keep the typed text
                    // for another try.
                    if (wrongPassphrase)
                    {
                        entry.Password = string.Empty;
                        entry.Focus(FocusState.Programmatic);
                    }
                }
                catch (Exception error)
                {
                    Complain("That key could not be unlocked", MainWindow.Describe(error));
                    args.Cancel = true;
                }
                finally
                {
                    Busy(false);
                }
            }
            finally
            {
                // Completed in the outer finally so that every path, including the early return
                // for an empty passphrase, lets the dialog resume.
                hold.Complete();
            }
        };

        await dialog.ShowAsync();
        // Null when cancelled, or when the dialog was closed without a successful unlock.
        return opened;
    }

    /// <summary>Asks for a passphrase with the given title, header and optional explanation.
    /// Returns what was typed, or null when the person cancelled.</summary>
    internal static async Task<string?> ForFileAsync(XamlRoot xamlRoot, string title, string header,
        string explanation)
    {
        var entry = new PasswordBox { Header = header };
        var content = new StackPanel { Spacing = 10, MaxWidth = 460 };
        // An empty explanation adds no text block.
        if (explanation.Length > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = explanation,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.8,
            });
        }
        content.Children.Add(entry);
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = Chrome.ThemeOf(xamlRoot),
            Title = title,
            Content = content,
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        var result = await dialog.ShowAsync();
        // Null only on Cancel or dismissal. Pressing Continue with nothing typed returns an empty
        // string.
        return result == ContentDialogResult.Primary ? entry.Password : null;
    }

    private void Complain(string title, string detail)
    {
        problem.Title = title;
        problem.Message = detail;
        problem.IsOpen = true;
    }

    /// <summary>While the unlock is running the progress bar shows and any earlier problem
    /// is hidden.</summary>
    private void Busy(bool active)
    {
        working.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (active)
        {
            // Only the busy state clears the problem. The catch blocks run before the finally, so
            // Busy(false) must leave their message showing.
            problem.IsOpen = false;
        }
    }
}
