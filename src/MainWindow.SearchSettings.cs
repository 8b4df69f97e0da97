using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.UI;

namespace Nail.WinUI;

/// <summary>
/// The main window of the mail client. All mail work goes through
/// <see cref="MailCore"/>; this class only builds and drives the screen.
/// </summary>
public sealed partial class MainWindow
{
    // === Search and background sync ======================================

    private void AnnounceAddressBooks(SyncReport report)
    {
        foreach (CardDavSyncReport book in report.Books)
        {
            // Each troubled book gets one warning. A failed book takes priority over
            // disagreements, and disagreements over unsynced contacts.
            if (book.Failed || book.Disagreements.Count > 0 || book.NotSyncedYet.Count > 0)
            {
                Problem(InfoBarSeverity.Warning,
                        book.Failed ? "An address book could not be reached"
                          : book.Disagreements.Count > 0 ? "Two versions of a contact" : "A contact is not synced yet",
                        book.Describe());
            }
        }
    }

    /// <summary>
    /// Every keystroke lands here. Typing filters instantly; search proper
    /// waits a beat and goes to the account, so the two never fight over
    /// which result is on screen. Only real typing counts: programmatic text
    /// changes fire with the same sort of event.
    /// </summary>
    private void SearchTyped(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Text written by code, such as ClearSearch emptying the box, comes back through this
        // handler and must not restart filtering.
        if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
        filter = (sender.Text ?? string.Empty).Trim();
        // Matches elsewhere are stale the moment the question changes.
        hits = null;
        RebuildConversations();
        DrawSearchChips();
        SearchProblem.IsOpen = false;
        RestartSearchDelay();
        // An empty filter also clears whatever was last announced.
        if (filter.Length == 0) Say(string.Empty);
    }

