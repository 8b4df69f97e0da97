/*
 * Builds three pieces of the mail client's WinUI front end. ActionRow holds the controls for one
 * rule action, shows only the inputs that the chosen action uses, and turns them back into an
 * ActionRecord. VacationDialog reads an account's out-of-office setting off the UI thread, fills a
 * form with it, and saves the edited copy from a deferred Save handler that keeps the dialog open
 * on refusal or failure. Schedule works out the preset times offered for snoozing and sending
 * later, all from the local clock value it is given.
 */
namespace Nail.WinUI;

using Windows.Storage.Streams;

using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

/// <summary>One action row's controls, filled from an existing action where there is one.</summary>
internal sealed class ActionRow
{
    /// <summary>
    /// Each ComboBoxItem in this box carries its action type string in Tag, and that string is what
    /// Fit and Build switch on.
    /// </summary>
    readonly ComboBox kind;
    readonly ComboBox mailbox;
    readonly TextBox text;
    readonly TextBox reply;
    readonly ToggleSwitch on;

    internal ActionRow(ActionRecord? existing, IReadOnlyList<FolderRecord> folders)
    {
        // Every input except the action picker starts collapsed, and Fit reveals the ones the
        // selected action needs.
        kind = new ComboBox { MinWidth = 180 };
        mailbox = new ComboBox { MinWidth = 200, Visibility = Visibility.Collapsed };
        text = new TextBox { MinWidth = 200, Visibility = Visibility.Collapsed };
        reply = new TextBox { MinWidth = 320, AcceptsReturn = true, Height = 72, PlaceholderText = "What to answer with", Visibility = Visibility.Collapsed };
        on = new ToggleSwitch { OnContent = "on", OffContent = "off", IsOn = true, Visibility = Visibility.Collapsed };

        foreach (var (value, label) in Rules.Actions)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            kind.Items.Add(item);
            // With no existing action, "move_to" is preselected.
            if (value == (existing?.Type ?? "move_to")) kind.SelectedItem = item;
        }
        // If the existing type matched no listed action, the first entry is used instead.
        kind.SelectedItem ??= kind.Items[0];
        kind.SelectionChanged += (_, _) => Fit();
        AutomationProperties.SetName(kind, "What this rule does");

        // Only selectable folders are offered, and each item's Tag keeps the folder path that
        // Build returns.
        foreach (var entry in folders.Where(entry => entry.Selectable))
        {
            var item = new ComboBoxItem { Content = FolderTree.Label(entry), Tag = entry.Path };
            mailbox.Items.Add(item);
            if (entry.Path == existing?.Folder) mailbox.SelectedItem = item;
        }
        // With no selectable folders nothing is selected, so Build yields a null Folder for move
        // and copy.
        mailbox.SelectedItem ??= mailbox.Items.Count > 0 ? mailbox.Items[0] : null;
        AutomationProperties.SetName(mailbox, "Which mailbox");

        // One box serves both the flag label and the forward address, and a stored Flag wins over
        // To when both are present.
        text.Text = existing?.Flag ?? existing?.To ?? string.Empty;
        reply.Text = existing?.Body ?? string.Empty;
        on.IsOn = existing?.On ?? true;

