using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>One contact group. Immutable record — same data, new instance.</summary>
public record ContactGroupRecord(string Name)
{
  /// <summary>
  /// This redeclares the positional parameter so it gets its JSON name, and it starts from the
  /// constructor argument.
  /// </summary>
  [JsonPropertyName("name")]
  public string Name { get; init; } = Name;

  [JsonPropertyName("id")]
  public string Id { get; init; } = "";

  /// <summary>The people in it — contact ids, never full records.</summary>
  [JsonPropertyName("members")]
  public List<string> Members { get; init; } = [];

  [JsonPropertyName("source")]
  public string Source { get; init; } = Book.Local;

  // ---- server identity, for the same round-trip reason ContactRecord carries theirs

  [JsonPropertyName("collection_id")]
  public string? CollectionId { get; init; }

  [JsonPropertyName("etag")]
  public string? Etag { get; init; }

  [JsonPropertyName("uid")]
  public string Uid { get; init; } = "";

  [JsonPropertyName("href")]
  public string? Href { get; init; }

  [JsonPropertyName("updated_at")]
  public long UpdatedAt { get; init; }

  [JsonPropertyName("dirty")]
  public bool Dirty { get; init; }

  [JsonPropertyName("deleted")]
  public bool Deleted { get; init; }

  /// <summary>
  /// A null, empty or whitespace-only name gets the placeholder, so the heading is never blank.
  /// </summary>
  [JsonIgnore]
  public string Title => !string.IsNullOrWhiteSpace(Name)
    ? Name
    : "(Unnamed group)";

  /// <summary>
  /// Only exactly one member is singular, so an empty group reads "0 people".
  /// </summary>
  [JsonIgnore]
  public string Count => Members.Count == 1
    ? "1 person"
    : $"{Members.Count} people";
}
