/*
 * Builds and tears down the main window and handles marking mail as junk and snoozing it. The
 * constructor binds the lists, hooks notifications and window events, then starts StartAsync
 * without awaiting it. StartAsync loads settings, sidebar extras and accounts before it starts
 * cloud sync and update checks. WindowClosed stops every timer and watcher the window started.
 * Junk marking hides the messages locally before the server call and reopens the folder when
 * anything fails. The snooze menus are rebuilt from the current time each time they open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppLifecycle;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using ListViewItem = Microsoft.UI.Xaml.Controls.ListViewItem;
using WinUiApplication = Microsoft.UI.Xaml.Application;
using WinUiDataPackage = Windows.ApplicationModel.DataTransfer.DataPackage;

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // The list bindings come before StartAsync, so items loaded at startup land in collections
        // that are already shown.
        InitializeComponent();
        // The native title bar drew its own coloured bar above the custom one. Extending the
        // content over it leaves one chrome; SetTitleBar makes the custom bar draggable.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        // Sizes the window to 1240 by 820 at the screen's scale and caps each side at 92% of the
        // work area. At 144 DPI the scale is 1.5, and a 1920 by 1040 work area gives min(1860,
        // 1766) by min(1230, 956), which is 1766 by 956. The window is then centred, 77 pixels in
        // from the work area's left edge.
        SizeWindow();
        UpdatePaneChrome();
        MessageList.ItemsSource = conversations;
        DraftList.ItemsSource = drafts;
        SnoozedList.ItemsSource = sleeping;
        // Notifications surface on the UI thread.
        Notices.Start(arguments => DispatcherQueue.TryEnqueue(() => OpenFromNotice(arguments)));
        Closed += WindowClosed;
        VisibilityChanged += WindowVisibilityChanged;
        // Discarded task, so the constructor returns before settings and accounts are loaded.
        _ = StartAsync();
    }

    nint Handle => WindowNative.GetWindowHandle(this);

    void SizeWindow()
    {
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            double scale = GetDpiForWindow(Handle) / 96d;
            int width = Math.Min((int)(1240 * scale), (int)(area.WorkArea.Width * 0.92));
            int height = Math.Min((int)(820 * scale), (int)(area.WorkArea.Height * 0.92));
            AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(area.WorkArea.X + (area.WorkArea.Width - width) / 2, area.WorkArea.Y + (area.WorkArea.Height - height) / 2, width, height));
        }
        catch (Exception)
        {
        }
    }

    void WindowClosed(object sender, WindowEventArgs args)
    {
        // Closes a copy of the list, so the loop is not enumerating composing while each Close
        // runs.
        foreach (var window in composing.ToList())
        {
            window.Close();
        }
        composing.Clear();
        backgroundSync?.Stop();
        // Each timer is stopped and then nulled, so the null-conditional calls here do nothing if
        // they run again.
        backgroundSync = null;
        searchDelay?.Stop();
        searchDelay = null;
        undoDelay?.Stop();
        undoDelay = null;
        outboxTick?.Stop();
        outboxTick = null;
        StopWatching();
        markReadDelay?.Cancel();
        TaskbarBadge.Clear(Handle);
        Notices.Stop();
        ClearPanes();
        ReleasePrinter();
    }

    async Task StartAsync()
    {
        await settings.LoadAsync();
        ApplyTheme();
        BuildSearchTools();
        RestartBackgroundSync();
        await LoadSidebarExtrasAsync();
        // Accounts load before StartCloudSync, whose first pass may call ReloadAfterImportAsync,
        // which loads accounts again.
        await LoadAccountsAsync();
        Startup.Mark("accounts and first mailbox loaded");
        StartCloudSync();
        StartUpdateChecks();
    }

    async Task JunkAsync(IReadOnlyList<MailItem> items, bool junk)
    {
        if (items.Count == 0)
        {
            return;
        }
        // A selection spanning several accounts has no single folder to act on, so it goes to the
        // unified path.
        if (AcrossAccounts(items))
        {
            await UnifiedJunkAsync(items, junk);
            return;
        }
        // The account and folder are captured before any await, so switching folders while the
        // call runs does not change its target.
        AccountRecord? selectedAccount = account;
        FolderRecord? selectedFolder = folder;
        if (selectedAccount is null || selectedFolder is null)
        {
            return;
        }
        var uids = items.Select(item => item.Uid).ToList();
        // The messages leave the list before the server answers. On an exception the folder is
        // reopened, which brings them back.
        RemoveLocally(items);
        BulkReport report;
        try
        {
            report = await Task.Run(() => MailCore.JunkMark(selectedAccount.Id, selectedFolder.Path, uids, junk));
        }
        catch (Exception thrown)
        {
            Report(thrown);
            await OpenFolderAsync();
            return;
        }
        // Refused messages are still there, and reopening the folder brings them back.
        if (report.Failed.Count > 0)
            await OpenFolderAsync();
        await RefreshFolderCountsAsync(selectedAccount);
        // Wording follows the direction: junk true reads "marked as junk", false reads "put back
        // in your inbox".
        await AfterBulkAsync(report, items.Count, junk ? "marked as junk" : "put back in your inbox", true);
    }

    static IEnumerable<(string Label, DateTime Until)> SnoozePresets() => Schedule.SnoozePresets(DateTime.Now);

    void SnoozeMenuOpening(object sender, object args)
    {
        if (sender is not MenuFlyout flyout)
        {
            return;
        }
        flyout.Items.Clear();
        // The bulk menu acts on the list selection; every other snooze menu acts on Chosen().
        var chosen = ReferenceEquals(flyout, BulkSnoozeMenu) ? ChosenInList() : Chosen();
        // The items are rebuilt on every opening, so the preset times come from DateTime.Now at
        // that moment.
        FillSnooze(flyout.Items, chosen);
    }

    MenuFlyoutSubItem SnoozeSubMenu(IReadOnlyList<MailItem> chosen)
    {
        var sub = new MenuFlyoutSubItem { Text = "Snooze until" };
        FillSnooze(sub.Items, chosen);
        return sub;
    }

    void FillSnooze(IList<MenuFlyoutItemBase> items, IReadOnlyList<MailItem> chosen)
    {
        if (chosen.Count == 0)
        {
            items.Add(new MenuFlyoutItem { Text = "Nothing selected", IsEnabled = false });
            return;
        }
        foreach ((string label, DateTime moment) in SnoozePresets())
        {
            // Each entry shows the preset label and its time, such as "… · Tue 08:00". The closure
            // captures this entry's moment and the selection as it was when the menu was built.
            items.Add(Command($"{label} · {moment:ddd HH:mm}", () => Guarded(() => SnoozeAsync(chosen, moment))));
        }
        items.Add(new MenuFlyoutSeparator());
        items.Add(Command("Pick a date and time…", () => Guarded(() => AskWhenAsync(chosen))));
    }

    async Task AskWhenAsync(IReadOnlyList<MailItem> chosen)
    {
        // Returns while another dialog is open, and on an empty selection.
        if (chosen.Count == 0 || dialogOpen)
        {
            return;
        }
        // Defaults to 08:00 tomorrow. MinDate keeps the picker from offering days before today.
        var tomorrow = DateTime.Now.Date.AddDays(1).AddHours(8);
        var day = new CalendarDatePicker
        {
            Header = "Day",
            Date = tomorrow,
            MinDate = DateTime.Now.Date,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var hour = new TimePicker
        {
            Header = "Time",
            Time = tomorrow.TimeOfDay,
            ClockIdentifier = "24HourClock",
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var card = new StackPanel { Spacing = 12, Width = 320 };
        card.Children.Add(new TextBlock { Text = chosen.Count == 1 ? "The message comes back to this mailbox then, and Nail says so when it does." : $"The {chosen.Count} messages come back to this mailbox then.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        card.Children.Add(day);
        card.Children.Add(hour);
        if (await ShowDialogAsync(Dialog("Snooze until", card, "Snooze")) != ContentDialogResult.Primary)
        {
            return;
        }
        // A cleared date picker falls back to tomorrow. The chosen day plus the picked time gives
        // the moment, so a day with 08:00 becomes that day at 08:00.
        var date = day.Date?.LocalDateTime.Date ?? tomorrow.Date;
        await SnoozeAsync(chosen, date + hour.Time);
    }
}
