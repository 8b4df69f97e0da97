using System.Linq;

namespace Nail.WinUI;

/// <summary>
/// The Book of contacts as this screen presents it — pure naming and
/// cataloguing, kept apart from the XAML so it can be read and tested on
/// any machine.
/// </summary>
internal static class Book
{
    internal const string Local = "local";
    internal const string Carddav = "carddav";
    internal const string PasswordAuth = "password";
    internal const string OAuth2Auth = "oauth2";
    internal const string Sender = "sender";
    internal const string Everybody = "all";

    /// <summary>The largest page the screen asks the host for.</summary>
    internal const uint PageSize = 200;

    /// <summary>
    /// What a contact is called. <c>display_name</c> first; otherwise the name
    /// built from its parts; lacking even those, the organisation, and only
    /// then the address — an address is a last resort, not a name.
    /// </summary>
    internal static string NameOf(ContactRecord contact)
    {
        // A display name of only spaces counts as missing, so the name is built from the other
        // fields instead.
        if (!string.IsNullOrWhiteSpace(contact.DisplayName))
        {
            return contact.DisplayName.Trim();
        }

        // Blank parts are dropped so a lone part carries no stray space: given "Ann" with no
        // family name gives "Ann".
        var built = new[] { contact.GivenName, contact.FamilyName }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .ToList();

        if (built.Count > 0)
        {
            return string.Join(" ", built);
        }
        if (!string.IsNullOrWhiteSpace(contact.Organisation))
        {
            return contact.Organisation!.Trim();
        }

        // With no name of any kind, the address stands in for one.
        return contact.PrimaryEmail ?? "(No name)";
    }

    /// <summary>Two letters, as the picture beside each name.</summary>
    internal static string Initials(string name)
    {
        var trimmed = name.Trim();

        // A name with an address attached is cut at the '<'; a bare address
        // takes its letters from the part before the '@'.
        var bracket = trimmed.IndexOf('<');
        if (bracket > 0)
        {
            trimmed = trimmed[..bracket].TrimEnd();
        }

        var at = trimmed.IndexOf('@');
        if (at > 0 && !trimmed.Contains(' ', System.StringComparison.Ordinal))
        {
            return TwoOf(trimmed[..at]);
        }

        // Dots and commas split too, so "Lee, Ann" gives "LA" and "J.R. Smith" gives "JS".
        var words = trimmed.Split(new[] { ' ', '\t', '.', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // A name made only of separators, such as " , . ", has no letter to show.
            return "?";
        }
        if (words.Length == 1)
        {
            return TwoOf(words[0]);
        }

        // Only the first and last words count: "Mary Ann Smith" gives "MS".
        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[^1][0])}";
    }

    /// <summary>
    /// A one-word name takes its first two letters, so "Madonna" gives "MA"; a one-letter word
    /// stays one letter.
    /// </summary>
    private static string TwoOf(string word) => word.Length switch
    {
        0 => "?",
        1 => word.ToUpperInvariant(),
        _ => word[..2].ToUpperInvariant(),
    };

    /// <summary>
    /// A group expanded in a message being written, said as a plain sentence:
    /// the field it went into, how many people it holds, and their addresses.
    /// </summary>
    internal static string DescribeExpansion(GroupExpansion expansion)
    {
        // Any other value, null included, is said as To.
        var field = expansion.Field switch
        {
            "cc" => "Cc",
            "bcc" => "Bcc",
            _ => "To",
        };

        // The count said is Members as sent, not the number of addresses listed.
        if (expansion.Members == 1)
        {
            return $"{field}: the group “{expansion.Name}” is one person — {string.Join(", ", expansion.Addresses)}.";
        }

        return $"{field}: the group “{expansion.Name}” is {expansion.Members} people — {string.Join(", ", expansion.Addresses)}.";
    }

    /// <summary>
    /// What one sync is reported as once it lands — counted, and every
    /// disagreement named where the caller can put it.
    /// </summary>
    internal static string DescribeSync(CardDavSyncReport report)
    {
        var name = string.IsNullOrWhiteSpace(report.DisplayName) ? "That address book" : report.DisplayName;

        // A failure reports only the error, and no counts from that sync are said.
        if (report.Failed)
        {
            return name + " could not be reached — " + report.Error + ". Nail will try again on the next sync; nothing has been lost.";
        }

        var counts = new System.Collections.Generic.List<string>();
        if (report.Added > 0)
        {
            counts.Add(report.Added == 1 ? "1 new contact" : $"{report.Added} new contacts");
        }
        if (report.Updated > 0)
        {
            counts.Add(report.Updated == 1 ? "1 updated" : $"{report.Updated} updated");
        }
        if (report.Removed > 0)
        {
            counts.Add(report.Removed == 1 ? "1 removed" : $"{report.Removed} removed");
        }
        if (report.Pushed > 0)
        {
            counts.Add(report.Pushed == 1 ? "1 sent up" : $"{report.Pushed} sent up");
        }
        if (report.Deleted > 0)
        {
            counts.Add(report.Deleted == 1 ? "1 deletion sent up" : $"{report.Deleted} deletions sent up");
        }

        // Each count appears only when above zero, so a sync where every count is zero reads
        // "nothing changed".
        var what = counts.Count == 0 ? "nothing changed" : string.Join(", ", counts);

        var disagreement = report.Disagreements.Count switch
        {
            0 => string.Empty,
            1 => " One contact was changed here and on the server, and is waiting for you to say which version to keep.",
            _ => $" {report.Disagreements.Count} contacts were changed here and on the server, " +
                 "and are waiting for you to say which version to keep.",
        };

        // Each change that could not be sent is named, with why.
        var unsent = string.Concat(report.NotSyncedYet.Select(
            card => $" {card.Title} is not synced yet — {card.Why}."));

        // For example "Work: 2 new contacts, 1 removed.", with any conflict and unsent sentences
        // following the full stop.
        return $"{name}: {what}.{disagreement}{unsent}";
    }

    /// <summary>
    /// Which group each suggestion belongs under: contacts, then the other
    /// addresses — each in the order the host already put them in.
    /// </summary>
    internal static (System.Collections.Generic.List<ContactSuggestion> Contacts, System.Collections.Generic.List<ContactSuggestion> People) Split(
        System.Collections.Generic.IEnumerable<ContactSuggestion> suggestions)
    {
        var contacts = new System.Collections.Generic.List<ContactSuggestion>();
        var people = new System.Collections.Generic.List<ContactSuggestion>();
        foreach (var suggestion in suggestions)
        {
            (suggestion.IsContact ? contacts : people).Add(suggestion);
        }

        return (contacts, people);
    }
}
