/*
 * Builds sections of the settings sheet and runs cloud sync in the background. The sections cover
 * renaming an account, the daily update check, and profile export and import. Buttons that start
 * longer work store that work in afterSettings and hide the sheet instead of running it inside the
 * sheet. Cloud sync runs on a ten-minute timer and on each window activation. A one-minute
 * throttle and a running flag keep these triggers from overlapping. When a pull brings anything
 * in, the window drops its loaded mail state and reads it again. The remaining helpers store a
 * changed account record and build combo boxes whose items carry their values in Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    async void CloudClicked(object sender, RoutedEventArgs args) => await CloudAsync();

    Microsoft.UI.Xaml.FrameworkElement NameSection(AccountRecord owner)
    {
        var name = new Microsoft.UI.Xaml.Controls.TextBox
        {
            Header = "Account name",
            Text = owner.Name,
            MaxLength = 120,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        var note = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"What {owner.Email} is called here. It does not change the name your mail is sent under.",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Opacity = 0.75,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"] as Microsoft.UI.Xaml.Style,
        };
        var rename = new Microsoft.UI.Xaml.Controls.Button { Content = "Rename" };
        rename.Click += async (_, _) =>
        {
            // Surrounding spaces are dropped. An empty or unchanged name returns without calling
            // MailCore; unchanged from the name the account has now, after any earlier rename here.
            string wanted = name.Text.Trim();
            if (wanted.Length == 0 || wanted == (accounts.Find(entry => entry.Id == owner.Id) ?? owner).Name)
            {
                return;
            }
            // Disabled while MailCore runs, so a second click cannot start another rename. The
            // finally block re-enables it on success and on failure.
            rename.IsEnabled = false;
            try
            {
                await Task.Run(() => MailCore.AccountRename(owner.Id, wanted));
                note.Text = $"Renamed to {wanted}.";
                // Reloading puts the new name into accounts, which is what the unchanged-name
                // check above compares against on the next click.
                await LoadAccountsAsync();
            }
            catch (Exception thrown)
            {
                // The error replaces the note's text instead of surfacing elsewhere.
                note.Text = thrown.Message;
            }
            finally
            {
                rename.IsEnabled = true;
            }
        };
        return new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 8,
            Children = { name, rename, note },
        };
    }

    // Says what is running here and whether to look for a newer version once a day.
    Microsoft.UI.Xaml.FrameworkElement UpdateSection(Microsoft.UI.Xaml.Controls.ContentDialog sheet)
    {
        var automatic = new Microsoft.UI.Xaml.Controls.ToggleSwitch
        {
            Header = "Look for a newer version once a day",
            IsOn = true,
        };
        // Reads on the thread pool and continues on the UI thread;
        // FromCurrentSynchronizationContext needs this method to run on the UI thread. The Toggled
        // handler is attached only after the stored value is applied, so loading it does not write
        // it back. Any stored value other than "off" counts as on. If the read fails, the switch
        // stays on and the handler is still attached.
        Task.Run(() => MailCore.Setting(UpdateWords.AutomaticSetting)).ContinueWith(answer =>
        {
            if (answer.Status == TaskStatus.RanToCompletion)
            {
                automatic.IsOn = answer.Result != "off";
            }
            automatic.Toggled += (_, _) =>
            {
                string value = automatic.IsOn ? "on" : "off";
                // Written without awaiting. A failed write is not reported.
                Task.Run(() => MailCore.SetSetting(UpdateWords.AutomaticSetting, value));
            };
        }, TaskScheduler.FromCurrentSynchronizationContext());
        var check = new Microsoft.UI.Xaml.Controls.Button { Content = "Check now" };
        check.Click += (_, _) =>
        {
            // The check runs after the sheet closes, not while it is showing.
            afterSettings = () => CheckForUpdatesAsync(false);
            sheet.Hide();
        };
        var card = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        card.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"This is Nail {AppVersion}. When a newer version is published Nail says so and asks before it downloads anything.",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Opacity = 0.75,
        });
        card.Children.Add(automatic);
        card.Children.Add(check);
        return new Microsoft.UI.Xaml.Controls.Expander { Header = "Updates", Content = card, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    }

    // Pulls cloud copies from another computer while nothing else is running here.
    // A failure must not surface.
    async Task CloudSyncQuietlyAsync()
    {
        // Skips when a sync is already running, while a dialog is open, and within one minute of
        // the last attempt.
        if (cloudSyncRunning || dialogOpen || DateTimeOffset.Now - lastCloudSync < TimeSpan.FromMinutes(1))
        {
            return;
        }
        cloudSyncRunning = true;
        // Stamped before the work starts, so a failed attempt also holds off the next one for a
        // minute.
        lastCloudSync = DateTimeOffset.Now;
        try
        {
            bool any = await Task.Run(() =>
            {
                var status = MailCore.CloudStatus(false);
                // The short-circuit means CloudSync is called only when signed in with sync
                // enabled. Pulled is the only result used.
                return status.SignedIn && status.Sync.Enabled && MailCore.CloudSync().Pulled;
            });
            // Checked again after the await, since a dialog may have opened while the sync ran.
            if (any && !dialogOpen)
            {
                await ReloadAfterImportAsync();
            }
        }
        catch (Exception)
        {
            // Automatic; one attempt fails quietly.
        }
        finally
        {
            cloudSyncRunning = false;
        }
    }

    void StartCloudSync()
    {
        cloudSyncTimer = DispatcherQueue.CreateTimer();
        cloudSyncTimer.Interval = TimeSpan.FromMinutes(10);
        cloudSyncTimer.IsRepeating = true;
        // The tick discards the task; CloudSyncQuietlyAsync catches its own failures.
        cloudSyncTimer.Tick += (_, _) => { _ = CloudSyncQuietlyAsync(); };
        cloudSyncTimer.Start();
        // Every activation tries a sync, and the one-minute throttle keeps rapid focus changes
        // from syncing each time. Each call to this method adds another timer and another handler.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated)
            {
                _ = CloudSyncQuietlyAsync();
            }
        };
        _ = CloudSyncQuietlyAsync();
    }

    Microsoft.UI.Xaml.FrameworkElement ProfileSection(Microsoft.UI.Xaml.Controls.ContentDialog sheet)
    {
        var buttons = new Microsoft.UI.Xaml.Controls.StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        var export = new Microsoft.UI.Xaml.Controls.Button { Content = "Export…" };
        export.Click += (_, _) =>
        {
            // Like the update check, export and import run after the sheet is hidden.
            afterSettings = ExportProfileAsync;
            sheet.Hide();
        };
        var import = new Microsoft.UI.Xaml.Controls.Button { Content = "Import…" };
        import.Click += (_, _) =>
        {
            afterSettings = ImportProfileAsync;
            sheet.Hide();
        };
        buttons.Children.Add(export);
        buttons.Children.Add(import);
        var card = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        card.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "One encrypted file with every account on this PC and all of these preferences, and — if you ask for it — the saved passwords. Move it to another computer and import it there.",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Opacity = 0.75,
        });
        card.Children.Add(buttons);
        return new Microsoft.UI.Xaml.Controls.Expander { Header = "Move this profile to another computer", Content = card, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    }

    // Everything this computer shows was read at launch; once the data behind it has changed,
    // reading it again is the simplest way to make sure nothing contradicts the file. This ends
    // in the mail pane rather than going along with whatever was last shown.
    async Task ReloadAfterImportAsync()
    {
        await settings.LoadAsync();
        ApplyTheme();
        RestartBackgroundSync();
        // Incremented before the lists are cleared, as part of dropping the loaded list state.
        listGeneration++;
        messages = [];
        hits = null;
        conversations.Clear();
        folders = [];
        folder = null;
        Folders.MenuItems.Clear();
        StopWatching();
        // The mail pane is shown whatever pane was open before.
        ShowPane(ListPane.Mail);
        ClearReader();
        // Runs after folder and folder state are cleared, so accounts and folders are read fresh.
        await LoadAccountsAsync();
        await UpdateBadgeAsync();
    }

    // States what arrived and, briefly, what still needs doing here.
    async Task ReportImportAsync(ProfileImportReport applied, ProfileManifest manifest, List<AccountRecord> before, bool secretsAsked)
    {
        // The same result appears twice: briefly in the info bar and in full in the dialog.
        Problem(Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success, "Profile imported", $"{ProfileWords.Counted(applied.AccountsAdded, "account")} added, {applied.AccountsUpdated} updated, {ProfileWords.Counted(applied.SettingsApplied, "setting")} applied.");
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
            Title = "Profile imported",
            Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { MaxHeight = 420, Content = new Microsoft.UI.Xaml.Controls.TextBlock { Text = ProfileWords.Result(applied, manifest, before, secretsAsked), TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap, Width = 460 } },
            CloseButtonText = "Done",
        };
        await ShowDialogAsync(dialog);
    }

    void Remember(AccountRecord stored)
    {
        // An account that is not in the list is not added to it. The current account is still
        // swapped if its Id matches.
        int at = accounts.FindIndex(entry => entry.Id == stored.Id);
        if (at >= 0)
        {
            accounts[at] = stored;
        }
        if (account?.Id == stored.Id)
        {
            account = stored;
        }
    }

    static Microsoft.UI.Xaml.Controls.ComboBox Choice(string header, IReadOnlyList<(string Value, string Label)> options, string selected)
    {
        var box = new Microsoft.UI.Xaml.Controls.ComboBox
        {
            Header = header,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        foreach ((string value, string label) in options)
        {
            box.Items.Add(new Microsoft.UI.Xaml.Controls.ComboBoxItem { Content = label, Tag = value });
        }
        // A value not among the options gives FindIndex -1, and Math.Max turns that into 0, so the
        // first option is selected.
        box.SelectedIndex = Math.Max(0, options.ToList().FindIndex(option => option.Value == selected));
        return box;
    }

    /// <summary>
    /// Returns an empty string when nothing is selected or the item's Tag is not a string.
    /// </summary>
    static string Selection(Microsoft.UI.Xaml.Controls.ComboBox box) =>
        (box.SelectedItem as Microsoft.UI.Xaml.Controls.ComboBoxItem)?.Tag as string ?? string.Empty;

    /// <summary>
    /// A fresh TextBlock each call, so each section that needs the note gets its own element.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.TextBlock NoAccountNote() => new Microsoft.UI.Xaml.Controls.TextBlock
    {
        Text = "Add an account first.",
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Opacity = 0.75,
    };
}
