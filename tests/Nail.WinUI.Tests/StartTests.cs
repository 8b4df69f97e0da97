/*
 * Walks the first screen's startup path: saved settings load back into their typed forms, then the
 * account, its inbox, the cached messages and a first sync are read.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class StartTests : Engine
{
    [Fact]
    public async Task The_first_screen_loads_the_settings_accounts_folders_and_first_mailbox()
    {
        // The saved values are text. On loading, "never" becomes no mark-read delay and
        // "oneMinute" becomes one minute.
        await new Settings().SaveAsync("dark", "never", "oneMinute", 50, false, "sometimes");
        var account = Mailbox.Account("ann@example.org");
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Hello"));

        var settings = new Settings();
        await settings.LoadAsync();
        // An unknown receipts choice reads back as "ask".
        Assert.Equal(("dark", (TimeSpan?)null, (TimeSpan?)TimeSpan.FromMinutes(1), 50u, false, "ask"),
            (settings.Theme, settings.MarkReadAfter, settings.SyncEvery, settings.MessageLimit, settings.Threading, settings.ReadReceipts));
        var first = Assert.Single(MailCore.Accounts());
        var inbox = MailCore.Folders(first.Id).Single(folder => folder.Role == "Inbox");
        Assert.Equal(1u, inbox.Unread);
        Assert.Equal("Hello", Assert.Single(MailCore.CachedMessages(first.Id, inbox.Path, settings.MessageLimit)).Subject);
        // The first sync counts the imported message as new, even though the cache already lists
        // it.
        Assert.Equal(1, MailCore.Sync(first.Id, inbox.Path, settings.MessageLimit).NewMessages);
    }
}
