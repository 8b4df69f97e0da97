/*
 * Runs the reading and acting side of MailCore against mail imported into a test account: listing,
 * threading, bodies and attachments, paging older mail, export, flags and moves, junk, printing,
 * snooze, and the sync and change-waiting the window's list depends on. Most tests import the
 * Three fixture, which the list sorts newest first: Report, then the answer, then the question, so
 * list indexes stand for those messages. A single imported message is addressed as uid 1. Refusals
 * are checked as MailCoreException with Kind "invalid" or "network".
 */
using System.Text;
using Xunit;

namespace Nail.WinUI.Tests;

/// <summary>Reading, acting on mail and snooze (jobs 4, 5, 6), and the
/// sync and waiting the window's list rests on.</summary>
public class MessageTests : Engine
{
    const string Inbox = "INBOX";

    /// <summary>Three messages: a question, its answer with a file and a remote picture, and one
    /// apart, a day each.</summary>
    static readonly string[] Three =
    [
        Mailbox.Message("Lunch?", messageId: "<q@example.org>", date: "Thu, 01 Jan 2026 10:00:00 +0000"),
        "From: Bob <bob@example.org>\nTo: ann@example.org\nSubject: Re: Lunch?\nDate: Fri, 02 Jan 2026 10:00:00 +0000\n"
            + "Message-ID: <a@example.org>\nIn-Reply-To: <q@example.org>\nReferences: <q@example.org>\nMIME-Version: 1.0\n"
            + "Content-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/html\n\n<p>Yes</p><img src=\"https://pics.example.org/x.png\">\n"
            + "--b\nContent-Type: text/plain; name=menu.txt\nContent-Disposition: attachment; filename=menu.txt\n\nSoup\n--b--\n",
        Mailbox.Message("Report", from: "cat@example.org", messageId: "<r@example.org>", date: "Sat, 03 Jan 2026 10:00:00 +0000"),
    ];

