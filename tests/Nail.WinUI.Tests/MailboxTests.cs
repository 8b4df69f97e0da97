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
        Assert.Equal(1, MailCore.MailImport(account.Id, "INBOX", MailCore.EmlFormat, eml, false, 0, 100).Imported);

        var maildir = Path.Combine(Folder, "maildir");
        Directory.CreateDirectory(Path.Combine(maildir, "cur"));
        Directory.CreateDirectory(Path.Combine(maildir, "new"));
        File.WriteAllText(Path.Combine(maildir, "cur", "1"), Mailbox.Message("Two"));
        File.WriteAllText(Path.Combine(maildir, "new", "2"), Mailbox.Message("Three"));
        Assert.Equal(2, MailCore.MailImport(account.Id, "INBOX", MailCore.MaildirFormat, maildir, false, 0, 100).Imported);

        // The mbox holds the eml's message again: it is skipped, not filed twice.
        var batch = Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Four"), Mailbox.Message("One", messageId: "<one@example.org>"));
        Assert.Equal((1, 1, 2L, true), (batch.Imported, batch.Skipped, batch.Total, batch.Done));
        Assert.Equal(4u, MailCore.Folders(account.Id).Single(folder => folder.Role == "Inbox").Total);
    }
}