    /// <summary>Pressing Enter searches at once, without waiting out the delay.</summary>
    private void SearchSubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args)
    {
        // Stopping the pending delay keeps the same query from being searched a second time when
        // the timer fires.
        searchDelay?.Stop();
        filter = (sender.Text ?? string.Empty).Trim();
        hits = null;
        RebuildConversations();
        DrawSearchChips();
        // An empty submit clears the results and searches nothing.
        if (filter.Length == 0) { Say(string.Empty); return; }
        SearchScopedAsync(filter);
    }

    /// <summary>
    /// Only one timer, restarted on every keystroke: a burst of typing counts
    /// once, and the last piece of it decides what gets searched.
    /// </summary>
    private void RestartSearchDelay()
    {
        searchDelay ??= NewSearchTimer();
        // Stop then Start resets the countdown. An empty filter leaves the timer stopped, so
        // clearing the box cancels a search that was waiting.
        searchDelay.Stop();
        if (filter.Length > 0) searchDelay.Start();
    }

    /// <summary>Built the first time someone searches.</summary>
    private DispatcherQueueTimer NewSearchTimer()
    {
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = SearchDelay;
        timer.IsRepeating = false;
        // The handler reads filter when the timer fires, not when it was armed, so the latest text
        // is what gets searched.
        timer.Tick += (_, _) => SearchScopedAsync(filter);
        return timer;
    }

    /// <summary>Put the search bar back the way a fresh launch left it.</summary>
    private void ClearSearch()
    {
        // The timer is stopped first so a pending tick cannot fire a search for the text being
        // cleared.
        searchDelay?.Stop();
        // Setting Text raises TextChanged with a programmatic reason, which SearchTyped ignores,
        // so the state is reset directly here.
        SearchBox.Text = string.Empty;
        filter = string.Empty;
        hits = null;
        SearchProblem.IsOpen = false;
        DrawSearchChips();
        Say(string.Empty);
        CollapseSearch();
    }

    // Idle, the search field shows only its toggle button. The toggle opens
    // the field, and losing focus while EMPTY gathers it up again.
    private void SearchToggleClicked(object sender, RoutedEventArgs args)
    {
        ExpandSearch();
        SearchBox.Focus(FocusState.Programmatic);
    }

    private void SearchBoxGotFocus(object sender, RoutedEventArgs args) => ExpandSearch();

    private void SearchBoxLostFocus(object sender, RoutedEventArgs args)
    {
        // The field stays open while it still holds a filter, so the active search remains
        // visible.
        if (filter.Length == 0) CollapseSearch();
    }

    private void ExpandSearch()
    {
        SearchToggleButton.Visibility = Visibility.Collapsed;
        SearchArea.Visibility = Visibility.Visible;
    }

    private void CollapseSearch()
    {
        SearchArea.Visibility = Visibility.Collapsed;
        SearchToggleButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Pick the periodic check back up after the setting changes. Off stops
    /// the timer.
    /// </summary>
    private void RestartBackgroundSync()
    {
        // The old timer is stopped before a new one replaces it, otherwise both would keep
        // syncing. A null SyncEvery means off and leaves only the stopped timer behind.
        backgroundSync?.Stop();
        if (settings.SyncEvery is not { } interval) return;
        backgroundSync = DispatcherQueue.CreateTimer();
        backgroundSync.Interval = interval;
        backgroundSync.IsRepeating = true;
        backgroundSync.Tick += (_, _) => SyncAllInboxesAsync();
        backgroundSync.Start();
    }

    // === Settings: structured sheet ======================================

    internal ElementTheme ChosenTheme => settings.Theme switch
    {
        "light" => ElementTheme.Light,
        "dark"  => ElementTheme.Dark,
        _       => ElementTheme.Default
    };

    private void ApplyTheme()
    {
        // If the window content is not a FrameworkElement, the theme is left as it is.
        if (Content is FrameworkElement root) root.RequestedTheme = ChosenTheme;
    }

    /// <summary>Restart so the new theme takes effect, unless a message is being written.</summary>
    private void StartAgainForTheme()
    {
        // A restart would close any message being written, so it is skipped then. ApplyTheme has
        // already set the theme on the window.
        if (composing.Count > 0) return;
        try { Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty); }
        catch (Exception) { /* switching themes is not worth a crash */ }
    }

    private async void SettingsClicked(object sender, RoutedEventArgs args)
    {
        await Guarded(ShowSettingsAsync);
    }

    private async void CheckForUpdatesClicked(object sender, RoutedEventArgs args)
    {
        await Guarded(() => CheckForUpdatesAsync(false));
    }

    private static string UpdatePackage =>
        UpdateWords.Package(Environment.ProcessPath,
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// Arm the periodic update check. The first check comes after 30 seconds,
    /// the rest on the regular interval; every failure stays quiet.
    /// </summary>
    private void StartUpdateChecks()
    {
        updateTimer = DispatcherQueue.CreateTimer();
        updateTimer.Interval = TimeSpan.FromSeconds(30);
        updateTimer.IsRepeating = true;
        updateTimer.Tick += async (timer, _) =>
        {
            // From the second tick on, the regular interval applies.
            timer.Interval = UpdateWords.Every;
            try
            {
                // The setting is read again on every tick, so turning checks off takes effect
                // without rearming the timer. Any value other than "off" counts as on.
                if (await Task.Run(() => MailCore.Setting(UpdateWords.AutomaticSetting)) != "off")
                    await CheckForUpdatesAsync(true);
            }
            catch (Exception) { /* the check may be unavailable; Help still offers it */ }
        };
        updateTimer.Start();
    }

    private static TextBlock Prose(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 420
    };

    private async Task ShowSettingsAsync()
    {
        ComboBox theme    = Choice("Theme", Settings.Themes, settings.Theme);
        ComboBox markRead = Choice("Mark as read", Settings.MarkReadDelays, settings.MarkReadDelay);
        ComboBox interval = Choice("Check for new mail", Settings.SyncIntervals, settings.SyncInterval);
        ComboBox limit    = Choice("Messages to keep per folder", Settings.MessageLimits,
                                   settings.MessageLimit.ToString());
        ToggleSwitch threading = new()
        {
            Header = "Group messages into conversations",
            IsOn = settings.Threading
        };
        ComboBox receipts = Choice("When a sender asks to be told you read their message",
                                   Settings.ReadReceiptChoices, settings.ReadReceipts);
        // The sheet starts with a placeholder body because the screen buttons below need the sheet
        // itself. The real content is set once the panes are built.
        ContentDialog sheet = Dialog("Settings", new Grid(), "Save");

        // One pane per thing a person goes looking for.
        StackPanel accountsPane = new StackPanel { Spacing = 12 };
        AccountRecord? current = account;
        if (current != null)
        {
            accountsPane.Children.Add(NameSection(current));
            accountsPane.Children.Add(StorageSection(current));
            accountsPane.Children.Add(await SignInSectionAsync(current));
            accountsPane.Children.Add(ScreenButton(sheet, "Remove this account…", "Remove this account from Nail", RemoveAccountAsync));
        }
        else accountsPane.Children.Add(NoAccountNote());
        accountsPane.Children.Add(ScreenButton(sheet, "Add Account…",
            "Add another account", AddAccountAsync));
        accountsPane.Children.Add(ScreenButton(sheet, "Contacts…",
            "Manage your address book", ShowContactsAsync));

        StackPanel readingPane = new StackPanel { Spacing = 12 };
        readingPane.Children.Add(markRead);
        if (account is { } viewed) readingPane.Children.Add(await RemoteSendersSectionAsync(viewed));

        IdentitySection? addresses = null;
        StackPanel writingPane = new StackPanel { Spacing = 12 };
        if (account is { } writer)
        {
            addresses = new IdentitySection(writer, Announce);
            writingPane.Children.Add(addresses.View);
        }
        else writingPane.Children.Add(NoAccountNote());

        StackPanel rulesPane = new StackPanel { Spacing = 12 };
        rulesPane.Children.Add(new TextBlock
        {
            Text = "Filters, the out-of-office reply, and pushing a script to the server.",
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75
        });
        rulesPane.Children.Add(ScreenButton(sheet, "Rules…",
            "Manage mail filters and the out-of-office reply", ShowRulesAsync));

        StackPanel securityPane = new StackPanel { Spacing = 12 };
        if (account is { } secured) securityPane.Children.Add(await EncryptionSectionAsync(secured));
        securityPane.Children.Add(ScreenButton(sheet, "Keys…",
            "Manage OpenPGP and S/MIME keys", ShowKeysAsync));

        StackPanel systemPane = new StackPanel { Spacing = 12 };
        foreach (FrameworkElement group in new FrameworkElement[] { theme, interval, limit, threading, receipts }) systemPane.Children.Add(group);
        if (account != null) systemPane.Children.Add(ImportSection(sheet));
        systemPane.Children.Add(ProfileSection(sheet));
        systemPane.Children.Add(CloudSection(sheet));
        systemPane.Children.Add(UpdateSection(sheet));

        // The menus array is indexed by the position in SettingsPanes, so the two lists must stay
        // in the same order and SettingsPanes must have no more than six entries, or this loop
        // throws.
        FrameworkElement[] menus = new FrameworkElement[] { accountsPane, readingPane, writingPane, rulesPane, securityPane, systemPane };
        ScrollViewer body = new ScrollViewer
        {
            Content = accountsPane,
            MaxHeight = 460,
            Padding = new Thickness(0, 0, 12, 0)
        };
        NavigationView panes = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsSettingsVisible = false,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = 168,
            Content = body
        };
        for (int index = 0; index < SettingsPanes.Length; index++)
        {
            (string name, string glyph) = SettingsPanes[index];
            panes.MenuItems.Add(new NavigationViewItem
            {
                Content = name,
                Tag = menus[index],
                Icon = new FontIcon { Glyph = glyph }
            });
        }
        panes.SelectionChanged += (_, args) =>
        {
            if (args.SelectedItem is NavigationViewItem selected &&
                selected.Tag is StackPanel pane) body.Content = pane;
        };
        // Selecting the first item shows the accounts pane, matching the initial content of body.
        panes.SelectedItem = panes.MenuItems[0];
        // MaxWidth raised: the default 548 squeezed the settings pane.
        sheet.Resources["ContentDialogMaxWidth"] = 760.0;
        panes.Width = 680;
        panes.Height = 460;
        sheet.Content = panes;

        // The addresses are loaded after the panes are built and before the sheet is shown.
        if (addresses != null) await addresses.LoadAsync();

        // A button that closes the sheet leaves its work in afterSettings; it
        // runs only after the dialog has closed and the settings are saved.
        afterSettings = null;
        ContentDialogResult saved = await ShowDialogAsync(sheet);
        Func<Task>? pending = afterSettings;
        afterSettings = null;
        // A button that closed the sheet returns something other than Primary but leaves pending
        // work, and the choices made so far are still saved. Only a plain cancel with nothing
        // pending discards the sheet.
        if (saved != ContentDialogResult.Primary && pending == null) return;

        // These are computed before SaveAsync, so they compare against the values the sheet opened
        // with.
        bool themeChanged    = settings.Theme    != Selection(theme);
        bool intervalChanged = settings.SyncInterval != Selection(interval);
        bool listChanged     = settings.Threading != threading.IsOn;

        await settings.SaveAsync(Selection(theme), Selection(markRead), Selection(interval),
                                 uint.TryParse(Selection(limit), out uint chosen) ? chosen : settings.MessageLimit,
                                 threading.IsOn, Selection(receipts));

        if (themeChanged)
        {
            ApplyTheme();
            StartAgainForTheme();
        }
        if (intervalChanged) RestartBackgroundSync();
        if (listChanged)
        {
            // The list is rebuilt once so the new grouping setting shows at once, then again after
            // regrouping has finished.
            RebuildConversations();
            await RegroupAsync(listGeneration);
            RebuildConversations();
        }
        // Deferred work runs last, after the settings are saved and their effects applied.
        if (pending != null) await pending();
    }

    /// <summary>
    /// How this account signs in. OAuth2 accounts also get a sign-in panel
    /// whose fresh token replaces the one the account holds.
    /// </summary>
    private async Task<FrameworkElement> SignInSectionAsync(AccountRecord owner)
    {
        OAuthState? status = null;
        // A failed read leaves status null, and the section says so instead of offering a sign-in.
        try { status = await Task.Run(() => MailCore.OauthStatus(owner.Id)); }
        catch (Exception) { /* the section says it could not be read */ }

        StackPanel panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = status == null ? "How this account signs in could not be read." : status.Describe(),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75
        });
        TextBlock said = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
            Style = global::Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"] as Style
        };
        async Task UpdateAsync(Button use, string secret, string done)
        {
            // The button is disabled while the account is updated so it cannot be submitted
            // twice. The finally block always enables it again.
            use.IsEnabled = false;
            try
            {
                // The record as it stands now, so a rename made in this sheet is not undone.
                AccountRecord current = accounts.Find(entry => entry.Id == owner.Id) ?? owner;
                AccountRecord updated = await Task.Run(() => MailCore.AccountUpdate(current, secret));
                // The updated record replaces the one held, so the new secret is the one used
                // from now on.
                Remember(updated);
                said.Text = done;
            }
            catch (Exception failure) { said.Text = Describe(failure); }
            finally { use.IsEnabled = true; }
        }
        if (status != null && status.IsOAuth2)
        {
            OAuthPanel signIn = new OAuthPanel();
            signIn.SignInAs(owner.Email);
            Button use = new Button { Content = "Use this sign-in" };
            use.Click += async (_, _) =>
            {
                TokenBlob? granted = signIn.Collect(out string? problem);
                if (granted == null)
                {
                    // With no problem reported, the user is told to sign in first.
                    said.Text = problem ?? "Sign in first.";
                    return;
                }
                await UpdateAsync(use, granted.ToJson(), "Signed in again. Nail renews it from here.");
            };
            panel.Children.Add(signIn.View);
            panel.Children.Add(use);
            panel.Children.Add(said);
        }
        else if (status != null)
        {
            // An account brought in without its password gets it here.
            PasswordBox password = new PasswordBox { Header = "Password" };
            Button use = new Button { Content = "Save the password" };
            use.Click += async (_, _) =>
            {
                if (password.Password.Length == 0)
                {
                    said.Text = "Type the password first.";
                    return;
                }
                await UpdateAsync(use, password.Password, "Saved. Nail signs in with it from here.");
            };
            panel.Children.Add(password);
            panel.Children.Add(use);
            panel.Children.Add(said);
        }

        return new Expander
        {
            Header = "Sign-in",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = panel
        };
    }

    /// <summary>
    /// Senders whose remote images are allowed, each with a button to stop
    /// allowing them.
    /// </summary>
    private async Task<FrameworkElement> RemoteSendersSectionAsync(AccountRecord owner)
    {
        List<string> senders;
        // A failed read shows the same as having no senders.
        try { senders = await Task.Run(() => MailCore.RemoteImagesList(owner.Id)); }
        catch (Exception) { senders = new List<string>(); }

        StackPanel panel = new StackPanel { Spacing = 6 };
        if (senders.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No senders yet. Remote images stay blocked until you allow them, "
                     + "message by message or once for a sender.",
                TextWrapping = TextWrapping.Wrap, Opacity = 0.75
            });
        }
        foreach (string address in senders)
        {
            Grid row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock label = new TextBlock
            {
                Text = address,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Button revoke = new Button { Content = "Stop allowing" };
            Grid.SetColumn(revoke, 1);
            revoke.Click += async (_, _) =>
            {
                revoke.IsEnabled = false;
                try
                {
                    await Task.Run(() => MailCore.RemoteImagesRevoke(owner.Id, address));
                    // The row is removed only after the core has dropped the sender. On failure it
                    // stays and the error is shown.
                    panel.Children.Remove(row);
                }
                catch (Exception failure) { await Notice(Describe(failure), false); }
                finally { revoke.IsEnabled = true; }
            };
            row.Children.Add(label);
            row.Children.Add(revoke);
            panel.Children.Add(row);
        }

        return new Expander
        {
            Header = "Senders whose pictures load",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = panel
        };
    }

    // === Settings: Nail Cloud =========================================

    /// <summary>
    /// A signed-in summary and one button that opens its own dialog once the
    /// sheet has closed. The status is loaded off the UI thread.
    /// </summary>
    private FrameworkElement CloudSection(ContentDialog sheet)
    {
        // The summary shows the no-status text until the status check completes.
        TextBlock summary = new TextBlock { Text = CloudWords.Summary(null), TextWrapping = TextWrapping.Wrap };
        Button open = new Button { Content = "Sign in…" };
        open.Click += (_, _) =>
        {
            // WinUI shows only one ContentDialog at a time, so the cloud dialog is deferred until
            // the sheet has closed. The saving path in ShowSettingsAsync then runs CloudAsync
            // last.
            afterSettings = CloudAsync;
            sheet.Hide();
        };
        // The continuation runs on the UI context captured here, so it may touch the controls.
        // This must be called on the UI thread. A faulted or cancelled status check leaves the
        // placeholder text and the "Sign in…" label.
        _ = Task.Run(() => MailCore.CloudStatus(false)).ContinueWith(answer =>
        {
            if (answer.Status != TaskStatus.RanToCompletion) return;
            summary.Text = CloudWords.Summary(answer.Result);
            open.Content = answer.Result.SignedIn ? "Manage…" : "Sign in…";
        }, TaskScheduler.FromCurrentSynchronizationContext());
        StackPanel panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(summary);
        panel.Children.Add(open);
        return new Expander
        {
            Header = "Nail Cloud",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = panel
        };
    }

    /// <summary>The app's own version, in three parts.</summary>
    private static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0";

    private async Task CloudAsync()
    {
        // dialogOpen keeps a second dialog from opening over this one. The finally block clears it
        // even if showing the dialog fails.
        if (dialogOpen) return;
        CloudDialog cloud = new CloudDialog(AppVersion);
        dialogOpen = true;
        try { await cloud.ShowAsync(Content.XamlRoot); } finally { dialogOpen = false; }
        // An imported profile changes the client settings, so reload them.
        if (cloud.ProfileChanged) await ReloadAfterImportAsync();
    }
}
