using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A saved search.
/// </summary>
/// <remarks>
/// The query is kept verbatim — tokens, operators and all — because
/// opening one is just putting it in the box and pressing Enter. Parsing
/// it here would give it a second reading that could drift from the one
/// the search box gives; the same words mean the same thing typed or
/// chosen from the list.
/// </remarks>
public record SavedSearch(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("query")] string Query)
{
    /// <summary>
    /// A saved search read from JSON that has no "id" keeps this empty string rather than null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>all / current / picked</summary>
    [JsonPropertyName("scope")]
    public string Scope { get; init; } = "all";

    /// <summary>The account a current/picked scope was taken from.</summary>
    [JsonPropertyName("account_id")]
    public string AccountId { get; init; }

    /// <summary>
    /// An empty list, not null, when the JSON has no "folders", so listing the folders needs no
    /// check for a missing key.
    /// </summary>
    [JsonPropertyName("folders")]
    public List<string> Folders { get; init; } = [];

    /// <summary>
    /// Zero when the JSON has no "created_at", so a missing time and a stored zero look the same.
    /// </summary>
    [JsonPropertyName("created_at")]
    public long CreatedAt { get; init; }

    /// <summary>
    /// What the list shows.
    /// </summary>
    /// <remarks>
    /// A search saved without being named is still saved — leaving the
    /// box empty is the ordinary way — and its query is as good a title
    /// as there is. Everything that draws the list reads this rather
    /// than <see cref="Name"/>, so naming a search is an improvement and
    /// not a requirement.
    /// </remarks>
    [JsonIgnore]
    public string Title => string.IsNullOrWhiteSpace(Name) ? Query : Name;
}
