using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// What Nail would find wrong (or close to wrong) with a draft, without sending it.
/// </summary>
internal record DraftCheckReport(
    [property: JsonPropertyName("recipients")] int Recipients,
    [property: JsonPropertyName("invalid_recipients")] List<string> InvalidRecipients,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("limit_bytes")] long LimitBytes,
    [property: JsonPropertyName("over_limit")] bool OverLimit,
    [property: JsonPropertyName("missing_attachment")] bool MissingAttachment,
    [property: JsonPropertyName("empty_subject")] bool EmptySubject,
    [property: JsonPropertyName("empty_body")] bool EmptyBody,
    [property: JsonPropertyName("attachments")] int Attachments)
{
    // These may be absent, and so null. `Unencryptable`/`Expansions` carry the emptiness.
    [JsonPropertyName("missing_keys")]
    public List<string>? MissingKeys { get; init; }

    [JsonPropertyName("group_expansions")]
    public List<GroupExpansion>? GroupExpansions { get; init; }

    /// <summary>
    /// A missing key and an empty array both come out here as an empty list, so callers can count
    /// or loop over these without checking for null.
    /// </summary>
    public IReadOnlyList<string> Unencryptable => MissingKeys ?? [];
    /// <summary>
    /// The same holds for group expansions: absent reads as none expanded.
    /// </summary>
    public IReadOnlyList<GroupExpansion> Expansions => GroupExpansions ?? [];
    /// <summary>The fraction of the mail server's limit the draft reaches — 0 where there is no limit.</summary>
    public double Fullness => LimitBytes <= 0 ? 0 : (double)SizeBytes / LimitBytes;
    /// <summary>At 80% of the limit or more, without being over it.</summary>
    public bool NearLimit => !OverLimit && Fullness >= 0.8;
}
