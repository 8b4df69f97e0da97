using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A group of contacts, expanded into its members' addresses and said in words.
/// </summary>
public record GroupExpansion(
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("group_id")] string GroupId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("members")] int Members,
    [property: JsonPropertyName("addresses")] List<string> Addresses)
{
    /// <summary>
    /// The wording lives in Book.DescribeExpansion, so every expanded group is described the same
    /// way.
    /// </summary>
    public string Describe() => Book.DescribeExpansion(this);
}
