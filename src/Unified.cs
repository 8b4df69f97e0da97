using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>A folder in the unified sidebar: the account's own name for it, under a path
/// that already names the account, so two accounts have two folders here.</summary>
public record UnifiedFolderRecord(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("delimiter")] string Delimiter,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("selectable")] bool Selectable,
    [property: JsonPropertyName("unread")] uint Unread,
    [property: JsonPropertyName("total")] uint Total,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("account_name")] string AccountName)
{
    /// <summary>
    /// When the JSON has no "subscribed" field, the folder counts as subscribed.
    /// </summary>
    [JsonPropertyName("subscribed")] public bool Subscribed { get; init; } = true;

    /// <summary>
    /// AccountId and AccountName are dropped here, so after this only Path can tell two accounts'
    /// folders apart.
    /// </summary>
    public FolderRecord AsFolder() =>
        new(Path, Name, Delimiter, Role, Selectable, Unread, Total, Subscribed);
}

/// <summary>The unified account's words and arithmetic, apart from the controls it draws
/// them onto, so they can be measured without one.</summary>
internal static class Unified
{
    /// <summary>
    /// These are lower-case because every role is lower-cased before it is compared with them.
    /// </summary>
    internal const string Inbox = "inbox";
    internal const string Sent = "sent";
    internal const string Drafts = "drafts";
    internal const string Junk = "junk";
    internal const string Archive = "archive";
    internal const string Trash = "trash";

    internal static string RoleOf(UnifiedFolder folder) => folder.Role.ToLowerInvariant();

    /// <summary>The symbol beside a unified folder's name: the things a person grew up with.</summary>
    internal static string Glyph(string role) => role.ToLowerInvariant() switch
    {
        Inbox => "\uE715",       // Mail
        Sent => "\uE724",        // Send
        Drafts => "\uE70F",      // Edit
        Junk => "\uE730",        // ReportHacked
        Archive => "\uE7B8",     // Package
        Trash => "\uE74D",       // Delete
        _ => "\uE8B7",           // Folder
    };

    /// <summary>Where a row lives is its own account and folder, not wherever is open:
    /// a row carries both, and the rows that don't (a thread's draft of a reply) are the
    /// open one's own.</summary>
    internal static (string AccountId, string Folder) Home(MailItem row, string openAccountId, string openFolder) =>
        (string.IsNullOrEmpty(row.AccountId) ? openAccountId : row.AccountId,
         string.IsNullOrEmpty(row.Folder) ? openFolder : row.Folder);

    /// <summary>Where the next page picks up: after the last row's uid and time, in that
    /// last row's own folder — a uid means nothing anywhere else.</summary>
    internal static (uint? Uid, long? Timestamp, string AccountId, string Folder) Cursor(
        IReadOnlyList<MailItem> page)
    {
        // An empty page has no last row, so all four parts come back null.
        if (page.Count == 0)
        {
            return (null, null, null, null);
        }
        // The uid and timestamp are only a position when read together with this row's own account
        // and folder.
        MailItem last = page[page.Count - 1];
        return (last.Uid, last.Timestamp, last.AccountId, last.Folder);
    }

    /// <summary>Where a reply to a thread is composed from: the account the newest message
    /// came from, which for an account-scoped message is where that message lives. Null
    /// where no account can be said to own it.</summary>
    internal static (string AccountId, string Folder)? ReplyFrom(ThreadRecord thread, MailItem newest)
    {
        // A message with no account gets no reply-from at all, rather than falling back to the
        // open account.
        string accountId = newest.AccountId;
        return string.IsNullOrEmpty(accountId)
            ? null
            : (accountId, newest.Folder ?? Where(thread, accountId, newest.Uid) ?? string.Empty);
    }

    /// <summary>Which folder an account wears a thread's copy in, for filing that account's
    /// own messages: server-matched by account alone is no proof, two accounts can hold the
    /// same uid in the same folder name, so this asks for both.</summary>
    internal static string? Where(ThreadRecord thread, string accountId, uint uid)
    {
        foreach (ThreadLocation place in thread.Places)
        {
            // Both must match, since the same uid can appear under another account. The first
            // matching place in Places order wins.
            if (place.AccountId == accountId && place.Uids.Contains(uid))
            {
                return place.Folder;
            }
        }
        return null;
    }

    /// <summary>A line saying a thread runs through more than one of a person's accounts,
    /// so where a reply will go is said rather than discovered at send time; empty where
    /// only one account takes part.</summary>
    internal static string Spread(ThreadRecord thread)
    {
        IReadOnlyList<ThreadLocation> places = thread.Places;
        // Fewer than two places cannot span two accounts.
        if (places.Count < 2)
        {
            return string.Empty;
        }
        // One account can hold several places, such as its inbox and its sent folder, so names are
        // de-duplicated case-sensitively. Places Work, Work, Home give "Work and Home".
        List<string> accounts = places.Select(place => place.AccountName).Distinct(StringComparer.Ordinal).ToList();
        return accounts.Count >= 2
            ? "This conversation runs through " + String.Join(" and ", accounts) + "."
            : string.Empty;
    }

    /// <summary>Rows grouped by account, in first-seen order: the unified inbox is listed
    /// newest-first overall, but a message still belongs to one account, and a message on
    /// its own — enough to reply to or delete.</summary>
    internal static List<(string AccountId, string Folder, List<uint> Uids)> ByAccount(
        IEnumerable<MailItem> rows, string openAccountId, string openFolder)
    {
        // A Dictionary does not promise an enumeration order, so this list keeps the first-seen
        // order.
        List<(string, string)> order = new();
        Dictionary<(string, string), List<uint>> grouped = new();
        foreach (MailItem row in rows)
        {
            (string accountId, string folder) = Home(row, openAccountId, openFolder);
            // The key is the account and folder pair, so one account in two folders makes two
            // groups. Rows A/inbox 5, B/inbox 7, A/inbox 9 give (A, inbox, [5, 9]) and then (B,
            // inbox, [7]).
            if (!grouped.TryGetValue((accountId, folder), out List<uint>? uids))
            {
                uids = new List<uint>();
                grouped[(accountId, folder)] = uids;
                order.Add((accountId, folder));
            }
            uids.Add(row.Uid);
        }

        return order.Select(home => (home.Item1, home.Item2, grouped[(home.Item1, home.Item2)])).ToList();
    }

    /// <summary>Who a compose should be sent as: the identity the message was addressed
    /// to; else the default identity; else the first one.</summary>
    internal static IdentityRecord? IdentityFor(IReadOnlyList<IdentityRecord> identities, string? addressedTo)
    {
        // With no identities there is nothing to send as.
        if (identities.Count == 0)
        {
            return null;
        }
        if (!String.IsNullOrEmpty(addressedTo))
        {
            foreach (IdentityRecord identity in identities)
            {
                // The identity is the bare address; the message it was read out of
                // names a person around it.
                if (Addresses.Same(identity.Email, addressedTo))
                {
                    return identity;
                }
            }
        }

        // If several identities are marked default, the first of them in list order is taken.
        return identities.FirstOrDefault(identity => identity.IsDefault) ?? identities[0];
    }
}
