using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Nail.WinUI;

/// <summary>
/// Total is read separately from the list, so nothing here makes it equal Contacts.Count.
/// </summary>
record ContactPage(
    [property: System.Text.Json.Serialization.JsonPropertyName("total")] int Total,
    [property: System.Text.Json.Serialization.JsonPropertyName("contacts")] List<ContactRecord> Contacts);

record ContactsFromMessage(
    [property: System.Text.Json.Serialization.JsonPropertyName("added")] List<ContactRecord> Added,
    [property: System.Text.Json.Serialization.JsonPropertyName("existing")] List<ContactRecord> Existing)
{
    /// <summary>What the reader is told afterwards, so they know nothing was added behind their back.</summary>
    public string Describe()
    {
        // This check must come first. If both lists were empty, the next branch would say everyone
        // was already in contacts. Both lists are read without a null check, so the JSON must
        // carry both keys.
        if (Added.Count == 0 && Existing.Count == 0)
        {
            return "There was nobody on that message to add.";
        }
        // Existing is non-empty from here on.
        if (Added.Count == 0)
        {
            return Existing.Count == 1
                ? Existing[0].Who + " is already in your contacts."
                : "They are all already in your contacts.";
        }
        // In the mixed case only the added side is counted; the existing ones are folded into "the
        // rest".
        if (Existing.Count != 0)
        {
            return Added.Count == 1
                ? Added[0].Who + " added to your contacts; the rest were already there."
                : Added.Count + " people added to your contacts; the rest were already there.";
        }
        // Only additions remain here; three added reads "3 people added to your contacts."
        return Added.Count == 1
            ? Added[0].Who + " added to your contacts."
            : Added.Count + " people added to your contacts.";
    }
}

/// <summary>
/// One remote contact collection.
///
/// Everything on the card is what the core said about the collection. The last error is named where
/// it happened, because a server that is down is not one that is empty, and the caller has to be
/// told which of those a list that returned nothing is.
/// </summary>
public record CardDavCollection(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url)
{
    [System.Text.Json.Serialization.JsonPropertyName("account_id")] public string AccountId { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("username")] public string Username { get; init; } = string.Empty;
    /// <summary>
    /// When the key is absent, the collection reads as using "password".
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("auth")] public string Auth { get; init; } = MailCore.PasswordAuth;
    [System.Text.Json.Serialization.JsonPropertyName("display_name")] public string DisplayName { get; init; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("read_only")] public bool ReadOnly { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("sync_token")] public string SyncToken { get; init; }
    /// <summary>
    /// Zero or below reads as "Never synced" in State.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("last_sync")] public long LastSync { get; init; }
    /// <summary>
    /// An empty string counts as no error for both HasTrouble and State. An error wins over any
    /// LastSync time.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("last_error")] public string? LastError { get; init; }

    /// <summary>The name to put on the card; the URL when the server named it nothing.</summary>
    public string Title => string.IsNullOrWhiteSpace(DisplayName) ? Url : DisplayName;

    /// <summary>Whether the last sync left an error behind.</summary>
    public bool HasTrouble => LastError is { Length: > 0 };

    /// <summary>What the line under the title says about how this collection is doing.</summary>
    public string State => LastError is { Length: > 0 }
        ? "Last sync failed — " + LastError
        : LastSync <= 0
            ? "Never synced"
            : "Last synced " + MailItem.Moment(LastSync).LocalDateTime.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>What the card says about whether this collection may be changed.</summary>
    public string Access => ReadOnly ? "Read-only on the server" : "You may edit this one";
}

/// <summary>
/// One contact that would not go back to its server.
///
/// The name and the reason are carried along with the identifier so the card can say what it is
/// and what went wrong.
/// </summary>
public record CardDavConflict(
    [property: System.Text.Json.Serialization.JsonPropertyName("contact_id")] string ContactId,
    [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
    [property: System.Text.Json.Serialization.JsonPropertyName("why")] string Why)
{
    /// <summary>The name to put on the card; saying so when that server sent none.</summary>
    public string Title => string.IsNullOrWhiteSpace(DisplayName) ? "(No name)" : DisplayName;
}
