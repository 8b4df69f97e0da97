using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// reads an answer of the form {"removed": true}, or false.
/// </summary>
internal record RuleRemoved([property: JsonPropertyName("removed")] bool Removed);

public record ConditionRecord(
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("operator")] string Operator,
    [property: JsonPropertyName("value")] string Value)
{
    /// <summary>
    /// not in the constructor; null unless set or present in the JSON.
    /// </summary>
    [JsonPropertyName("header")]
    public string? Header { get; init; }

    public string Describe() => Rules.DescribeCondition(this);
}
