/*
 * Checks how MailCore files mail into an account's mailboxes and manages the mailboxes themselves.
 * Mail comes in through MailImport from eml, mbox and maildir sources in batches, which a caller
 * resumes from the returned NextOffset until Done; a message whose Message-ID is already held is
 * skipped. Creating, renaming, subscribing and deleting mailboxes, and the quota, are checked by
 * reading Folders, UnreadCounts and the unified lists back.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class MailboxTests : Engine
{
    [Fact]
    public void Mail_is_imported_from_eml_mbox_and_maildir()
    {
        var account = Mailbox.Account("ann@example.org");
        var eml = Path.Combine(Folder, "one.eml");
        File.WriteAllText(eml, Mailbox.Message("One", messageId: "<one@example.org>"));
        // The last two arguments are the start offset and the batch size; a size of 100 takes the
        // single file in one call.
        Assert.Equal(1, MailCore.MailImport(account.Id, "INBOX", MailCore.EmlFormat, eml, false, 0, 100).Imported);

        var maildir = Path.Combine(Folder, "maildir");
        Directory.CreateDirectory(Path.Combine(maildir, "cur"));
        Directory.CreateDirectory(Path.Combine(maildir, "new"));
        File.WriteAllText(Path.Combine(maildir, "cur", "1:2,FRS"), Mailbox.Message("Two"));
        File.WriteAllText(Path.Combine(maildir, "cur", "2"), "not a message");
        File.WriteAllText(Path.Combine(maildir, "new", "3"), Mailbox.Message("Three"));
        // Read in two batches; the file that is no message is a problem at its place, the rest go in.
        var first = MailCore.MailImport(account.Id, "INBOX", MailCore.MaildirFormat, maildir, false, 0, 2);
        // Worked: three files with a batch of 2 take indexes 0 and 1; index 1 is the non-message,
        // so one is imported and NextOffset is 2. The second call starts at 2, imports the last
        // file and ends at 3 with Done true.
        Assert.Equal((1, 2L, false), (first.Imported, first.NextOffset, first.Done));
        Assert.Equal(1, first.Trouble.Single().Index);
        var rest = MailCore.MailImport(account.Id, "INBOX", MailCore.MaildirFormat, maildir, false, first.NextOffset, 2);
        Assert.Equal((1, 3L, true), (rest.Imported, rest.NextOffset, rest.Done));
        // The flags of a file's name come along (flagged, answered, seen); the one in new/ is unread.
        var imported = MailCore.CachedMessages(account.Id, "INBOX", 50);
        Assert.Equal((true, true, true), imported.Where(item => item.Subject == "Two").Select(item => (item.Starred, item.Answered, item.Seen)).Single());
        Assert.False(imported.Single(item => item.Subject == "Three").Seen);

        // The mbox holds the eml's message again: it is skipped, not filed twice.
        var batch = Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Four"), Mailbox.Message("One", messageId: "<one@example.org>"));
        // Total counts both mbox messages, the duplicate included; the inbox then holds four: one
        // from the eml, two from the maildir and the new one from the mbox.
        Assert.Equal((1, 1, 2L, true), (batch.Imported, batch.Skipped, batch.Total, batch.Done));
        Assert.Equal(4u, MailCore.Folders(account.Id).Single(folder => folder.Role == "Inbox").Total);
    }

    [Fact]
    public void Mailboxes_are_listed_with_counts_created_renamed_subscribed_and_deleted()
    {
        var account = Mailbox.Account("ann@example.org");
        // The third argument is the parent path, so 2026 made under Projects gets the path
        // Projects/2026.
        Assert.Equal("Projects/2026", MailCore.MailboxCreate(account.Id, "2026", MailCore.MailboxCreate(account.Id, "Projects").Path).Path);
        Mailbox.Import(account.Id, "Projects/2026", Mailbox.Message("One"), Mailbox.Message("Two"));
        Assert.Equal(2u, MailCore.UnreadCounts(account.Id)["Projects/2026"]);

        // The mailbox moves with what is under it and its mail.
        Assert.Equal("Work", MailCore.MailboxRename(account.Id, "Projects", "Work").Path);
        var moved = MailCore.Folders(account.Id).Single(folder => folder.Path == "Work/2026");
        Assert.Equal(("2026", 2u, 2u), (moved.Name, moved.Unread, moved.Total));
        Assert.DoesNotContain(MailCore.RefreshFolders(account.Id), folder => folder.Path.StartsWith("Projects"));

        MailCore.MailboxSubscribe(account.Id, "Work/2026", false);
        Assert.False(MailCore.Folders(account.Id).Single(folder => folder.Path == "Work/2026").Subscribed);
        var quota = MailCore.Quota(account.Id);
        // The usage counts the two messages in Work/2026 while Supported stays false; once Work is
        // deleted below it falls to zero.
        Assert.Equal((2L, false), (quota.UsageMessages, quota.Supported));

        MailCore.MailboxDelete(account.Id, "Work");
        Assert.DoesNotContain(MailCore.Folders(account.Id), folder => folder.Path.StartsWith("Work"));
        Assert.Equal(0L, MailCore.Quota(account.Id).UsageMessages);
    }

    [Fact]
    public void Only_a_protected_mailbox_is_not_deleted_and_an_existing_path_not_created()
    {
        var account = Mailbox.Account("ann@example.org");
        var folders = MailCore.Folders(account.Id);
        Assert.All(folders.Where(folder => folder.IsProtected),
            folder => Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.MailboxDelete(account.Id, folder.Path)).Kind));
        // The window offers to delete the rest (Archive, Junk).
        foreach (var folder in folders.Where(folder => !folder.IsProtected)) MailCore.MailboxDelete(account.Id, folder.Path);
        // Creating a path that already exists is refused, so only the four protected mailboxes are
        // left afterwards.
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.MailboxCreate(account.Id, "Sent")).Kind);
        Assert.Equal(["INBOX", "Sent", "Drafts", "Trash"], MailCore.Folders(account.Id).Select(folder => folder.Path));
    }

    [Fact]
    public void The_unified_sidebar_counts_every_accounts_mailboxes()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        Mailbox.Import(bob.Id, "INBOX", Mailbox.Message("One"));

        var inbox = MailCore.UnifiedFolders().Single(folder => Unified.RoleOf(folder) == Unified.Inbox);
        // Breakdown names both accounts, with bob's one unread message beside his name.
        Assert.Equal((1u, "ann, bob 1"), (inbox.Unread, inbox.Breakdown));
        // Two accounts with six default mailboxes each make twelve.
        Assert.Equal(12, MailCore.AllFolders().Count);
        Assert.Equal(1u, MailCore.AllFolders().Single(folder => folder.AccountId == bob.Id && folder.Role == "Inbox").Unread);
        Assert.Equal((0u, 1u), (MailCore.AllUnreadCounts()[ann.Id]["INBOX"], MailCore.AllUnreadCounts()[bob.Id]["INBOX"]));
    }
}
