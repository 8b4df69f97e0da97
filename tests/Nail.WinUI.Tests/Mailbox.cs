namespace Nail.WinUI.Tests;

/// <summary>
/// Accounts and mail for the engine tests, made through MailCore as the app makes them: an account
/// as the account editor adds it, mail as the import sheet brings it in.
/// </summary>
static class Mailbox
{
    /// <summary>Adds an account for the address (a password one unless auth says otherwise) and
    /// returns the record the app keeps.</summary>
    public static AccountRecord Account(string email, string auth = MailCore.PasswordAuth, string secret = "password")
    {
        var imap = new ServerRecord("mail.example.org", 993, email, "Tls", auth);
        var account = new AccountRecord(Guid.NewGuid().ToString(), email.Split('@')[0], email, imap, imap with { Port = 465 }, "");
        MailCore.AddAccount(account, secret);
        return account;
    }

    /// <summary>Writes the RFC 822 texts to an mbox beside the test's store and imports them.</summary>
    public static ImportBatch Import(string accountId, string folder, params string[] messages)
    {
        var path = MailCore.CachePath + ".mbox";
        File.WriteAllText(path, string.Concat(messages.Select(text => "From sender@example.org Sat Jan  3 10:00:00 2026\n" + text.ReplaceLineEndings("\n").TrimEnd() + "\n\n")));
        return MailCore.MailImport(accountId, folder, MailCore.MboxFormat, path, false, 0, 100);
    }

    /// <summary>A plain message; the Message-ID is new unless given, the date orders it.</summary>
    public static string Message(string subject, string from = "ann@example.org", string to = "bob@example.org",
        string? messageId = null, string date = "Sat, 03 Jan 2026 10:00:00 +0000", string body = "Hello.") =>
        $"From: {from}\nTo: {to}\nSubject: {subject}\nDate: {date}\nMessage-ID: {messageId ?? $"<{Guid.NewGuid():N}@example.org>"}\n\n{body}\n";
}
