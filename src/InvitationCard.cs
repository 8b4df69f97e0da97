using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;

namespace Nail.WinUI;

// One meeting invitation as it sits inside a message. Someone wants a decision, and
// the card offers one rather than the organiser's reading of it.
//
// The controls are drawn in code: at this size that is less machinery than a XAML
// template, and it keeps the two things that only exist here — what the calendar has
// to say about this particular uid, and what was answered just now — in one place
// instead of a binding model with one design-time sample.
internal sealed class InvitationCard
{
    private readonly MainWindow owner;
    private readonly AccountRecord account;
    private readonly FolderRecord folder;
    private readonly uint uid;
    private InvitationRecord invitation;

    private readonly Microsoft.UI.Xaml.Controls.TextBox comment = new()
    {
        PlaceholderText = "Add a note for the organiser (optional)",
        AcceptsReturn = false,
        Visibility = Visibility.Collapsed,
    };
    private readonly Microsoft.UI.Xaml.Controls.CheckBox sendReply = new()
    {
        Content = "Send a reply to the organiser",
        IsChecked = true,
        Visibility = Visibility.Collapsed,
    };
    private readonly Microsoft.UI.Xaml.Controls.StackPanel buttons = new()
    {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 8,
    };
    private readonly Microsoft.UI.Xaml.Controls.TextBlock answered = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel body = new() { Spacing = 8 };

    internal InvitationCard(
        MainWindow owner,
        AccountRecord account,
        FolderRecord folder,
        uint uid,
        InvitationRecord invitation)
    {
        this.owner = owner;
        this.account = account;
        this.folder = folder;
        this.uid = uid;
        this.invitation = invitation;

        View = new Border
        {
            Background = Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] as Brush
                ?? Chrome.Field(),
            BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush
                ?? Chrome.Line(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 14, 16, 14),
            Child = body,
        };

