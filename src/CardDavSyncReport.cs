using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// What one sync of a CardDAV address book did: what came down, what went
/// up, what is in conflict and what could not be sent.
/// </summary>
public record CardDavSyncReport(
    [property: JsonPropertyName("collection_id")] string CollectionId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("added")] int Added,
    [property: JsonPropertyName("updated")] int Updated,
    [property: JsonPropertyName("removed")] int Removed,
    [property: JsonPropertyName("pushed")] int Pushed,
    [property: JsonPropertyName("deleted")] int Deleted,
    [property: JsonPropertyName("read_only")] bool ReadOnly,
    [property: JsonPropertyName("incremental")] bool Incremental)
{
    /// <summary>Changed on both sides; waiting for the writer to say which wins.</summary>
    [JsonPropertyName("conflicts")] public List<CardDavConflict>? Conflicts { get; init; }

    /// <summary>Set when the address book could not be reached at all.</summary>
    [JsonPropertyName("error")] public string? Error { get; init; }

    /// <summary>Changes that could not be sent to the server.</summary>
    [JsonPropertyName("failed")] public List<CardDavConflict>? Unsent { get; init; }

    /// <summary>
    /// Absent or null conflicts read as empty, so callers can count and loop over them without a
    /// null check.
    /// </summary>
    public IReadOnlyList<CardDavConflict> Disagreements => (IReadOnlyList<CardDavConflict>?)Conflicts ?? System.Array.Empty<CardDavConflict>();

    /// <summary>
    /// The JSON key "failed" fills this list; the Failed flag comes from Error instead.
    /// </summary>
    public IReadOnlyList<CardDavConflict> NotSyncedYet => (IReadOnlyList<CardDavConflict>?)Unsent ?? System.Array.Empty<CardDavConflict>();

    /// <summary>
    /// An empty error string counts as no failure.
    /// </summary>
    public bool Failed => !string.IsNullOrEmpty(Error);

    public string Describe() => Book.DescribeSync(this);
}
