using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>The sentences the profile transfer says, kept together because
/// every one of them is something a person reads and acts on.</summary>
internal static class ProfileWords
{
    /// <summary>What a failed import looks like to the person.</summary>
    internal static string Explain(Exception error)
    {
        // An "auth" failure is worded as a wrong passphrase or an altered file.
        if (error is MailCoreException { Kind: "auth" } rejected)
            return "That passphrase does not open this file. If you are sure it "
                + "is right, the file has been changed since it was written and "
                + "Nail will not trust it." + Detail(rejected.Message);

        if (error is MailCoreException { Kind: "invalid" } damaged)
            return "This is not a Nail profile file, or it is damaged." + Detail(damaged.Message);

        // Anything else falls back to the whole chain of messages. Only when every message is
        // blank does it fall back to the type name and HRESULT.
        return Flatten(error) is { Length: > 0 } said
            ? said
            : $"{error.GetType().Name} with no description (HRESULT 0x{error.HResult:X8}).";
    }

    private static string Flatten(Exception error)
    {
        var parts = new List<string>();

        // Inner exceptions often repeat the outer message, so each distinct message is kept once.
        // For example, "A" wrapping "B" wrapping "A" reads "A — B".
        for (var at = error; at is not null; at = at.InnerException)
        {
            var message = at.Message?.Trim() ?? string.Empty;
            if (message.Length > 0 && !parts.Contains(message)) parts.Add(message);
        }

        return string.Join(" — ", parts);
    }

    private static string Detail(string message)
    {
        return message.Trim().Length > 0 ? "\n\n" + message.Trim() : string.Empty;
    }

    /// <summary>The report, one line per fact a person can act on: accounts,
    /// settings, passwords, accounts still needing a password, and any
    /// trouble per account.</summary>
    internal static string Result(ProfileImportReport report, ProfileManifest? manifest, List<AccountRecord> before, bool secretsAsked)
    {
        var lines = new List<string>();
        var ofAccounts = new List<string>();

        if (report.AccountsAdded > 0) ofAccounts.Add("added " + Counted(report.AccountsAdded, "account"));
        if (report.AccountsUpdated > 0) ofAccounts.Add("updated " + Counted(report.AccountsUpdated, "account"));
        if (report.AccountsRemoved > 0) ofAccounts.Add("removed " + Counted(report.AccountsRemoved, "account")
            + " this file does not carry, with the mail cached for them");

        // When nothing changed, the wording depends on whether some file accounts were unusable.
        lines.Add(ofAccounts.Count > 0
            ? Sentence(string.Join(", ", ofAccounts))
            : report.AccountsSkipped > 0 ? "No account was added or updated."
                : "No account changed: this PC already had everything the file carries.");

        lines.Add(report.SettingsApplied == 0
            ? "No settings were applied."
            : Counted(report.SettingsApplied, "setting") + " applied.");

        // The password line appears only when passwords were asked for.
        if (secretsAsked)
        {
            var restored = report.SecretsRestored == 0
                ? "No passwords were restored."
                : Counted(report.SecretsRestored, "password") + " restored";

            // How many replaced a password already saved here is said only
            // when it happened.
            if (report.SecretsRestored > 0 && report.SecretsOverwritten > 0)
                restored += $", {report.SecretsOverwritten} of them over one already saved here.";
            else if (report.SecretsRestored > 0)
                restored += ".";

            lines.Add(restored);
        }

        var missing = Stranded(report, manifest, before, secretsAsked, out var unnamed);
        if (missing.Count > 0)
        {
            var more = unnamed > 0 ? $", and {unnamed} more" : string.Empty;
            lines.Add("These accounts need their password entered on this PC, from Settings: "
                + string.Join(", ", missing) + more + ".");
        }
        else if (unnamed > 0)
        {
            lines.Add(Counted(unnamed, "password") + " in the file did not make it into Windows "
                + "Credential Manager. Those accounts need theirs entered here, from Settings.");
        }

        if (report.AccountsSkipped > 0)
            lines.Add(Counted(report.AccountsSkipped, "account")
                + " in the file could not be used. Nothing was taken away from this PC for them.");

        // Each problem is named by the account's address from the manifest, or by its id when the
        // manifest lacks it.
        foreach (var problem in report.Trouble)
            lines.Add("· " + Named(problem.AccountId, manifest) + " — " + problem.Problem);

        // A blank line between the lines is what keeps them from running
        // together into one block of text.
        return string.Join("\n\n", lines);
    }

    private static List<string> Stranded(ProfileImportReport report,
            ProfileManifest? manifest, List<AccountRecord> before,
            bool secretsAsked, out int unnamed)
    {
        unnamed = 0;
        var names = new List<string>();

        // Without a manifest, nothing is listed and unnamed stays 0.
        if (manifest is not { } known) return names;

        var told = 0;
        var named = 0;

        foreach (var entry in known.Accounts)
        {
            var secret = secretsAsked && entry.HasSecret;
            if (secret) told++;

            // An account this device already carried, by id or by address,
            // is not listed.
            var yours = before.Exists(mine => mine.Id == entry.Id
                || string.Equals(mine.Email, entry.Email, StringComparison.OrdinalIgnoreCase));

            var troubled = report.Trouble.Exists(trouble => trouble.AccountId == entry.Id);
            var secretRestored = secret && !troubled;

            // Skipped here: accounts already on this device, accounts with a password and no
            // reported trouble, and addresses already listed.
            if ((yours || secretRestored) || names.Contains(entry.Email)) continue;

            names.Add(entry.Email);
            if (secret) named++;
        }

        // Passwords counted but neither restored nor named. For example, 5 told minus 3 restored
        // minus 1 named leaves 1. Anything below 1 leaves unnamed at 0.
        var doneWithout = told - report.SecretsRestored - named;
        if (doneWithout > 0) unnamed = doneWithout;

        return names;
    }

    private static string Named(string accountId, ProfileManifest? manifest)
    {
        var entry = manifest?.Accounts.Find(entry => entry.Id == accountId);
        return entry is not null ? entry.Email : accountId;
    }

    /// <summary>“1 account” rather than “1 account(s)”.</summary>
    internal static string Counted(int howMany, string thing) =>
        howMany == 1 ? $"1 {thing}" : $"{howMany} {thing}s";

    /// <summary>
    /// An empty string comes back unchanged, with no full stop added.
    /// </summary>
    private static string Sentence(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..] + ".";

    /// <summary>The number a person is counting, which in this passphrase means
    /// the characters they see — and <see cref="string.Length"/> counts UTF-16
    /// code units, which is two for anything outside the Basic Multilingual
    /// Plane: an emoji reads as two where a person would otherwise count one.</summary>
    internal static int Letters(string text)
    {
        var count = 0;

        // Each Unicode scalar counts once, so "a😀" gives 2 where Length gives 3. A lone surrogate
        // comes through as one replacement rune.
        foreach (var _ in text.EnumerateRunes()) count++;

        return count;
    }

    /// <summary>Puts an element into a row of a Grid and adds it there.</summary>
    internal static void Place(Grid grid, FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }
}