        // Run once here so visibility matches the preselected action before the row is first
        // shown.
        Fit();
    }

    /// <summary>
    /// Falls back to "move_to" when nothing is selected or the Tag is not a string.
    /// </summary>
    string Kind => (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "move_to";

    /// <summary>Shows only the boxes the chosen action asks for.</summary>
    void Fit()
    {
        // For example "forward" shows only the text box, with the address placeholder, while
        // "star" shows only the on/off switch.
        var current = Kind;
        mailbox.Visibility = current is "move_to" or "copy_to" ? Visibility.Visible : Visibility.Collapsed;
        text.Visibility = current is "set_flag" or "forward" ? Visibility.Visible : Visibility.Collapsed;
        reply.Visibility = current == "reply" ? Visibility.Visible : Visibility.Collapsed;
        on.Visibility = current is "set_flag" or "mark_read" or "star" ? Visibility.Visible : Visibility.Collapsed;
        text.PlaceholderText = current == "forward" ? "Address to forward to" : "Label";
    }

    internal FrameworkElement View(Action remove)
    {
        // Children are added in a fixed order, and collapsed ones take no space. The remove button
        // only calls the supplied callback, so taking the row out is left to the caller.
        var panel = new FlowPanel { Gap = 6 };
        panel.Children.Add(kind);
        panel.Children.Add(mailbox);
        panel.Children.Add(text);
        panel.Children.Add(on);
        panel.Children.Add(reply);
        var drop = new Button { Content = new FontIcon { Glyph = char.ConvertFromUtf32(0xE711), FontSize = 12 } };
        AutomationProperties.SetName(drop, "Remove this action");
        drop.Click += (_, _) => remove();
        panel.Children.Add(drop);
        return panel;
    }

    internal ActionRecord Build()
    {
        // Only the fields the chosen action uses are filled and the rest stay null, so values left
        // in hidden boxes are never saved. For example "forward" with text "x" gives To = "x" and
        // Flag = null.
        var current = Kind;
        return new ActionRecord(current)
        {
            Folder = current is "move_to" or "copy_to" ? (mailbox.SelectedItem as ComboBoxItem)?.Tag as string : null,
            Flag = current == "set_flag" ? text.Text : null,
            To = current == "forward" ? text.Text : null,
            Body = current == "reply" ? reply.Text : null,
            On = current is "set_flag" or "mark_read" or "star" ? on.IsOn : null,
        };
    }
}

/// <summary>Edits one account's out-of-office reply.</summary>
internal sealed class VacationDialog
{
    readonly AccountRecord account;
    readonly ToggleSwitch enabled = new() { OnContent = "On", OffContent = "Off" };
    readonly TextBox subject = new() { Header = "Subject", PlaceholderText = "Away until the 3rd" };
    readonly TextBox message = new() { Header = "Message", AcceptsReturn = true, Height = 120, TextWrapping = TextWrapping.Wrap };
    readonly CalendarDatePicker starts = new() { Header = "From", PlaceholderText = "Now" };
    readonly CalendarDatePicker ends = new() { Header = "Until", PlaceholderText = "No end" };
    readonly NumberBox interval = new() { Header = "Answer the same person at most once every (days)", Minimum = 1, Maximum = 365, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
    readonly InfoBar backend = new() { IsOpen = true, IsClosable = false };
    /// <summary>
    /// Stays hidden until a read or save fails or validation refuses the form.
    /// </summary>
    readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false, IsOpen = false };

    internal VacationDialog(AccountRecord account) => this.account = account;

