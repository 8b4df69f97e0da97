using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A draft as the drafts database holds it, stamped with the account it belongs to and when it was
/// last written.
/// </summary>
internal record StoredDraft(
    [property: JsonPropertyName("draft_id")] string DraftId,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("updated_at")] long UpdatedAt,
    [property: JsonPropertyName("draft")] DraftRecord Draft);

/// <summary>
/// One row in the Drafts list. Only what the list shows: a subject, who it goes to, and when — never
/// the body.
/// </summary>
public record DraftSummary(
    [property: JsonPropertyName("draft_id")] string DraftId,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("to")] List<RecipientRecord> To,
    [property: JsonPropertyName("updated_at")] long UpdatedAt,
    [property: JsonPropertyName("has_attachments")] bool HasAttachments)
{
    /// <summary>The subject, or a word for having none.</summary>
    public string Title => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject;

    /// <summary>The recipients' display names, comma-separated, or a note that there are none yet.</summary>
    public string Recipients => To.Count == 0
        ? "No recipients yet"
        : string.Join(", ", To.ConvertAll(person => person.Display));

    /// <summary>
    /// UpdatedAt is Unix seconds, so 0 reads as 1 January 1970 UTC before being moved into this
    /// machine's time zone and shown as short date and time in the current culture. Seconds outside
    /// what DateTimeOffset can hold throw rather than show.
    /// </summary>
    public string Saved => DateTimeOffset.FromUnixTimeSeconds(UpdatedAt).LocalDateTime.ToString("g");
}
