using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// One row of the sidebar's unified mailboxes: a role several accounts share, with their unread
/// counts summed.
/// </summary>
public record UnifiedFolder(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("unread")] uint Unread,
    [property: JsonPropertyName("total")] uint Total,
    [property: JsonPropertyName("accounts")] List<UnifiedMember> Accounts)
{
    /// <summary>
    /// The accounts with their unread counts, comma-separated; the folder's name when no account is
    /// listed.
    /// </summary>
    public string Breakdown => Accounts.Count == 0
        ? Name
        : string.Join(", ", Accounts.Select(member => member.Describe()));
}

/// <summary>
/// One account's contribution to a UnifiedFolder: the account and its own copy of the folder (its
/// path, which may be spelled differently per account).
/// </summary>
public record UnifiedMember(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("account_name")] string AccountName,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("unread")] uint Unread)
{
    /// <summary>The account's name, followed by its unread count where it has anything unread.</summary>
    public string Describe() => Unread == 0 ? AccountName : $"{AccountName} {Unread}";
}
