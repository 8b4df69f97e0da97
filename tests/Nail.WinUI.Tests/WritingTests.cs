/*
 * Tests for writing mail through MailCore, run against accounts and messages that the Mailbox
 * helpers create. They cover drafting replies and forwards, the outbox queue with its undo window,
 * delivery between two local accounts, saved drafts, draft checks, identities and their
 * signatures, answers to invitations, unsubscribing and read receipts. Messages are addressed by
 * number in the order they were imported or sent, starting at 1. A test that expects delivery
 * either passes a send time or flushes the account's actions, and only then reads the counts or
 * bodies that the delivery produces.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class WritingTests : Engine
{
    /// <summary>
    /// Builds a draft from the empty one: each address becomes a recipient with an empty display
    /// name, and the text is always "Hello.", which the draft test reads back. With no addresses
    /// the recipient list is empty, which the refusal test relies on. A name such as "Friends" can
    /// also be passed here to name a contact group.
    /// </summary>
    static DraftRecord To(string subject, params string[] emails) => DraftRecord.Empty() with
    {
        To = [.. emails.Select(email => new RecipientRecord(email, ""))], Subject = subject, Text = "Hello.",
    };

    /// <summary>
    /// The current Unix time in seconds, passed as Send's third argument by tests that expect the
    /// mail to go out. The queue-and-cancel test sends without it and gets an undoable queued send.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Single throws unless exactly one folder has the path. The `is var` pattern always matches,
    /// so it only names the folder for the returned (Total, Unread) pair.
    /// </summary>
    static (uint Total, uint Unread) Counts(string accountId, string path) =>
        MailCore.Folders(accountId).Single(folder => folder.Path == path) is var folder ? (folder.Total, folder.Unread) : default;

    [Fact]
    public void A_reply_is_drafted_from_an_imported_message()
    {
        var bob = Mailbox.Account("bob@example.org");
        Mailbox.Import(bob.Id, "INBOX", Mailbox.Message("Lunch", messageId: "<lunch@example.org>", to: "bob@example.org, carol@example.org", body: "Noon?"));

        // The arguments are the message number 1 and reply-all off. The reply quotes the body with
        // "> " and takes InReplyTo from the Message-ID.
        var reply = MailCore.ReplyDraft(bob.Id, "INBOX", 1, false);
        Assert.Equal("ann@example.org", reply.To.Single().Email);
        Assert.Equal("Re: Lunch", reply.Subject);
        Assert.Equal("<lunch@example.org>", reply.InReplyTo);
        Assert.Contains("> Noon?", reply.Text);
        // Reply all adds the other recipients, never the account's own address.
        Assert.Equal(["ann@example.org", "carol@example.org"], MailCore.ReplyDraft(bob.Id, "INBOX", 1, true).To.Select(person => person.Email));
        Assert.Equal("Fwd: Lunch", MailCore.ForwardDraft(bob.Id, "INBOX", 1).Subject);
        // Carol was never added as a contact, so the suggestion for the prefix "car" (at most 5
        // results) is expected to come from addresses in the imported mail.
        Assert.Equal("carol@example.org", MailCore.ContactsSuggest(bob.Id, "car", 5).Single().Email);
    }

    [Fact]
    public void A_reply_and_a_forward_of_formatted_mail_carry_its_words()
    {
        var bob = Mailbox.Account("bob@example.org");
        // As the compose window sends formatted mail: HTML only.
        Mailbox.Import(bob.Id, "INBOX", "From: ann@example.org\nTo: bob@example.org\nSubject: Lunch\nMIME-Version: 1.0\nContent-Type: text/html\n\n<p>Noon at <b>the usual place</b>?</p>\n");

        // The HTML tags are dropped and the bold words stay in line, so the quote reads as one
        // sentence. The forward below carries the same words without the "> " prefix.
        Assert.Contains("> Noon at the usual place?", MailCore.ReplyDraft(bob.Id, "INBOX", 1, false).Text);
        Assert.Contains("Noon at the usual place?", MailCore.ForwardDraft(bob.Id, "INBOX", 1).Text);
    }

    [Fact]
    public void A_send_is_queued_cancelled_and_restored()
    {
        var ann = Mailbox.Account("ann@example.org");
        // Without a send time the mail is held in the outbox with an undo window greater than
        // zero, rather than sent.
        var queued = MailCore.Send(ann.Id, To("Plans", "bob@example.org"));
        Assert.True(queued.IsQueued);
        Assert.True(queued.UndoWindow > TimeSpan.Zero);
        Assert.True(MailCore.OutboxList(ann.Id).Single().IsUndoable);

        // Cancelling returns true and empties the outbox. Restoring then turns the send back into
        // a listed draft, and a second restore of the same id returns null.
        Assert.True(MailCore.OutboxCancel(ann.Id, queued.Id));
        Assert.Empty(MailCore.OutboxList(ann.Id));
        var restored = MailCore.OutboxRestore(ann.Id, queued.Id);
        Assert.Equal("Plans", restored.Draft.Subject);
        Assert.Equal(restored.DraftId, MailCore.DraftList(ann.Id).Single().DraftId);
        Assert.Null(MailCore.OutboxRestore(ann.Id, queued.Id));
    }

    [Fact]
    public void A_flushed_send_lands_in_Sent_and_in_the_other_account_INBOX()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        MailCore.Send(ann.Id, To("Plans", "bob@example.org"), Now);

        // The report counts one action attempted, one completed and none left pending.
        var report = MailCore.FlushActions(ann.Id);
        Assert.Equal((1, 1, 0), (report.Attempted, report.Completed, report.Pending));
        // Ann's copy in Sent counts as read (1 total, 0 unread), while Bob's delivered copy is
        // unread (1, 1).
        Assert.Equal((1u, 0u), Counts(ann.Id, "Sent"));
        Assert.Equal((1u, 1u), Counts(bob.Id, "INBOX"));
        Assert.Empty(MailCore.OutboxList(ann.Id));
    }

    [Fact]
    public void A_due_send_of_any_account_goes_out_by_itself()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        MailCore.Send(ann.Id, To("Plans", "bob@example.org"), Now);

        // No flush_actions: the next call, here on Bob's account, finds it delivered.
        Assert.Equal((1u, 1u), Counts(bob.Id, "INBOX"));
        Assert.Equal((1u, 0u), Counts(ann.Id, "Sent"));
        Assert.Empty(MailCore.OutboxList(ann.Id));
    }

    [Fact]
    public void A_draft_is_saved_listed_loaded_and_deleted()
    {
        var ann = Mailbox.Account("ann@example.org");
        // A null id creates a new draft. Saving again with the returned DraftId updates that
        // draft, so the list still holds one draft, now with the newer subject.
        var first = MailCore.DraftSave(ann.Id, null!, To("Plans"));
        MailCore.DraftSave(ann.Id, first.DraftId, To("Plans for Friday"));
        Assert.Equal("Plans for Friday", MailCore.DraftList(ann.Id).Single().Subject);
        Assert.Equal("Hello.", MailCore.DraftLoad(ann.Id, first.DraftId).Draft.Text);

        // Filed on the server's Drafts mailbox, a second save replaces the first.
        Assert.False(MailCore.SaveDraft(ann.Id, To("Plans")).Replaced);
        Assert.True(MailCore.SaveDraft(ann.Id, To("Plans")).Replaced);
        // Two saves on the server's Drafts mailbox leave one message there, not two.
        Assert.Equal(1u, Counts(ann.Id, "Drafts").Total);

        MailCore.DraftDelete(ann.Id, first.DraftId);
        Assert.Empty(MailCore.DraftList(ann.Id));
        // After deletion the draft is gone from the list, and loading it returns null.
        Assert.Null(MailCore.DraftLoad(ann.Id, first.DraftId));
    }

    [Fact]
    public void The_draft_check_finds_bad_addresses_and_a_missing_attachment()
    {
        var ann = Mailbox.Account("ann@example.org");
        // The empty subject sets EmptySubject. Text that mentions an attachment while none is
        // attached sets MissingAttachment.
        var report = MailCore.DraftCheck(ann.Id, To("", "bob@example.org", "not an address") with { Text = "The file is attached." });
        // The malformed address still counts among the two recipients, and it is also listed as
        // invalid.
        Assert.Equal(2, report.Recipients);
        Assert.Equal(["not an address"], report.InvalidRecipients);
        Assert.True(report.MissingAttachment && report.EmptySubject && !report.OverLimit);
    }

    [Fact]
    public void A_group_is_written_to_as_its_members_and_the_check_names_who_has_no_key()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = MailCore.ContactAdd(new ContactRecord { DisplayName = "Bob", Emails = [new ContactEmail("bob@example.org")] });
        MailCore.ContactGroupAdd(new ContactGroupRecord("Friends") { Members = [bob.Id] });
        MailCore.KeyGenerate(ann.Id, ann.Email, null, "ed25519", null, "");

        // "Friends" is not an address but the group's name, so the check expands it to its
        // members. Ann has just generated a key for her own address, so only Bob should lack one.
        var draft = To("Plans", "Friends", "ann@example.org") with { Security = new DraftSecurity(false, true, Security.OpenPgp) };
        var report = MailCore.DraftCheck(ann.Id, draft);
        Assert.Equal("Friends: bob@example.org", $"{report.Expansions.Single().Name}: {string.Join(", ", report.Expansions.Single().Addresses)}");
        Assert.Empty(report.InvalidRecipients);
        // The compose window's encryption warning: nobody but Bob lacks a key.
        Assert.Equal(["bob@example.org"], report.Unencryptable);
        MailCore.Send(ann.Id, draft with { Security = null });
        // The sent recipients are the group's member followed by Ann, in the order the draft named
        // them.
        Assert.Equal(["bob@example.org", "ann@example.org"], MailCore.OutboxList(ann.Id).Single().To);
    }

    [Fact]
    public void A_send_without_a_recipient_or_with_an_invalid_one_is_refused()
    {
        var ann = Mailbox.Account("ann@example.org");
        // Both refusals raise a MailCoreException of kind "send": one draft has no recipient, the
        // other an address with no domain. Neither leaves anything in the outbox.
        Assert.Equal("send", Assert.Throws<MailCoreException>(() => MailCore.Send(ann.Id, To("Plans"))).Kind);
        Assert.Equal("send", Assert.Throws<MailCoreException>(() => MailCore.Send(ann.Id, To("Plans", "bob@"))).Kind);
        Assert.Empty(MailCore.OutboxList(ann.Id));
    }

    [Fact]
    public void Identities_are_added_updated_and_removed()
    {
        var ann = Mailbox.Account("ann@example.org");
        // A new account starts with exactly one identity: its own address, marked as the default.
        var own = MailCore.IdentityList(ann.Id).Single();
        Assert.True(own.Email == "ann@example.org" && own.IsDefault);

        // Adding an identity with IsDefault set takes the default from the account's own identity,
        // as the later check of the default shows.
        var work = MailCore.IdentityAdd(ann.Id, new IdentityRecord("ann@work.example.org") { IsDefault = true, SignatureText = "Ann" });
        // The section sends an emptied signature as null, which takes it away.
        MailCore.IdentityUpdate(ann.Id, work with { DisplayName = "Ann at work", SignatureText = null! });
        Assert.Null(MailCore.IdentityList(ann.Id).Single(one => one.Id == work.Id).SignatureText);
        // Display joins the display name and the address as "Name <address>", listed in the order
        // the identities were added.
        Assert.Equal(["ann <ann@example.org>", "Ann at work <ann@work.example.org>"], MailCore.IdentityList(ann.Id).Select(one => one.Display));
        Assert.Equal(work.Id, MailCore.IdentityList(ann.Id).Single(one => one.IsDefault).Id);

        Assert.True(MailCore.IdentityRemove(ann.Id, work.Id));
        // Removing the default identity makes the remaining one the default again.
        Assert.True(MailCore.IdentityList(ann.Id).Single().IsDefault);
    }

    [Fact]
    public void A_sent_message_carries_its_identity_signature_once_and_its_reply_address()
    {
        var ann = Mailbox.Account("ann@example.org");
        var work = MailCore.IdentityAdd(ann.Id, new IdentityRecord("ann@work.example.org") { SignatureText = "Ann, at work", ReplyTo = "desk@work.example.org" });
        // Formatted text leaves the compose window without the signature its editor shows; plain
        // text carries it already.
        MailCore.Send(ann.Id, To("Formatted", "bob@example.org") with { Text = "", Html = "<p>Hello.</p>", IdentityId = work.Id }, Now);
        // This plain text already ends with the signature after the "-- " separator line, so it
        // must not be added a second time.
        MailCore.Send(ann.Id, To("Plain", "bob@example.org") with { Text = "Hello.\n\n-- \nAnn, at work\n", IdentityId = work.Id }, Now);
        MailCore.FlushActions(ann.Id);

        // Sent numbers follow send order: 1 is the formatted mail, 2 the plain one. The identity's
        // ReplyTo is carried onto the sent message.
        var formatted = MailCore.Body(ann.Id, "Sent", 1, false);
        Assert.Contains("Ann, at work", formatted.Html);
        Assert.Equal("desk@work.example.org", formatted.ReplyTo.Single().Email);
        // Splitting on the signature gives two pieces only when it occurs exactly once.
        Assert.Equal(2, MailCore.Body(ann.Id, "Sent", 2, false).Text!.Split("Ann, at work").Length);
    }

    [Fact]
    public void An_HTML_only_signature_goes_flattened_under_plain_text()
    {
        var ann = Mailbox.Account("ann@example.org");
        // The identity has only an HTML signature, and the draft from To has plain text only.
        var work = MailCore.IdentityAdd(ann.Id, new IdentityRecord("ann@work.example.org") { SignatureHtml = "<p>Ann, <b>at work</b></p>" });
        MailCore.Send(ann.Id, To("Plain", "bob@example.org") with { IdentityId = work.Id }, Now);
        MailCore.FlushActions(ann.Id);

        Assert.Contains("Ann, at work", MailCore.Body(ann.Id, "Sent", 1, false).Text);
    }

    [Fact]
    public void An_invitation_is_answered_to_its_organiser()
    {
        var bob = Mailbox.Account("bob@example.org");
        Mailbox.Import(bob.Id, "INBOX", "From: ann@example.org\nTo: bob@example.org\nSubject: Review\nMessage-ID: <review@example.org>\n"
            + "Content-Type: text/calendar; method=REQUEST\n\nBEGIN:VCALENDAR\nMETHOD:REQUEST\nBEGIN:VEVENT\nUID:review-1\n"
            + "SUMMARY:Review\nORGANIZER;CN=Ann:mailto:ann@example.org\nEND:VEVENT\nEND:VCALENDAR\n");

        // With the last argument false the answer is recorded but no mail goes out.
        Assert.False(MailCore.InvitationRespond(bob.Id, "INBOX", 1, MailCore.Tentative, "", false).Sent);
        // The answer goes to the address in the ORGANIZER line, and its subject is the answer
        // followed by the event's summary.
        var answer = MailCore.InvitationRespond(bob.Id, "INBOX", 1, MailCore.Accepted, "See you", true);
        Assert.True(answer.Sent);
        Assert.Equal("ann@example.org", answer.To);
        Assert.Equal("Accepted: Review", MailCore.CachedMessages(bob.Id, "Sent", 50).Single().Subject);
        // Opened again, the card shows the answer given.
        Assert.Equal("ACCEPTED", MailCore.Body(bob.Id, "INBOX", 1, false).Invitation!.YourPartstat);
    }

    [Fact]
    public void An_answer_to_an_invitation_shows_the_organiser_who_answered_how_and_what_they_said()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        Mailbox.Import(bob.Id, "INBOX", "From: ann@example.org\nTo: bob@example.org\nSubject: Review\nMessage-ID: <review@example.org>\n"
            + "Content-Type: text/calendar; method=REQUEST\n\nBEGIN:VCALENDAR\nMETHOD:REQUEST\nBEGIN:VEVENT\nUID:review-1\n"
            + "SUMMARY:Review\nORGANIZER;CN=Ann:mailto:ann@example.org\nEND:VEVENT\nEND:VCALENDAR\n");
        // The comment holds a semicolon and a line break, which iCalendar text must escape. The
        // assertion below checks that it arrives unchanged.
        MailCore.InvitationRespond(bob.Id, "INBOX", 1, MailCore.Tentative, "Late, maybe;\nstart without me", true);

        // The reply goes out by itself and lands in Ann's inbox.
        var reply = MailCore.Body(ann.Id, "INBOX", 1, false);
        var said = reply.Invitation!.ReplyFrom!;
        Assert.Equal(("bob@example.org", "TENTATIVE", "Late, maybe;\nstart without me"), (said.Email, said.Partstat, said.Comment));
        // The body opens with a sentence naming who answered and how.
        Assert.StartsWith("bob@example.org has tentatively accepted this invitation.", reply.Text);
    }

    [Fact]
    public void Unsubscribe_and_read_receipts_queue_their_mail()
    {
        var bob = Mailbox.Account("bob@example.org");
        // These four messages become numbers 1 to 4 in this order. The first offers both a web
        // link and a mailto, the second only a web link, the third asks for a receipt, and the
        // fourth has neither header.
        Mailbox.Import(bob.Id, "INBOX",
            "From: news@example.org\nSubject: News\nList-Unsubscribe: <https://example.org/u>, <mailto:leave@example.org?subject=stop>\n\nNews.\n",
            "From: news@example.org\nSubject: More news\nList-Unsubscribe: <https://example.org/u>\n\nNews.\n",
            "From: ann@example.org\nSubject: Read me\nDisposition-Notification-To: ann@example.org\n\nHi.\n",
            "From: ann@example.org\nSubject: Plain\n\nHi.\n");

        // When a mailto address is offered, the unsubscribe is done by mail, and the subject comes
        // from the mailto's subject parameter.
        var byMail = MailCore.Unsubscribe(bob.Id, "INBOX", 1);
        Assert.True(byMail.Method == "mailto" && byMail.Done);
        Assert.Equal("stop", MailCore.CachedMessages(bob.Id, "Sent", 50).Single().Subject);
        // With only a web link, nothing is sent, and the link is handed back to be opened.
        Assert.Equal("https://example.org/u", MailCore.Unsubscribe(bob.Id, "INBOX", 2).OpenUrl);
        // A message with no List-Unsubscribe header is refused with the kind "invalid".
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.Unsubscribe(bob.Id, "INBOX", 4)).Kind);

        // A receipt asked for by hand is queued before the setting changes.
        Assert.NotNull(MailCore.ReceiptSend(bob.Id, "INBOX", 3).QueuedId);
        MailCore.SetSetting(MailCore.ReadReceiptsKey, MailCore.ReceiptsNever);
        // The true argument marks the send as automatic. Under the "never" setting it is
        // suppressed, and nothing is queued.
        var automatic = MailCore.ReceiptSend(bob.Id, "INBOX", 3, true);
        Assert.True(automatic.Suppressed && automatic.QueuedId is null);
    }

    [Fact]
    public void A_read_receipt_is_sent_once()
    {
        var bob = Mailbox.Account("bob@example.org");
        Mailbox.Import(bob.Id, "INBOX", "From: ann@example.org\nSubject: Read me\nDisposition-Notification-To: ann@example.org\n\nHi.\n");
        // The Disposition-Notification-To header shows up as a pending receipt request.
        Assert.NotNull(MailCore.Body(bob.Id, "INBOX", 1, false).ReceiptRequested);

        // As "Always send one" sends it on opening: opened again, the message asks no more.
        Assert.NotNull(MailCore.ReceiptSend(bob.Id, "INBOX", 1, true).QueuedId);
        Assert.Null(MailCore.Body(bob.Id, "INBOX", 1, false).ReceiptRequested);

        // Bob's own mail that asks for a receipt (here filed away) does not ask him for one.
        Mailbox.Import(bob.Id, "Archive", "From: bob@example.org\nSubject: Mine\nDisposition-Notification-To: bob@example.org\n\nHi.\n");
        // The request is not shown because the receipt address is the account's own address.
        Assert.Null(MailCore.Body(bob.Id, "Archive", 1, false).ReceiptRequested);
    }
}
