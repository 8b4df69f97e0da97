/*
 * Covers the engine's account-level services: exporting a passphrase-protected profile and
 * importing it into a second store, the per-account signing and encryption defaults, a cloud
 * account that has no paid plan, and the update check. Switching CachePath in the middle of a test
 * stands in for another machine, so an import lands in a store separate from the export.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class ServiceTests : Engine
{
    [Fact]
    public void A_profile_is_exported_and_read_back_with_the_right_passphrase_only()
    {
        // The account is given a secret, so the export can carry it and the import can restore it.
        var ann = Mailbox.Account("ann@example.org", secret: "hunter22");
        MailCore.SetSetting("theme", "dark");
        // Written to the file as the export dialog writes it, and read back as the import reads it.
        var data = ProfileFile.Payload(ProfileFile.Bytes(MailCore.ProfileExport("correct horse", true).Data));

        var manifest = MailCore.ProfileInspect(data, "correct horse");
        // The export asked for secrets, so the manifest says they are included and the single
        // account has one.
        Assert.True(manifest.SecretsIncluded && manifest.Accounts.Single().HasSecret);
        Assert.Contains("theme", manifest.SettingsKeys);
        var wrong = Assert.Throws<MailCoreException>(() => MailCore.ProfileInspect(data, "wrong horse"));
        // The error from a wrong passphrase is turned into a readable explanation for the person.
        Assert.Contains("passphrase does not open", ProfileWords.Explain(wrong));

        // Another PC, with a store of its own.
        MailCore.CachePath = Path.Combine(Folder, "other.sqlite");
        // A merge into the empty second store adds the one account and restores its secret.
        var report = MailCore.ProfileImport(data, "correct horse", MailCore.MergeImport, true);
        Assert.Equal((1, 1), (report.AccountsAdded, report.SecretsRestored));
        Assert.Equal(ann.Email, MailCore.Accounts().Single().Email);
        Assert.Equal("dark", MailCore.Setting("theme"));
    }

    [Fact]
    public void A_replace_keeps_an_account_already_here_under_another_id_with_its_mail()
    {
        Mailbox.Account("ann@example.org");
        // This export leaves secrets out.
        var data = ProfileFile.Payload(ProfileFile.Bytes(MailCore.ProfileExport("correct horse", false).Data));

        // The same address added on another PC has an id of its own.
        MailCore.CachePath = Path.Combine(Folder, "other.sqlite");
        var here = Mailbox.Account("ann@example.org");
        Mailbox.Import(here.Id, "INBOX", Mailbox.Message("Kept"));
        var report = MailCore.ProfileImport(data, "correct horse", MailCore.ReplaceImport, false);
        // Replacing matches the incoming account to the one already in this store by address. It
        // counts as updated, not as removed and added again.
        Assert.Equal((0, 1, 0), (report.AccountsAdded, report.AccountsUpdated, report.AccountsRemoved));
        Assert.Equal(here.Id, MailCore.Accounts().Single().Id);
        // The local account keeps its id, and its cached mail survives the replace.
        Assert.Equal("Kept", MailCore.CachedMessages(here.Id, "INBOX", 10).Single().Subject);
    }

    [Fact]
    public void The_signing_and_encryption_defaults_are_kept_per_account()
    {
        var ann = Mailbox.Account("ann@example.org");
        // An account with nothing set reports neither signing nor encryption.
        Assert.Equal(DraftSecurity.Neither, MailCore.AccountSecurityDefaultGet(ann.Id));
        MailCore.AccountSecurityDefaultSet(ann.Id, DraftSecurity.Neither with { Sign = true });
        Assert.True(MailCore.AccountSecurityDefaultGet(ann.Id).Sign);
        // The compose window reads the same defaults.
        Assert.Equal(MailCore.AccountSecurityDefaultGet(ann.Id), Security.StoredDefaults(ann.Id));
    }

    [Fact]
    public void Nail_Cloud_signs_in_unpaid_and_refuses_to_sync()
    {
        Assert.False(MailCore.CloudStatus(false).SignedIn);
        var status = MailCore.CloudSignIn("https://cloud.example.org", "ann@example.org", "secret", "1.0");
        // Signing in works without a paid plan, but the state reports that a subscription is
        // required.
        Assert.Equal(CloudWords.SubscriptionRequired, status.State);
        Assert.True(status.Subscription is { Required: true, Active: false } && !status.Serving);
        // The dialog draws a signed-in account with its plan's length.
        Assert.NotNull(status.Plan);
        Assert.Equal("quota", Assert.Throws<MailCoreException>(() => MailCore.CloudSync()).Kind);
        // Both a single sync and a started sync are refused with the quota kind of error.
        Assert.Equal("quota", Assert.Throws<MailCoreException>(() => MailCore.CloudSyncStart()).Kind);
        MailCore.CloudSignOut();
        // After signing out, the status reports no signed-in account.
        Assert.False(MailCore.CloudStatus(true).SignedIn);
    }

    [Fact]
    public void The_update_check_finds_nothing_newer_and_cannot_download()
    {
        var offer = MailCore.UpdateCheck("1.2.3", "nail");
        // Checking with the current version finds it to be the latest, so nothing is offered.
        Assert.True(offer.Latest == "1.2.3" && !offer.Available);
        // The download fails as offline rather than fetching the file.
        Assert.True(Assert.Throws<MailCoreException>(() => MailCore.UpdateDownload(new UpdateFile("nail.msix", "https://example.org/nail.msix", "00", 1), Folder)).IsOffline);
    }
}