    internal async Task ShowAsync(XamlRoot root)
    {
        VacationRecord away;
        try
        {
            // Run off the UI thread; any exception falls through to the catch below.
            away = await Task.Run(() => MailCore.VacationGet(account.Id));
        }
        catch (Exception error)
        {
            // After a failed read the form starts as a disabled reply with empty text, and the
            // error is shown above Save.
            away = new VacationRecord(false, string.Empty, string.Empty);
            problem.Title = "Could not read this account's out-of-office reply";
            problem.Message = MainWindow.Describe(error);
            problem.IsOpen = true;
        }
        enabled.IsOn = away.Enabled;
        subject.Text = away.Subject;
        message.Text = away.Message;
        starts.Date = away.StartsAt is { } begins ? MailItem.Moment(begins) : null;
        ends.Date = away.EndsAt is { } until ? MailItem.Moment(until) : null;
        interval.Value = away.IntervalDays;
        // The banner says whether the server or the app itself sends the replies, using the note
        // the read returned.
        backend.Severity = away.AnsweredByServer ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        backend.Title = away.AnsweredByServer ? "Your server sends these" : "Nail sends these";
        backend.Message = away.BackendNote;

        var form = new StackPanel { Spacing = 10, MinWidth = 480 };
        form.Children.Add(backend);
        form.Children.Add(enabled);
        form.Children.Add(subject);
        form.Children.Add(message);
        var window = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        window.Children.Add(starts);
        window.Children.Add(ends);
        form.Children.Add(window);
        form.Children.Add(interval);
        form.Children.Add(problem);

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = "Out of office",
            Content = new ScrollViewer { Content = form, MaxHeight = 560 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open until the async save finishes, and it is
            // completed in finally on every path, including the early return.
            var deferral = args.GetDeferral();
            try
            {
                // The check applies only when the reply is switched on, and whitespace alone
                // counts as empty.
                if (enabled.IsOn && message.Text.Trim().Length == 0)
                {
                    problem.Title = "Write the reply first";
                    problem.Message = "An out-of-office reply with nothing in it is refused.";
                    problem.IsOpen = true;
                    // Cancelling keeps the dialog open so the message can be written.
                    args.Cancel = true;
                    return;
                }
                // Copying with "with" carries over fields the form does not edit, such as
                // AnsweredByServer and BackendNote.
                var wanted = away with
                {
                    Enabled = enabled.IsOn,
                    Subject = subject.Text,
                    Message = message.Text,
                    StartsAt = starts.Date is { } begin ? begin.ToUnixTimeSeconds() : null,
                    EndsAt = ends.Date is { } before ? before.ToUnixTimeSeconds() : null,
                    IntervalDays = (long)Math.Clamp(double.IsNaN(interval.Value) ? 7 : interval.Value, 1, 365),
                };
                // On failure the catch shows the error and cancels the close, so the edits stay on
                // screen.
                await Task.Run(() => MailCore.VacationSet(account.Id, wanted));
            }
            catch (Exception error)
            {
                problem.Title = "That could not be saved";
                problem.Message = MainWindow.Describe(error);
                problem.IsOpen = true;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
    }
}

/// <summary>The times put in front of someone rather than left to them to type: when to snooze to,
/// and when to send later.</summary>
internal static class Schedule
{
    /// <summary>Snooze presets, anchored to what the day does: this evening, the next morning, the
    /// weekend and the start of the next week.</summary>
    internal static IEnumerable<(string Label, DateTime When)> SnoozePresets(DateTime now)
    {
        // Moves to tomorrow at 18:00 once today's 18:00 is at most five minutes ahead. At 17:57,
        // 18:00 is not after 18:02, so the preset is the next day.
        var evening = now.Date.AddHours(18);
        if (evening <= now.AddMinutes(5)) evening = evening.AddDays(1);
        yield return ("This evening", evening);
        yield return ("Tomorrow morning", now.Date.AddDays(1).AddHours(8));
        // Days until Saturday, where 0 means today is Saturday and is pushed a full week. From
        // Thursday: (6 - 4 + 7) % 7 = 2.
        var toSaturday = ((int)DayOfWeek.Saturday - (int)now.DayOfWeek + 7) % 7;
        yield return ("This weekend", now.Date.AddDays(toSaturday == 0 ? 7 : toSaturday).AddHours(8));
        // The same counting for Monday. From Sunday the result is 1, and on Monday it is a week
        // later.
        var toMonday = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
        yield return ("Next week", now.Date.AddDays(toMonday == 0 ? 7 : toMonday).AddHours(8));
    }

    /// <summary>Send-later offers: in an hour, this evening while it is still ahead, tomorrow
    /// morning, and Monday morning when that is not tomorrow.</summary>
    internal static List<(string Label, DateTimeOffset When)> SendLaterOffers(DateTimeOffset now)
    {
        var offers = new List<(string Label, DateTimeOffset When)>
        {
            ("In an hour", now.AddHours(1)),
        };
        // Built with the caller's own offset so the offered time stays in the same zone as now.
        var evening = new DateTimeOffset(now.Year, now.Month, now.Day, 18, 0, 0, now.Offset);
        // Offered only when more than 30 minutes away. At 17:40, 18:00 is not after 18:10, so it
        // is left out.
        if (evening > now.AddMinutes(30)) offers.Add(("This evening", evening));
        var morning = new DateTimeOffset(now.Year, now.Month, now.Day, 8, 0, 0, now.Offset).AddDays(1);
        offers.Add(("Tomorrow morning", morning));
        // Walks forward day by day from tomorrow's 08:00 to the first Monday. From Friday,
        // tomorrow is Saturday and Monday is two days after that.
        var monday = morning;
        while (monday.DayOfWeek != DayOfWeek.Monday) monday = monday.AddDays(1);
        // Skipped when tomorrow is itself Monday, so the same moment is not offered twice.
        if (monday.Date != morning.Date) offers.Add(("Monday morning", monday));
        return offers;
    }

    /// <summary>The date a snoozed message waits on, in words.</summary>
    internal static string Nearly(DateTime when, DateTime today) => when.Date == today.Date
        ? "today at " + when.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
        : when.Date == today.Date.AddDays(1)
            ? "tomorrow at " + when.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : "on " + when.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture)
                + " at " + when.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
}
