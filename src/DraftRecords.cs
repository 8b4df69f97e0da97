/*
 * Defines the JSON shapes for outgoing mail drafts, their attachments and the user's sending
 * identities, using System.Text.Json with snake_case property names. A draft holds its recipients,
 * body, attachments and threading references, plus optional sending-identity settings. Empty()
 * gives a draft with nothing filled in. An identity record adds a display form of its address.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using WinRT.Interop;

namespace Nail.WinUI;

internal record OutgoingAttachment(
    [property: System.Text.Json.Serialization.JsonPropertyName("filename")] string Filename,
    [property: System.Text.Json.Serialization.JsonPropertyName("mime_type")] string MimeType,
    [property: System.Text.Json.Serialization.JsonPropertyName("data_base64")] string DataBase64)
{
    /// <summary>
    /// Init-only, so it can be set only through an object initializer, a with-expression or
    /// deserialization; it is left null when the JSON has no content_id.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("content_id")]
    public string? ContentId { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("is_inline")]
    public bool IsInline { get; init; }

    /// <summary>
    /// Estimates the decoded size as three bytes per four base64 characters: 8 characters give 6.
    /// Padding is counted, so a 4-character string ending in one '=' gives 3 though it decodes to
    /// 2. The cast truncates, so 10 characters give 7. JsonIgnore keeps it out of the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long Bytes => (long)(DataBase64.Length / 4.0 * 3.0);
}

internal record DraftRecord(
    [property: JsonPropertyName("to")] List<RecipientRecord> To,
    [property: JsonPropertyName("cc")] List<RecipientRecord> Cc,
    [property: JsonPropertyName("bcc")] List<RecipientRecord> Bcc,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("html")] string? Html,
    [property: JsonPropertyName("attachments")] List<OutgoingAttachment> Attachments,
    [property: JsonPropertyName("in_reply_to")] string? InReplyTo,
    [property: JsonPropertyName("references")] List<string> References)
{
    // Draft fragments carry the sending identity's per-identity
    // overrides alongside the draft body.
    internal const string HighPriority = "high";
    internal const string NormalPriority = "normal";
    internal const string LowPriority = "low";

    [property: JsonPropertyName("identity_id")] public string? IdentityId { get; init; }
    [property: JsonPropertyName("reply_to")] public List<RecipientRecord> ReplyTo { get; init; } = new();
    /// <summary>
    /// A plain string, not an enum, so any value in the JSON is kept as it is; it defaults to
    /// "normal" when absent.
    /// </summary>
    [property: JsonPropertyName("priority")] public string Priority { get; init; } = NormalPriority;
    [property: JsonPropertyName("request_receipt")] public bool RequestReceipt { get; init; }
    [property: JsonPropertyName("security")] public DraftSecurity? Security { get; init; }

    /// <summary>
    /// Builds new lists on every call, so drafts made from it never share a list. Html and
    /// InReplyTo start as null.
    /// </summary>
    internal static DraftRecord Empty() => new(
        new List<RecipientRecord>(),
        new List<RecipientRecord>(),
        new List<RecipientRecord>(),
        string.Empty,
        string.Empty,
        null,
        new List<OutgoingAttachment>(),
        null,
        new List<string>());
}

// One entry in the user's identities.json — the email address the
// user is willing to send as. AccountId is the canonical account URN
// the identity is linked to. The per-identity overrides (ReplyTo,
// SignatureText, SignatureHtml, IsDefault) are optional.
internal record IdentityRecord(
    [property: JsonPropertyName("email")] string Email)
{
    /// <summary>
    /// Has no initializer, so it stays null when the JSON has no id. The same holds for ReplyTo and
    /// both signatures.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("account_id")] public string AccountId { get; init; } = string.Empty;
    [JsonPropertyName("display_name")] public string DisplayName { get; init; } = string.Empty;
    [JsonPropertyName("reply_to")] public string ReplyTo { get; init; }
    [JsonPropertyName("signature_text")] public string SignatureText { get; init; }
    [JsonPropertyName("signature_html")] public string SignatureHtml { get; init; }
    [JsonPropertyName("is_default")] public bool IsDefault { get; init; }

    // Display name combined with the address. Falls through to the bare
    // email when no name is configured.
    public string Display => string.IsNullOrWhiteSpace(DisplayName)
        ? Email
        : $"{DisplayName.Trim()} <{Email}>";
}