    [Fact]
    public void An_imported_mailbox_is_listed_threaded_and_read()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);

        var list = MailCore.CachedMessages(ann.Id, Inbox, 50);
        Assert.Equal(["Report", "Re: Lunch?", "Lunch?"], list.Select(item => item.Subject));
        // The fourth argument is a uid to list below, so passing the answer's uid leaves only the
        // older question.
        Assert.Equal(["Lunch?"], MailCore.CachedMessages(ann.Id, Inbox, 50, list[1].Uid).Select(item => item.Subject));
        // The answer links to its question through In-Reply-To and References, giving one
        // conversation of two beside Report alone.
        var conversations = Conversation.FromThreads(MailCore.Threads(ann.Id, Inbox, 50), list);
        Assert.Equal([1, 2], conversations.Select(conversation => conversation.Messages.Count).Order());

        var answer = list[1];
        // Read with false as the last argument, the body blocks the remote picture and strips its
        // host from the HTML; the menu is its one visible attachment, and its PartId fetches the
        // data as base64.
        var body = MailCore.Body(ann.Id, Inbox, answer.Uid, false);
        Assert.True(body.BlockedRemote);
        Assert.DoesNotContain("pics.example.org", body.Html);
        Assert.Equal(["<q@example.org>"], body.References);
        var menu = Assert.Single(body.VisibleAttachments);
        Assert.Equal("Soup", Encoding.UTF8.GetString(Convert.FromBase64String(MailCore.Attachment(ann.Id, Inbox, answer.Uid, menu.PartId).DataBase64)).Trim());

        // The allow list keeps the address lower-cased, so the mixed-case Bob@ is stored, matched
        // and revoked as bob@.
        MailCore.RemoteImagesAllow(ann.Id, "Bob@example.org");
        Assert.Equal(["bob@example.org"], MailCore.RemoteImagesList(ann.Id));
        Assert.False(MailCore.Body(ann.Id, Inbox, answer.Uid, false).BlockedRemote);
        MailCore.RemoteImagesRevoke(ann.Id, "bob@example.org");
        Assert.True(MailCore.PrintHtml(ann.Id, Inbox, answer.Uid, false).BlockedRemote);
        Assert.Contains("Subject: Re: Lunch?", MailCore.Source(ann.Id, Inbox, answer.Uid).Source);
        // Fetching the remote images to inline them fails here with Kind "network".
        Assert.Equal("network", Assert.Throws<MailCoreException>(() => MailCore.InlineRemoteImages(ann.Id, Inbox, answer.Uid)).Kind);
    }

    [Fact]
    public void Load_older_goes_on_below_the_page_a_reopened_mailbox_shows()
    {
        var ann = Mailbox.Account("ann@example.org");
        // Imported out of date order, so the list's order (newest first) is not the uids'.
        Mailbox.Import(ann.Id, Inbox, [.. new[] { 2, 5, 1, 4, 3 }.Select(day => Mailbox.Message($"Day {day}", date: $"0{day} Jan 2026 10:00:00 +0000"))]);
        // As the window opens a mailbox: the cache's page, then a sync.
        string[] Open()
        {
            // Only the cache is read for the shown page; the Sync after it must not change where
            // LoadOlder goes on from.
            var shown = MailCore.CachedMessages(ann.Id, Inbox, 2);
            MailCore.Sync(ann.Id, Inbox, 2);
            return [.. shown.Select(item => item.Subject)];
        }
        string[] Older() => [.. MailCore.LoadOlder(ann.Id, Inbox, 2).Messages.Select(item => item.Subject)];

        // Worked: newest first is Day 5, 4, 3, 2, 1; a page of 2 shows Day 5 and Day 4, LoadOlder
        // goes on with Day 3 and Day 2, and after reopening LoadOlder starts again below the page
        // shown.
        Assert.Equal(["Day 5", "Day 4"], Open());
        Assert.Equal(["Day 3", "Day 2"], Older());
        Assert.Equal(["Day 5", "Day 4"], Open());
        Assert.Equal(["Day 3", "Day 2"], Older());
        // One message is left for this call; Loaded counts all five now loaded and ReachedStart is
        // true.
        var last = MailCore.LoadOlder(ann.Id, Inbox, 2);
        Assert.Equal(("Day 1", 5, true), (Assert.Single(last.Messages).Subject, last.Loaded, last.ReachedStart));
    }

    [Fact]
    public void Exported_mail_reads_back_in_each_format()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);
        var uids = MailCore.CachedMessages(ann.Id, Inbox, 50).Select(item => item.Uid).ToList();

        foreach (var (format, folder) in new[] { ("eml", "Sent"), ("mbox", "Archive") })
        {
            // eml exports only the first message and mbox all three; each export is written to
            // disk and imported into another mailbox.
            var exported = MailCore.Export(ann.Id, Inbox, format == "eml" ? uids[..1] : uids, format);
            var path = Path.Combine(Folder, exported.Filename);
            File.WriteAllBytes(path, Convert.FromBase64String(exported.DataBase64));
            var batch = MailCore.MailImport(ann.Id, folder, format, path, false, 0, 100);
            Assert.Equal(exported.Count, batch.Imported);
            // The imported copies keep their Message-IDs in the inbox's newest-first order.
            Assert.Equal(MailCore.CachedMessages(ann.Id, Inbox, 50).Take(batch.Imported).Select(item => item.MessageId),
                MailCore.CachedMessages(ann.Id, folder, 50).Select(item => item.MessageId));
        }
    }

    [Fact]
    public void Mail_is_flagged_moved_junked_and_deleted_to_trash()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);
        var list = MailCore.CachedMessages(ann.Id, Inbox, 50);

        // SetFlag and Move answer null on success here; SetFlags answers per uid, and the unknown
        // uid 99 lands in Failed as stale.
        Assert.Null(MailCore.SetFlag(ann.Id, Inbox, list[0].Uid, MailCore.FlaggedFlag, true));
        var labelled = MailCore.SetFlags(ann.Id, Inbox, [list[0].Uid, 99], "lunch", true);
        Assert.Equal([list[0].Uid], labelled.Applied);
        Assert.True(Assert.Single(labelled.Failed).IsStale);
        var flagged = MailCore.CachedMessages(ann.Id, Inbox, 50)[0];
        Assert.True(flagged.Starred);
        Assert.Equal(["lunch"], flagged.Labels);
        var read = MailCore.MarkFolderRead(ann.Id, Inbox);
        Assert.True(read.Marked == 3 && read.Queued is null);

        Assert.Null(MailCore.Move(ann.Id, Inbox, "Archive", list[0].Uid));
        // list[1] is the answer, which JunkMark moves into Junk marked as junk.
        Assert.True(MailCore.JunkMark(ann.Id, Inbox, [list[1].Uid], true).Applied.Count == 1);
        Assert.True(MailCore.CachedMessages(ann.Id, "Junk", 50)[0].IsJunk);
        // Deleting the question from the inbox puts it in Trash; deleting it there removes it for
        // good.
        MailCore.DeleteMany(ann.Id, Inbox, [list[2].Uid]);
        Assert.Empty(MailCore.CachedMessages(ann.Id, Inbox, 50));
        Assert.Equal(["Report"], MailCore.CachedMessages(ann.Id, "Archive", 50).Select(item => item.Subject));

        var trashed = Assert.Single(MailCore.CachedMessages(ann.Id, "Trash", 50));
        Assert.Equal("Lunch?", trashed.Subject);
        MailCore.Delete(ann.Id, "Trash", trashed.Uid);
        Assert.Empty(MailCore.CachedMessages(ann.Id, "Trash", 50));
    }

    [Fact]
    public void Marking_junk_makes_the_Junk_mailbox_again_once_it_was_deleted()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three[0]);
        MailCore.MailboxDelete(ann.Id, "Junk");

        Assert.True(MailCore.JunkMark(ann.Id, Inbox, [1u], true).CreatedJunkFolder);
        Assert.Equal("Junk", MailCore.Folders(ann.Id).Single(folder => folder.Path == "Junk").Role);
        Assert.True(Assert.Single(MailCore.CachedMessages(ann.Id, "Junk", 50)).IsJunk);
    }

    [Fact]
    public void A_printed_page_carries_its_inline_pictures()
    {
        var ann = Mailbox.Account("ann@example.org");
        // The picture is referenced by cid: and sent as a related base64 part; PrintHtml swaps the
        // reference for a data: URL holding that same base64 text.
        Mailbox.Import(ann.Id, Inbox, "From: bob@example.org\nSubject: Logo\nMIME-Version: 1.0\nContent-Type: multipart/related; boundary=b\n\n"
            + "--b\nContent-Type: text/html\n\n<p>Our logo:</p><img src=\"cid:logo@example.org\">\n"
            + "--b\nContent-Type: image/png\nContent-ID: <logo@example.org>\nContent-Transfer-Encoding: base64\n\niVBORw0KGgo=\n--b--\n");

        // The window prints the page as it comes, so the picture has to be in it.
        Assert.Contains("<img src=\"data:image/png;base64,iVBORw0KGgo=\">", MailCore.PrintHtml(ann.Id, Inbox, 1, false).Html);
    }

    [Fact]
    public void Snoozed_mail_waits_in_the_snooze_folder_and_comes_back()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);
        var list = MailCore.CachedMessages(ann.Id, Inbox, 50);
        // Times are Unix seconds; an hour ahead keeps two messages asleep, while a snooze to now
        // below is already due at the next Sync.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        Assert.Equal(2, MailCore.Snooze(ann.Id, Inbox, [list[0].Uid, list[1].Uid], now + 3600).Applied.Count);
        // The snoozed messages leave the inbox for the snooze folder, while SnoozeList still names
        // INBOX as where each came from.
        Assert.Contains(MailCore.Folders(ann.Id), folder => folder.Path == Settings.DefaultSnoozeFolder && folder.Total == 2);
        var sleeping = MailCore.SnoozeList(ann.Id);
        Assert.All(sleeping, row => Assert.Equal(Inbox, row.Folder));

        // Unsnoozing returns Report to INBOX and answers the uid it has there, which the next
        // Snooze uses.
        var woken = Assert.Single(MailCore.Unsnooze(ann.Id, sleeping[0].Folder, [sleeping[0].Uid]));
        Assert.Equal((Inbox, "Report", false), (woken.Folder, woken.Title, woken.MovedByHand));
        MailCore.Snooze(ann.Id, Inbox, [woken.Uid!.Value], now);
        // A wake time of now is already due, so this Sync wakes Report and only the answer stays
        // snoozed.
        Assert.Equal(["Report"], MailCore.Sync(ann.Id, Inbox, 50).Woken.Select(message => message.Title));
        Assert.Equal(["Re: Lunch?"], MailCore.SnoozeList(ann.Id).Select(row => row.Title));
    }

    [Fact]
    public void Sync_counts_new_mail_once_and_a_change_wakes_the_watcher()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three[0]);
        // The first Sync counts the imported message as new, a second finds nothing, and a short
        // wait then ends false.
        Assert.Equal(1, MailCore.Sync(ann.Id, Inbox, 50).NewMessages);
        Assert.Equal(0, MailCore.Sync(ann.Id, Inbox, 50).NewMessages);
        Assert.False(MailCore.WaitForChange(ann.Id, Inbox, 50));

        var watcher = Task.Run(() => MailCore.WaitForChange(ann.Id, Inbox, 30000));
        // The pause lets the watcher start waiting before the import it has to notice.
        Thread.Sleep(200);
        Mailbox.Import(ann.Id, Inbox, Three[2]);
        Assert.True(watcher.Wait(10000) && watcher.Result);
        Assert.Equal(1, MailCore.Sync(ann.Id, Inbox, 50).NewMessages);
        // A wait ended by WaitCancel answers false, as a timeout does.
        var cancelled = Task.Run(() => MailCore.WaitForChange(ann.Id, Inbox, 30000));
        // Cancelled until it ends: a cancel that comes before the call waits has nothing to wake.
        while (!cancelled.Wait(100)) MailCore.WaitCancel(ann.Id);
        Assert.False(cancelled.Result);
    }

    [Fact]
    public void A_snooze_coming_due_wakes_the_watcher_of_the_open_inbox()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three[0]);
        MailCore.Sync(ann.Id, Inbox, 50);
        // Snoozed one second ahead, the message comes due within the wait below.
        MailCore.Snooze(ann.Id, Inbox, [MailCore.CachedMessages(ann.Id, Inbox, 50)[0].Uid], DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 1);

        // The background sync skips the watched inbox, so the snooze coming due has to end the wait.
        Assert.True(MailCore.WaitForChange(ann.Id, Inbox, 5000));
        Assert.Equal(["Lunch?"], MailCore.Sync(ann.Id, Inbox, 50).Woken.Select(message => message.Title));
    }

    [Fact]
    public void A_message_tells_of_its_invitation_unsubscribe_and_receipt()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox,
            "From: Cat <cat@example.org>\nTo: ann@example.org\nSubject: Planning\nDate: Sat, 03 Jan 2026 10:00:00 +0000\n"
            + "Message-ID: <p@example.org>\nList-Unsubscribe: <mailto:leave@lists.example.net?subject=stop>, <https://lists.example.net/leave>\n"
            + "Disposition-Notification-To: cat@example.org\nMIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=b\n\n"
            + "--b\nContent-Type: text/plain\n\nSee you.\n--b\nContent-Type: text/calendar; method=REQUEST\n\n"
            + "BEGIN:VCALENDAR\nMETHOD:REQUEST\nBEGIN:VEVENT\nUID:e1\nSUMMARY:Planning\nDTSTART:20260105T100000Z\n"
            + "ORGANIZER;CN=Cat:mailto:cat@example.org\nATTENDEE;PARTSTAT=NEEDS-ACTION:mailto:ann@example.org\nEND:VEVENT\nEND:VCALENDAR\n--b--\n");
        var uid = MailCore.CachedMessages(ann.Id, Inbox, 50)[0].Uid;

        var body = MailCore.Body(ann.Id, Inbox, uid, false);
        // The text/calendar part with method REQUEST is read as an invitation Ann can answer, her
        // status taken from her ATTENDEE line; its PartId serves the calendar text as an
        // attachment.
        Assert.Equal(("Planning", true, "NEEDS-ACTION"), (body.Invitation!.Summary, body.Invitation.CanAnswer, body.Invitation.YourPartstat));
        var ics = MailCore.Attachment(ann.Id, Inbox, uid, body.Invitation.PartId);
        Assert.StartsWith("BEGIN:VCALENDAR", Encoding.UTF8.GetString(Convert.FromBase64String(ics.DataBase64)));
        // Of the two List-Unsubscribe targets the mailto one is the destination, with
        // GoesElsewhere set; the sender is at example.org and the list at example.net.
        Assert.Equal(("leave@lists.example.net", true), (body.Unsubscribe!.Destination, body.Unsubscribe.GoesElsewhere));
        Assert.Equal("A receipt would go to cat@example.org.", body.ReceiptRequested!.Explained);
    }

    [Fact]
    public void Unknown_messages_and_places_are_refused_as_invalid()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three[0]);
        var uid = MailCore.CachedMessages(ann.Id, Inbox, 50)[0].Uid;
        // Each call names something that does not exist: uid 99, an unknown mailbox or account, a
        // move target, part 9, or a uid repeated in an export.
        Action[] wrong =
        [
            () => MailCore.Body(ann.Id, Inbox, 99, false),
            () => MailCore.CachedMessages(ann.Id, "Nowhere", 50),
            () => MailCore.CachedMessages("nobody", Inbox, 50),
            () => MailCore.Move(ann.Id, Inbox, "Nowhere", uid),
            () => MailCore.Attachment(ann.Id, Inbox, uid, 9),
            () => MailCore.Export(ann.Id, Inbox, [uid, uid], "eml"),
        ];
        Assert.All(wrong, call => Assert.Equal("invalid", Assert.Throws<MailCoreException>(call).Kind));
        // The refused move left the message where it was.
        Assert.Single(MailCore.CachedMessages(ann.Id, Inbox, 50));
    }
}
