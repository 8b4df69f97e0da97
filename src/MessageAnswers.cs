using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// What the server said about a receipt for a reply: where it
/// would go, whether that address is off the sender's domain,
/// and who the sender is.
/// </summary>
public record ReceiptRequest(
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("off_domain")] bool OffDomain,
    [property: JsonPropertyName("from")] string From)
{
    /// <summary>
    /// Text telling the sender where the receipt would go.
    /// </summary>
    [JsonIgnore]
    public string Explained =>
        OffDomain
            ? string.IsNullOrEmpty(From)
                ? $"The receipt would go to {To}, which is not the sender's own address."
                : $"The receipt would go to {To}, which is not {From}'s own address."
            : $"A receipt would go to {To}.";
}

/// <summary>
/// What the server said about a reply to an invitation: whether
/// it was sent, to whom, and the id it was queued under.
/// </summary>
record InvitationAnswer(
    [property: JsonPropertyName("sent")] bool Sent,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("queued_id")] long? QueuedId);

/// <summary>
/// What the server said about an unsubscribe: the method used,
/// whether it is done, the id of anything queued, and a URL to
/// open when it has to be finished elsewhere.
/// </summary>
record UnsubscribeAnswer(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("done")] bool Done,
    [property: JsonPropertyName("queued_id")] long? QueuedId,
    [property: JsonPropertyName("open_url")] string OpenUrl);

/// <summary>
/// What the server said about a receipt: the id it was queued
/// under, where it goes, whether that is off the sender's
/// domain, and whether it was held back and why.
/// </summary>
record ReceiptAnswer(
    [property: JsonPropertyName("queued_id")] long? QueuedId,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("off_domain")] bool OffDomain,
    [property: JsonPropertyName("suppressed")] bool Suppressed)
{
    /// <summary>
    /// Nullable and left null when the JSON has no reason. NeedsAPerson compares it with
    /// "off_domain" using exact, case-sensitive string equality. So null, any other reason, or a
    /// different casing such as "Off_Domain" all give false, even when Suppressed is true. The
    /// reason only counts together with Suppressed: a value of "off_domain" while Suppressed is
    /// false still leaves NeedsAPerson false.
    /// </summary>
    [JsonPropertyName("suppressed_because")]
    public string? SuppressedBecause { get; init; }

    /// <summary>
    /// True when the receipt was held back because it would go
    /// off the sender's domain.
    /// </summary>
    [JsonIgnore]
    public bool NeedsAPerson => Suppressed && SuppressedBecause == "off_domain";
}

/// <summary>What became of a read receipt, as SendReceiptAsync reads it off the answer.</summary>
internal enum ReceiptOutcome { NeedsAPerson, Suppressed, Sent, Failed }

/// <summary>
/// The source a mail arrived as, whether it was truncated, and
/// its size in bytes.
/// </summary>
record MessageSource(
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("truncated")] bool Truncated,
    [property: JsonPropertyName("bytes")] long Bytes);

/// <summary>
/// What the server replied when asked to export mail: the
/// archive as base64, with its file name, count and MIME type.
/// </summary>
record ExportedMail(
    [property: JsonPropertyName("data_base64")] string DataBase64,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("mime_type")] string MimeType);

/// <summary>
/// HTML the server produced from a mail for printing, and
/// whether remote content in it was blocked.
/// </summary>
record PrintableMessage(
    [property: JsonPropertyName("html")] string Html,
    [property: JsonPropertyName("blocked_remote")] bool BlockedRemote);
