using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// One address that may be offered for a recipient field, from the contacts or from addresses
/// written to before.
/// </summary>
internal record ContactSuggestion(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("last_seen")] long LastSeen,
    [property: JsonPropertyName("times_seen")] uint TimesSeen)
{
    internal const string ContactSource = "contact";
    internal const string SeenSource = "seen";

    /// <summary>
    /// An absent source counts as written to before. Only an exact, case-sensitive match of
    /// ContactSource makes IsContact true, and any other value is treated as written to before.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = SeenSource;

    [JsonPropertyName("contact_id")]
    public string? ContactId { get; init; }

    /// <summary>Whether this one comes from the contacts.</summary>
    public bool IsContact => Source == ContactSource;

    /// <summary>Where this one comes from, in words.</summary>
    public string Provenance => IsContact ? "In your contacts" : "Written to before";

    /// <summary>The display name with the address in angle brackets, or the address alone where there is no name.</summary>
    public override string ToString() => string.IsNullOrWhiteSpace(DisplayName)
        ? Email
        : $"{DisplayName.Trim()} <{Email}>";
}
