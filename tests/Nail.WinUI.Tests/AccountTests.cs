/*
 * Exercises the account lifecycle through MailCore, each test starting from an empty store that
 * the Engine base class gives it. Accounts are made by Mailbox.Account, then read back with
 * Accounts, Folders and OauthStatus, so each assertion checks what the engine kept rather than
 * what was passed in.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class AccountTests : Engine
{
    [Fact]
    public void An_account_is_added_edited_renamed_and_removed()
    {
        var account = Mailbox.Account("ann@example.org");
        Assert.Equal(account, MailCore.Accounts().Single());
        // A new account comes with six default mailboxes, and the comparison is of paths in order,
        // so their order matters too.
        Assert.Equal(["INBOX", "Sent", "Drafts", "Trash", "Archive", "Junk"], MailCore.Folders(account.Id).Select(folder => folder.Path));

        Assert.Equal("Ann", MailCore.AccountUpdate(account with { Signature = "Ann" }, "").Signature);
        Assert.Equal("Work", MailCore.AccountRename(account.Id, "Work").Name);
        Assert.Equal(account with { Name = "Work", Signature = "Ann" }, MailCore.Accounts().Single());

        MailCore.RemoveAccount(account.Id);
        Assert.Empty(MailCore.Accounts());
        // Once removed, the id is unknown, so asking for its folders throws with Kind "invalid"
        // rather than answering an empty list.
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.Folders(account.Id)).Kind);
    }

    [Fact]
    public void The_OAuth_status_reads_the_token_the_sign_in_left()
    {
        var endpoint = OAuthProvider.All[0].TokenEndpoint;
        // An OAuth2 account's secret is a token blob serialised to JSON, and ExpiresAt is read
        // back from it.
        var account = Mailbox.Account("ann@gmail.com", MailCore.OAuth2Auth, new TokenBlob("access", "refresh", 1_900_000_000, endpoint, "client", null).ToJson());
        var status = MailCore.OauthStatus(account.Id);
        Assert.True(status.IsOAuth2);
        Assert.Equal(1_900_000_000, status.ExpiresAt);

        // Signing in again replaces the token; an update without a secret keeps it.
        MailCore.AccountUpdate(account, new TokenBlob("fresh", "refresh", 2_000_000_000, endpoint, "client", null).ToJson());
        MailCore.AccountUpdate(account, "");
        Assert.Equal(2_000_000_000, MailCore.OauthStatus(account.Id).ExpiresAt);

        var password = MailCore.OauthStatus(Mailbox.Account("bob@example.org").Id);
        Assert.False(password.IsOAuth2);
        Assert.Null(password.ExpiresAt);
    }

    [Fact]
    public void An_address_without_at_or_an_unknown_account_is_refused()
    {
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => Mailbox.Account("ann.example.org")).Kind);
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.AccountRename("nobody", "Work")).Kind);
        Assert.Empty(MailCore.Accounts());
    }
}
