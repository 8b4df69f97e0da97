using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

//  The shapes below match what the engine daemon serialises.  One place that names
//  each wire field, so the wire can change without the logic notices.

/// <summary>One conversation, the same mail seen in more mailboxes folded together.</summary>
public record ThreadRecord(
    [property: JsonPropertyName("thread_id")] string ThreadId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("participants")] List<string> Participants,
    [property: JsonPropertyName("uids")] List<uint> Uids,
    [property: JsonPropertyName("message_count")] int MessageCount,
    [property: JsonPropertyName("unread")] int Unread,
    [property: JsonPropertyName("starred")] bool Starred,
    [property: JsonPropertyName("has_attachments")] bool HasAttachments,
    [property: JsonPropertyName("newest_timestamp")] long NewestTimestamp,
    [property: JsonPropertyName("newest")] MailItem? Newest)
{
    [JsonPropertyName("accounts")] public List<ThreadLocation>? Accounts { get; init; }

    /// <summary>
    /// Never null: an absent "accounts" field reads as empty, so CrossesAccounts is then false.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<ThreadLocation> Places => Accounts ?? (IReadOnlyList<ThreadLocation>)Array.Empty<ThreadLocation>();

    /// <summary>True when more than one account is involved.</summary>
    [JsonIgnore] public bool CrossesAccounts => Places.Count > 1;
}

/// <summary>One thread as it sits in one account.</summary>
public record ThreadLocation(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("account_name")] string AccountName,
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("uids")] List<uint> Uids,
    [property: JsonPropertyName("unread")] int Unread);

/// <summary>Whether a batch of edits changed anything, so the caller knows to refresh.</summary>
internal record ChangeReport([property: JsonPropertyName("changed")] bool Changed);

/// <summary>How a mailbox signs in: a password, or an OAuth2 sign-in and when its token ends.</summary>
internal record OAuthState(
    [property: JsonPropertyName("auth")] string? Auth,
    [property: JsonPropertyName("expires_at")] long? ExpiresAt)
{
    /// <summary>
    /// Exact, case-sensitive match; a null or any other value is treated as a password sign-in.
    /// </summary>
    internal bool IsOAuth2 => Auth == MailCore.OAuth2Auth;

    internal string Describe()
    {
        if (!IsOAuth2)
        {
            return "Signs in with a password.";
        }

        // An OAuth2 sign-in with no expiry gets its own wording instead of being treated as
        // expired.
        if (ExpiresAt is not long expires)
        {
            return "Signed in with OAuth2. The sign-in does not say when it runs out.";
        }

        // Seconds since 1970 UTC, shown in local time; a value outside what DateTimeOffset can
        // hold throws ArgumentOutOfRangeException.
        var at = DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime;
        // An expiry equal to the current second counts as already run out.
        return expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? $"Signed in with OAuth2. The token is good until {at:g}, and the engine renews "
              + "it after that."
            : $"Signed in with OAuth2. The token ran out at {at:g}; the engine renews it on "
              + "the next attempt, and asks for a fresh sign-in if the provider refuses.";
    }
}

/// <summary>What one mailbox's sync returns.  Optional fields are read through the handful of
/// places that care, so a report with nothing in them deserialises clean.</summary>
internal record SyncReport(
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("new_messages")] int NewMessages,
    [property: JsonPropertyName("total")] uint Total,
    [property: JsonPropertyName("rebuilt")] bool Rebuilt,
    [property: JsonPropertyName("messages")] List<MailItem> Messages)
{
    [JsonPropertyName("unsnoozed")] public List<WokenMessage>? Unsnoozed { get; init; }

    /// <summary>
    /// When "unsnoozed" is missing, every read returns a new empty list, so anything added to it is
    /// not kept.
    /// </summary>
    public List<WokenMessage> Woken => Unsnoozed ?? new List<WokenMessage>();

    [JsonPropertyName("rules")] public RuleRunReport? Rules { get; init; }

    [JsonPropertyName("address_books")] public List<CardDavSyncReport>? AddressBooks { get; init; }

    /// <summary>
    /// Never null; an absent "address_books" field reads as one shared empty array.
    /// </summary>
    public IReadOnlyList<CardDavSyncReport> Books
        => AddressBooks ?? (IReadOnlyList<CardDavSyncReport>)Array.Empty<CardDavSyncReport>();
}
