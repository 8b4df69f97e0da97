/*
 * Records that hold mail rules, their actions and the per-message results of running them, read
 * from and written to JSON under snake_case names through System.Text.Json attributes. Computed
 * properties turn each record into on-screen text, handing most of the wording to static helpers
 * on Rules. A RuleOutcome lists RuleHit entries, and each entry names a rule and the actions it
 * took.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

public record ActionRecord(
    [property: JsonPropertyName("type")]    string Type)
{
    [JsonPropertyName("folder")]  public string? Folder  { get; init; }
    [JsonPropertyName("flag")]    public string? Flag    { get; init; }
    /// <summary>
    /// Nullable, so a missing "on" field in the JSON stays null instead of becoming false.
    /// </summary>
    [JsonPropertyName("on")]      public bool? On        { get; init; }
    [JsonPropertyName("to")]      public string? To      { get; init; }
    [JsonPropertyName("subject")] public string? Subject { get; init; }
    [JsonPropertyName("body")]    public string? Body    { get; init; }

    public string Describe() => Rules.DescribeAction(this);
}

public record RuleRecord(
    [property: JsonPropertyName("name")]       string Name)
{
    /// <summary>
    /// These initialisers are kept whenever the JSON leaves a field out, so a bare {"name":"x"}
    /// becomes an enabled rule that matches with Rules.MatchAll and has no conditions or actions.
    /// </summary>
    [JsonPropertyName("id")]         public string Id                             { get; init; } = "";
    [JsonPropertyName("enabled")]    public bool Enabled                          { get; init; } = true;
    [JsonPropertyName("stop")]       public bool Stop                             { get; init; }
    [JsonPropertyName("match")]      public string Match                          { get; init; } = Rules.MatchAll;
    /// <summary>
    /// A new rule runs both on incoming mail and when started by hand until AppliesTo is narrowed.
    /// </summary>
    [JsonPropertyName("applies_to")] public List<string> AppliesTo                { get; init; } = new() { Rules.Incoming, Rules.Manual };
    [JsonPropertyName("conditions")] public List<ConditionRecord> Conditions      { get; init; } = new();
    [JsonPropertyName("actions")]    public List<ActionRecord> Actions            { get; init; } = new();

    [JsonIgnore] public string Title => string.IsNullOrWhiteSpace(Name) ? "(Unnamed rule)" : Name;
    [JsonIgnore] public string Summary => Rules.Summarise(this);
    [JsonIgnore] public string State => Enabled ? "On" : "Off";
    [JsonIgnore] public bool RunsOnIncoming => AppliesTo.Contains(Rules.Incoming);
    /// <summary>
    /// This depends only on how many entries AppliesTo has; with exactly one entry, anything other
    /// than Rules.Incoming reads "Only when you ask".
    /// </summary>
    [JsonIgnore] public string When => AppliesTo.Count switch
    {
        0 => "Never runs — it is set to run on nothing",
        1 => RunsOnIncoming ? "On new mail" : "Only when you ask",
        _ => "On new mail, and when you ask",
    };
}

public record RuleHit(
    [property: JsonPropertyName("rule_id")]   string RuleId,
    [property: JsonPropertyName("rule_name")] string RuleName,
    [property: JsonPropertyName("actions")]   List<string> Actions)
{
    [JsonPropertyName("error")] public string? Error { get; init; }

    public string Describe() => Rules.DescribeHit(this);
}

public record RuleOutcome(
    [property: JsonPropertyName("uid")]        uint Uid,
    [property: JsonPropertyName("subject")]    string Subject,
    [property: JsonPropertyName("matched")]    List<RuleHit> Matched,
    [property: JsonPropertyName("notify")]     bool Notify)
{
    [JsonPropertyName("unreadable")] public List<string>? Unreadable { get; init; }

    /// <summary>
    /// Gives an empty list when Unreadable is null, so Skipped and other callers need no null
    /// check.
    /// </summary>
    public IReadOnlyList<string> NotAsked => Unreadable ?? (IReadOnlyList<string>)Array.Empty<string>();

    public string Title => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject;

    /// <summary>
    /// Two hits that describe as "A" and "B" read "A · B".
    /// </summary>
    public string What => Matched.Count == 0
        ? "Nothing was done to it"
        : string.Join(" · ", Matched.Select(h => h.Describe()));

    /// <summary>
    /// Rules left out because they ask about something inside the message's
    /// encryption, which a sync does not open.  Empty when every rule could be read.
    /// </summary>
    public string Skipped => NotAsked.Count == 0
        ? string.Empty
        : NotAsked.Count == 1
            ? $"“{NotAsked[0]}” was not run: it asks about something inside this message's encryption, which a sync does not open."
            : $"{NotAsked.Count} rules were not run — {string.Join(", ", NotAsked)} — because "
            + $"they ask about something inside this message's encryption, which a sync does not open.";
}
