/*
 * Drives MailCore's OpenPGP keys: generating, exporting, importing, unlocking and locking them,
 * and sending mail signed or encrypted with them. Keys are made per account and found later by
 * fingerprint or by address, so each test first adds the accounts whose addresses the keys carry.
 * Send queues a message and FlushActions delivers it into the recipient account's INBOX. Failures
 * are checked by Kind, or by handing Kind and Message to Security.Diagnose as the dialogs do.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class KeyTests : Engine
{
    [Fact]
    public void A_key_is_generated_exported_deleted_and_imported_back()
    {
        var account = Mailbox.Account("ann@example.org");
        var made = MailCore.KeyGenerate(account.Id, account.Email, "Ann", "ed25519", 365, "a long passphrase");
        // A key made with a non-empty passphrase starts locked, so Unlocked is false right after
        // generation.
        Assert.Equal((true, "ed25519", "Ann", false), (made.IsOwn, made.Algorithm, made.Who, made.Unlocked));

        // false asks for the public part only, so the empty passphrase is passed; the answer
        // carries both armored text and base64 data.
        var export = MailCore.KeyExport(made.Fingerprint, false, "");
        Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", export.Armored);
        Assert.True(MailCore.KeyDelete(made.Fingerprint));
        Assert.Empty(MailCore.KeyList());

        var report = MailCore.KeyImport(export.DataBase64, "", null);
        Assert.Equal("One key imported.", report.Describe());
        Assert.Equal((made.Fingerprint, false), (report.Imported.Single().Fingerprint, report.Imported.Single().HasSecret));
    }

    [Fact]
    public void A_signed_and_encrypted_message_is_sent_and_read_back_verified_and_decrypted()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        var key = MailCore.KeyGenerate(ann.Id, ann.Email, "Ann", "ed25519", null, "a long passphrase");
        MailCore.KeyGenerate(bob.Id, bob.Email, "Bob", "ed25519", null, "");
        // Ann's key has a passphrase and must be unlocked before Send can sign with it; Bob's has
        // none.
        MailCore.KeyPassphraseUnlock(key.Fingerprint, "a long passphrase", false);

        var draft = DraftRecord.Empty() with { To = [new RecipientRecord(bob.Email, "Bob")], Subject = "Plans", Text = "Meet at noon.", Security = new DraftSecurity(true, true, Security.OpenPgp) };
        MailCore.Send(ann.Id, draft, 0);
        // Send only queues; one completed action from FlushActions is what puts the message in
        // Bob's INBOX as uid 1.
        Assert.Equal(1, MailCore.FlushActions(ann.Id).Completed);

        var body = MailCore.Body(bob.Id, "INBOX", 1, false);
        Assert.Equal("Encrypted and signed", Security.Summary(body.Security));
        Assert.Equal((Security.ValidSignature, "Ann <ann@example.org>"), (body.Security!.Signature.Status, body.Security.Signature.Signer!.Display));
        Assert.Contains("Meet at noon.", body.Text);
    }

    [Fact]
    public void A_wrong_passphrase_is_refused_as_one()
    {
        var account = Mailbox.Account("ann@example.org");
        var key = MailCore.KeyGenerate(account.Id, account.Email, null, "ed25519", null, "a long passphrase");
        var refused = Assert.Throws<MailCoreException>(() => MailCore.KeyPassphraseUnlock(key.Fingerprint, "wrong", false));
        // What PassphraseDialog reads as a wrong passphrase.
        Assert.Equal(Security.KeyTrouble.WrongPassphrase, Security.Diagnose(refused.Kind, refused.Message));

        MailCore.KeyPassphraseUnlock(key.Fingerprint, "a long passphrase", false);
        Assert.True(MailCore.KeyList(account.Id).Single().Unlocked);
        MailCore.KeyPassphraseLock(key.Fingerprint);
        Assert.True(MailCore.KeyList(account.Id).Single().CanUnlock);
    }

    [Fact]
    public void A_secret_key_file_is_refused_without_its_passphrase()
    {
        var account = Mailbox.Account("ann@example.org");
        var key = MailCore.KeyGenerate(account.Id, account.Email, null, "ed25519", null, "");
        // The secret export is sealed with a file passphrase of its own, apart from the key's,
        // which is empty here.
        var export = MailCore.KeyExport(key.Fingerprint, true, "file passphrase");
        MailCore.KeyDelete(key.Fingerprint);

        // Imported with an empty passphrase, the sealed file fails in a way Diagnose classes as a
        // wrong passphrase; data that is no key at all is classed as NotAKeyFile.
        var refused = Assert.Throws<MailCoreException>(() => MailCore.KeyImport(export.DataBase64, "", account.Id));
        Assert.Equal(Security.KeyTrouble.WrongPassphrase, Security.Diagnose(refused.Kind, refused.Message));
        Assert.Equal(Security.KeyTrouble.NotAKeyFile, Security.Diagnose("invalid", Assert.Throws<MailCoreException>(() => MailCore.KeyImport("aGVsbG8=", "", account.Id)).Message));
        Assert.Equal(1, MailCore.KeyImport(export.DataBase64, "file passphrase", account.Id).SecretKeys);
        Assert.True(Security.Signing(MailCore.KeyList(account.Id), account.Id, 0).Single().HasSecret);
    }

    [Fact]
    public void A_message_that_cannot_be_encrypted_or_signed_is_refused_at_send()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        MailCore.KeyGenerate(bob.Id, bob.Email, null, "ed25519", null, "a long passphrase");
        // KeyForRecipients splits the addresses into Found, with a key, and Missing, without one.
        var keys = MailCore.KeyForRecipients(["bob@example.org", "eve@example.org"]);
        Assert.Equal(["eve@example.org"], keys.Missing);
        Assert.Equal("bob@example.org", keys.Found.Single().Email);

        // Ann has no key of her own: the check and send both name Eve alone.
        var draft = DraftRecord.Empty() with { To = [new RecipientRecord("eve@example.org", "Eve"), new RecipientRecord(bob.Email, "Bob")], Subject = "Hi", Text = "Hello.", Security = new DraftSecurity(false, true, Security.OpenPgp) };
        // DraftSecurity(false, true, ...) asks to encrypt without signing, so DraftCheck names
        // only the recipient who has no key.
        Assert.Equal(["eve@example.org"], MailCore.DraftCheck(ann.Id, draft).Unencryptable);
        var refused = Assert.Throws<MailCoreException>(() => MailCore.Send(ann.Id, draft, 0));
        Assert.Equal(("send", "There is no key for eve@example.org, so the message cannot be encrypted to them."), (refused.Kind, refused.Message));
        // With Eve dropped every recipient has a key, so the same draft is queued.
        Assert.True(MailCore.Send(ann.Id, draft with { To = [new RecipientRecord(bob.Email, "Bob")] }, 0).IsQueued);

        // Bob's key is locked, so he cannot sign.
        var signed = draft with { To = [new RecipientRecord(ann.Email, "Ann")], Security = new DraftSecurity(true, false, Security.OpenPgp) };
        // Send is called without its last argument; it fails with Kind "locked" and leaves Bob's
        // outbox empty.
        Assert.Equal("locked", Assert.Throws<MailCoreException>(() => MailCore.Send(bob.Id, signed)).Kind);
        Assert.Empty(MailCore.OutboxList(bob.Id));
    }
}