        Draw();
    }

    // Fluent system icon glyphs. Categories rather than Material's filled set: the
    // archive is many readers' mail, and four generic shapes read as one.
    private const string Clock = "\uE787";     // Calendar
    private const string Repeats = "\uE895";   // Sync
    private const string Where = "\uE707";     // MapPin
    private const string Person = "\uE77B";    // Contact
    private const string Answered = "\uE8BD";  // AcceptMail

    internal FrameworkElement View { get; }

    // The uid travels with the card so Respond can put the answer back into the
    // message it came from; everything else the user reads is already in `invitation`.
    private void Draw()
    {
        // Clear detaches the reused field controls from this panel. An element can have only one
        // parent, so without it they could not be added again below. Because they are fields, a
        // typed note and whether it is shown survive the redraw.
        body.Children.Clear();
        body.Children.Add(Title());

        if (When() is { } when)
            body.Children.Add(when);
        // A missing rule or one with empty text adds no row.
        if (invitation.Recurrence is { Text.Length: > 0 } rule)
            body.Children.Add(Line(Repeats, rule.Text));
        if (invitation.Location is { Length: > 0 } place)
            body.Children.Add(Line(Where, place));
        if (invitation.Organizer is { } organizer)
        {
            // The address attending sees, which for a delegated invitation is the
            // agent's and not the organiser the rest of the line is naming.
            body.Children.Add(Line(Person,
                invitation.RepliesToSomebodyElse || organizer.Email == organizer.Display
                    ? "Organised by " + organizer.Email
                    : "Organised by " + organizer.Display + " · " + organizer.Email));
        }

        if (invitation.RepliesToSomebodyElse)
        {
            body.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Title = "The organiser is not this message's sender",
                Message = invitation.SenderMismatch,
            });
        }

        // A reply without ReplyFrom adds no line.
        if (invitation.IsReply)
        {
            if (invitation.ReplyFrom is { } said)
                body.Children.Add(ReplyLine(said));
        }
        if (invitation.Guests.Count > 0)
        {
            body.Children.Add(Guests());
        }

        // Cancelled is checked first, so a cancelled meeting never shows answer controls even when
        // CanAnswer is set.
        if (invitation.Cancelled)
        {
            body.Children.Add(new TextBlock
            {
                Text = "This meeting has been cancelled. Nothing to answer.",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        else if (invitation.CanAnswer)
        {
            ShowAnswerControls();
        }
        else if (!invitation.IsReply)
        {
            // Neither cancelled, answerable nor a reply: a published event, which
            // leaves nobody to answer.
            body.Children.Add(new TextBlock
            {
                Text = "This is a published event rather than an invitation, so there is nobody to answer.",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // The hand-off link is added in every state, including cancelled meetings and replies.
        body.Children.Add(Calendar());
    }

    // A meeting's name is its centre of gravity and always reads as one: cancelled
    // meetings are still meetings, and the eye should find them the same way. The
    // state worth reading is whether the reader is already looking at a meeting they
    // know, which badges carry quietly above the name.
    private FrameworkElement Title()
    {
        // Summary is read through Length, so it must not be null. An empty one shows as "(No
        // title)".
        var name = new TextBlock
        {
            Text = invitation.Summary.Length == 0 ? "(No title)" : invitation.Summary,
            Style = Application.Current.Resources["SubtitleTextBlockStyle"] as Style,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (invitation.Cancelled) name.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;

        var stack = new StackPanel { Spacing = 4 };
        var badges = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 6,
        };
        // At most one badge is shown: cancelled outranks reply, which outranks updated.
        if (invitation.Cancelled)
            badges.Children.Add(Badge("Cancelled", Chrome.Warning()));
        else if (invitation.IsReply)
            badges.Children.Add(Badge("Reply", Chrome.Quiet()));
        else if (invitation.LooksUpdated)
            badges.Children.Add(Badge("Updated", Chrome.Quiet()));
        // An empty badge row is left out, so the stack's spacing adds no gap above the name.
        if (badges.Children.Count > 0)
            stack.Children.Add(badges);
        stack.Children.Add(name);
        return stack;
    }

    // A quiet chip: the state is worth a glance, not the loudest thing on the card
    // where several lives together in one message.
    private static FrameworkElement Badge(string text, Brush ink)
    {
        return new Border
        {
            Background = Chrome.Field(),
            BorderBrush = ink,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Child = new TextBlock { Text = text.ToUpperInvariant(), FontSize = 10, Foreground = ink },
        };
    }

    private FrameworkElement? When()
    {
        string text = Moment();
        // An empty Moment leaves the time row out.
        return text.Length == 0 ? null : Line(Clock, text);
    }

    private string Moment() => MeetingWords.Moment(invitation);

    // What somebody said when they answered.
    private FrameworkElement ReplyLine(InvitationReply said)
    {
        // Name and answer are together on purpose; the comment stays optional so a
        // silent answer does not leave a dangling dash.
        string words = said.Display + " " + said.Answer;
        string comment = said.Comment;
        return Line(Answered, comment is { Length: > 0 }
            ? words + " — " + comment
            : words);
    }

    // Who was asked, and how that is going — the same question attendee rows were put
    // there to answer, read at a glance by somebody scheduling a group meeting.
    private FrameworkElement Guests()
    {
        var rows = new StackPanel { Spacing = 2 };
        foreach (var guest in invitation.Guests)
        {
            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style,
            };
            text.Inlines.Add(new Run { Text = guest.Mark + "  " });
            text.Inlines.Add(new Run { Text = guest.Display, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            text.Inlines.Add(new Run
            {
                Text = guest.Optional ? " — " + guest.Answer + " · optional" : " — " + guest.Answer,
            });
            rows.Children.Add(text);
        }

        // A header that says how many are coming is the difference between a list and
        // a scheduling decision; the list under it is what a reader opens it for.
        int total = invitation.Guests.Count;
        int accepted = 0;
        foreach (var guest in invitation.Guests)
            if (guest.Partstat == "ACCEPTED") accepted++;

        // One guest gets no coming count. For 8 guests with 3 accepted, the header reads "8 people
        // asked · 3 coming" and the list starts collapsed, since it opens only for 6 or fewer.
        return new Microsoft.UI.Xaml.Controls.Expander
        {
            Header = total == 1 ? "1 person asked" : $"{total} people asked · {accepted} coming",
            IsExpanded = total <= 6,
            Content = rows,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
    }

    private void ShowAnswerControls()
    {
        buttons.Children.Clear();
        buttons.Children.Add(Answer("Accept", MailCore.Accepted, "ACCEPTED"));
        buttons.Children.Add(Answer("Maybe", MailCore.Tentative, "TENTATIVE"));
        buttons.Children.Add(Answer("Decline", MailCore.Declined, "DECLINED"));

        var more = new HyperlinkButton { Content = "Add a note, or answer without telling anybody" };
        more.Click += (_, _) =>
        {
            comment.Visibility = Visibility.Visible;
            sendReply.Visibility = Visibility.Visible;
            more.Visibility = Visibility.Collapsed;
        };

        // What the calendar already has to say about this uid: without it, the buttons
        // below are a choice the user is being asked to make on somebody else's behalf.
        string mine = invitation.YourPartstat;
        // No answer line is shown for a missing, empty or NEEDS-ACTION status.
        if (mine != null && mine.Length > 0 && mine != "NEEDS-ACTION")
        {
            answered.Text = mine switch
            {
                "ACCEPTED" => "You accepted this.",
                "DECLINED" => "You declined this.",
                "TENTATIVE" => "You answered maybe.",
                "DELEGATED" => "You passed this on.",
                _ => "You answered " + mine.ToLowerInvariant() + ".",
            } + (invitation.LooksUpdated
                ? " The organiser has changed it since; answering again tells them where you stand."
                : "");
            answered.Visibility = Visibility.Visible;
        }
        else
        {
            answered.Visibility = Visibility.Collapsed;
        }

        // Somebody else's calendar is the expectation here; telling the organiser turns
        // it off, for the user who meant to answer privately.
        sendReply.IsChecked = !invitation.RepliesToSomebodyElse;

        body.Children.Add(answered);
        body.Children.Add(buttons);
        // Here the box is shown straight away, since its default is unticked, and the reveal link
        // is left out.
        if (invitation.RepliesToSomebodyElse)
        {
            sendReply.Visibility = Visibility.Visible;
        }
        else
        {
            body.Children.Add(more);
        }
        body.Children.Add(comment);
        body.Children.Add(sendReply);
    }

    private Microsoft.UI.Xaml.Controls.Button Answer(string label, string response, string partstat)
    {
        var button = new Microsoft.UI.Xaml.Controls.Button { Content = label };
        // The answer already on record is the highlighted one.
        if (invitation.YourPartstat == partstat)
            button.Style = Application.Current.Resources["AccentButtonStyle"] as Style;
        button.Click += async (_, _) => await RespondAsync(response);
        return button;
    }

    private async Task RespondAsync(string response)
    {
        // Both are read before any await, so the answer carries the note and the choice as they
        // were at the click.
        string note = comment.Text;
        bool tell = sendReply.IsChecked == true;
        // Several answers are in flight at different speeds, and the account connects
        // for each one again. Locking the rest of the card's controls is the same
        // answer this window gave to its other fire-and-report buttons.
        foreach (var child in buttons.Children)
            if (child is Microsoft.UI.Xaml.Controls.Control control) control.IsEnabled = false;

        try
        {
            // MailCore runs on a pool thread. The await resumes on the window's thread, which Draw
            // and owner need because they touch controls.
            var done = await Task.Run(() => MailCore.InvitationRespond(
                account.Id, folder.Path, uid, response, note, tell));

            // Nothing waits for the organiser: the calendar has already changed, and
            // the status line says whether the answer actually went out.
            invitation = invitation with
            {
                YourPartstat = response switch
                {
                    MailCore.Accepted => "ACCEPTED",
                    MailCore.Declined => "DECLINED",
                    _ => "TENTATIVE",
                },
            };
            Draw();

            // There are three outcomes: not sent at all, queued to go out later, or sent now.
            // QueuedId is only looked at once Sent is true.
            if (!done.Sent)
            {
                owner.Announce(
                    "Noted here only — nobody was told, and Nail keeps no calendar of its own.");
            }
            else if (done.QueuedId is not null)
            {
                // Gmail would not take the answer now (usually just because the phone
                // has no signal): it is in the durable queue, will go out on the next
                // sync, and had NOT gone yet — say so rather than "went".
                owner.QueuedReply(done.To is { Length: > 0 } to
                    ? "Your answer is on its way to " + to + "."
                    : "Your answer is on its way.");
            }
            else
            {
                owner.Announce(done.To is { Length: > 0 } to
                    ? "Your answer went to " + to + "."
                    : "Your answer went out.");
            }
        }
        catch (Exception error)
        {
            owner.Report(error);
        }
        finally
        {
            // Draw in the try block has already replaced these with fresh buttons, so this loop
            // reaches the new ones. Only when the call throws are the disabled originals still
            // here to be re-enabled.
            foreach (var child in buttons.Children)
                if (child is Microsoft.UI.Xaml.Controls.Control control) control.IsEnabled = true;
        }
    }
    private FrameworkElement Calendar()
    {
        var stack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        var add = new HyperlinkButton { Content = "Add to my calendar" };
        add.Click += async (_, _) => await HandOffAsync(add);
        stack.Children.Add(add);
        return stack;
    }

    // There is no calendar of Nail's own to put this in: handing it to whatever Windows
    // calls .ics is the answer, rather than a database Nail would have to keep the
    // user's calendar in. The disk write and the system file type lookup are both long
    // operations and both off the thread that draws this window.
    private async Task HandOffAsync(HyperlinkButton pressed)
    {
        // The link stays disabled until the hand-off finishes, so repeated clicks do not start
        // overlapping writes of the same file.
        pressed.IsEnabled = false;
        try
        {
            AttachmentData file = await Task.Run(() =>
                MailCore.Attachment(account.Id, folder.Path, uid, invitation.PartId));
            // Bad base64 throws FormatException, which the catch below reports like any other
            // failure.
            byte[] data = Convert.FromBase64String(file.DataBase64);

            string name = MeetingWords.Safe(invitation.Summary);
            // The uid is on the off-chance that two invitations share a title, so a
            // second one does not clobber the first while it is still open in Windows.
            string path = Path.Combine(Path.GetTempPath(), $"nail-{name}-{invitation.Uid.GetHashCode():x8}.ics");
            // This overwrites any file already at that path, as happens when the same invitation
            // is handed off twice in one run.
            await File.WriteAllBytesAsync(path, data);

            var storage = await StorageFile.GetFileFromPathAsync(path);
            // This is false when Windows found no app for the file. The file stays at path either
            // way.
            bool opened = await Windows.System.Launcher.LaunchFileAsync(storage);
            if (!opened)
                owner.Announce("Windows has nothing set up to open a calendar file. The invitation was saved to " + path + ".");
        }
        catch (Exception error)
        {
            owner.Report(error);
        }
        finally
        {
            pressed.IsEnabled = true;
        }
    }

    // A row's worth of text with a glyph the same size as a caption, so the columns
    // line up down a card the way the reader's eye expects.
    private static FrameworkElement Line(string glyph, string text)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 14,
            Foreground = Chrome.Quiet(),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var bit = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(bit, 1);

        row.Children.Add(icon);
        row.Children.Add(bit);
        return row;
    }

}
