using Xunit;

namespace Nail.WinUI.Tests;

/// <summary>The rules the main window's list and sidebar rest on: conversations from threads and
/// a window of messages, the label and unread-only filters, the folder tree, the unified list (job 8),
/// and the identity a reply is written from.</summary>
public class WindowRulesTests : Engine
{
    const string Inbox = "INBOX";

    /// <summary>Bob's answer to the message of that Message-ID (the header rides on the id's line).</summary>
    static string Answer(string subject, string to, string date) =>
        Mailbox.Message(subject, from: "bob@example.org", messageId: $"<{Guid.NewGuid():N}@example.org>\nIn-Reply-To: {to}", date: date);

    /// <summary>A question and its answer, then a message apart, a day each.</summary>
    static readonly string[] Three =
    [
        Mailbox.Message("Lunch?", messageId: "<q@example.org>", date: "Thu, 01 Jan 2026 10:00:00 +0000"),
        Answer("Re: Lunch?", "<q@example.org>", "Fri, 02 Jan 2026 10:00:00 +0000"),
        Mailbox.Message("Report"),
    ];

    static string[] Subjects(IEnumerable<MailItem> items) => [.. items.Select(item => item.Subject)];

    [Fact]
    public void Labels_and_unread_only_narrow_the_window_and_a_thread_keeps_what_is_left()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);
        var list = MailCore.CachedMessages(ann.Id, Inbox, 50);
        MailCore.SetFlags(ann.Id, Inbox, [list[0].Uid, list[1].Uid], "work", true);
        MailCore.SetFlag(ann.Id, Inbox, list[0].Uid, MailCore.SeenFlag, true);
        var window = MailCore.CachedMessages(ann.Id, Inbox, 50);
        var threads = MailCore.Threads(ann.Id, Inbox, 50);

        Assert.Equal(["Report", "Re: Lunch?"], Subjects(Filtering.Apply(window, "work", false)));
        Assert.Equal(["Re: Lunch?", "Lunch?"], Subjects(Filtering.Apply(window, "", true)));
        Assert.Equal(["Lunch?", "Re: Lunch?"], Subjects(Conversation.FromThreads(threads, window).Single(row => row.Count == 2).Messages));

        // Both at once leave the unread reply alone: its thread still counts both messages, and
        // the thread the window no longer holds is left out.
        var lunch = Assert.Single(Conversation.FromThreads(threads, Filtering.Apply(window, "work", true)));
        Assert.Equal(["Re: Lunch?"], Subjects(lunch.Messages));
        Assert.Equal(2, lunch.Count);
    }

    [Fact]
    public void A_poll_replaces_only_the_rows_that_changed_and_drops_the_surplus_from_the_end()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, Inbox, Three);
        var report = MailCore.CachedMessages(ann.Id, Inbox, 50)[0];
        MailCore.SetFlags(ann.Id, Inbox, [report.Uid], "work", true);
        List<Conversation> Read(bool unreadOnly = false) => Conversation.FromThreads(MailCore.Threads(ann.Id, Inbox, 50),
            Filtering.Apply(MailCore.CachedMessages(ann.Id, Inbox, 50), null, unreadOnly));

        // A fresh read of the same mail, labels and all, keeps every row.
        var shown = Read();
        var before = shown.ToList();
        Conversation.Patch(shown, Read());
        Assert.Equal(before, shown);

        MailCore.SetFlag(ann.Id, Inbox, report.Uid, MailCore.SeenFlag, true);
        Conversation.Patch(shown, Read());
        Assert.Equal([false, true], before.Zip(shown, ReferenceEquals));

        var fresh = Read(unreadOnly: true);
        Conversation.Patch(shown, fresh);
        Assert.Equal(fresh, shown);
    }

    [Fact]
    public void The_unified_list_pages_on_from_the_last_rows_own_account_and_keeps_accounts_apart()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        // Ann's two come at the same moment, so the first page ends on a tie the time alone cannot
        // place; Bob's answer has the same uid as Ann's first.
        Mailbox.Import(ann.Id, Inbox, Mailbox.Message("One", messageId: "<one@example.org>"), Mailbox.Message("Two"));
        Mailbox.Import(bob.Id, Inbox, Answer("Re: One", "<one@example.org>", "Sat, 03 Jan 2026 11:00:00 +0000"));
        var role = Unified.RoleOf(MailCore.UnifiedFolders().Single(slot => Unified.RoleOf(slot) == Unified.Inbox));

        var first = MailCore.CachedAcross(role, 2);
        var (uid, timestamp, accountId, folder) = Unified.Cursor(first);
        var rest = MailCore.CachedAcross(role, 2, uid, timestamp, accountId, folder);
        List<MailItem> all = [.. first, .. rest];
        Assert.Equal((2, 1), (first.Count, rest.Count));
        Assert.Equal(3, all.Select(item => item.Place).Distinct().Count());
        Assert.All(all, item => Assert.True(item.FromAnotherAccount && item.Folder == Inbox));
        Assert.Null(Unified.Cursor([]).Uid);

        Assert.True(Assert.Single(MailCore.ThreadsAcross(role, 3), thread => thread.MessageCount == 2).CrossesAccounts);
        var thread = Assert.Single(Conversation.FromThreads(MailCore.ThreadsAcross(role, 3), all), row => row.Count == 2);
        Assert.Equal("ann · bob", thread.AccountLabel);
        Assert.Equal(3, Conversation.Flat(all).Select(row => row.Id).Distinct().Count());
    }

    [Fact]
    public void A_folder_tree_nests_paths_and_a_missing_parent_takes_its_folder_when_it_comes()
    {
        var ann = Mailbox.Account("ann@example.org");
        MailCore.MailboxCreate(ann.Id, "Work/2026/Q1");
        var work = FolderTree.Build(MailCore.Folders(ann.Id)).Single(node => node.Path == "Work");
        var year = Assert.Single(work.Children);
        Assert.Equal((null, null, "2026"), (work.Folder, year.Folder, year.Name));
        var quarter = Assert.Single(year.Children);
        Assert.Equal("Work / 2026 / Q1", FolderTree.Label(quarter.Folder!));

        MailCore.MailboxCreate(ann.Id, "Work");
        var tree = FolderTree.Build(MailCore.Folders(ann.Id));
        Assert.Equal(7, tree.Count);
        work = Assert.Single(tree, node => node.Path == "Work");
        Assert.Equal("Work", work.Folder?.Path);
        Assert.True(FolderTree.Holds(work, "Work/2026/Q1"));
        Assert.False(FolderTree.Holds(work, "Work/2026/Q2"));
    }

    [Fact]
    public void A_reply_is_sent_as_the_identity_it_was_addressed_to_else_the_default_else_the_first()
    {
        var ann = Mailbox.Account("ann@example.org");
        var work = MailCore.IdentityAdd(ann.Id, new IdentityRecord("ann@work.example.org"));
        var identities = MailCore.IdentityList(ann.Id);

        Assert.Equal(work.Id, Unified.IdentityFor(identities, " Ann@Work.example.org ")?.Id);
        Assert.Equal("ann@example.org", Unified.IdentityFor(identities, "cat@example.org")?.Email);
        MailCore.IdentityUpdate(ann.Id, work with { IsDefault = true });
        Assert.Equal(work.Id, Unified.IdentityFor(MailCore.IdentityList(ann.Id), null)?.Id);
        Assert.Equal("ann@example.org", Unified.IdentityFor([.. identities.Select(one => one with { IsDefault = false })], null)?.Email);
        Assert.Null(Unified.IdentityFor([], "ann@example.org"));
    }
}
