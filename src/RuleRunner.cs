using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// The outcome of one run.
public record RuleRunReport(
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("evaluated")] int Evaluated,
    [property: JsonPropertyName("matched")] int Matched,
    [property: JsonPropertyName("filed_away")] int FiledAway,
    [property: JsonPropertyName("messages")] List<RuleOutcome> Messages)
{
    /// <summary>
    /// A run with no matches and no unreadable messages is not worth reporting.
    /// </summary>
    public bool WorthSaying => Matched > 0 || Messages.Exists(row => row.NotAsked.Count > 0);
    /// Messages no rule could be given a look at.
    public int Unreadable => Messages.Count(row => row.NotAsked.Count > 0);
    public string Announce() => Rules.Announce(this);
}

/// What a manager reports about its sieve, captured for the card.
internal record SieveStatus(
    [property: JsonPropertyName("supported")] bool Supported,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("capabilities")] List<string> Capabilities,
    [property: JsonPropertyName("active_script")] string ActiveScript,
    [property: JsonPropertyName("scripts")] List<string> Scripts)
{
    [JsonPropertyName("reason")] public string? Reason { get; init; }

    /// The script running is one Nail pushed.
    public bool RunningOurs => ActiveScript == Rules.RulesScript;

    /// Said as a sentence rather than as the list the booleans work out to.
    public string Describe()
    {
        // Supported is checked first, so Reason only appears when filtering is unsupported. A null
        // or empty Reason gives the shorter sentence.
        if (!Supported)
            return Reason is { Length: > 0 } why
                ? $"This server does not do server-side filtering — {why}. " +
                  "Your rules run in Nail, and so only while Nail is open."
                : "This server does not do server-side filtering. Your rules " +
                  "run in Nail, and so only while Nail is open.";
        // This must match the script name quoted in the message below. An empty ActiveScript means
        // the server has filtering but no script active.
        if (!RunningOurs)
            return ActiveScript is { Length: > 0 } theirs
                ? $"{Host} does server-side filtering and is running a script called “{theirs}”. " +
                  "Pushing your rules will store them beside it as “nail-rules”."
                : $"{Host} does server-side filtering and is running no script.";
        return $"{Host} runs your rules while Nail is shut.";
    }
}

/// One rule the server could not be given.
internal record NotExpressible(
    [property: JsonPropertyName("rule_id")] string RuleId,
    [property: JsonPropertyName("why")] string Why);

/// The Sieve script made from the rules, and the rules it could not express.
internal record GeneratedSieve(
    [property: JsonPropertyName("script")] string Script,
    [property: JsonPropertyName("not_expressible")] List<NotExpressible> NotExpressible)
{
    /// <summary>
    /// An empty list means every rule translated.
    /// </summary>
    public bool Whole => NotExpressible.Count == 0;

    /// What pushing it means for the rules that had to stay in Nail.
    public string Verdict(IReadOnlyList<RuleRecord> rules)
    {
        if (Whole)
            return "Every one of your rules translates. Pushed, they run on the server "
                 + "whether Nail is open or not.";
        // Names keep the order of NotExpressible.
        var names = NotExpressible.Select(entry => Rules.NameOf(rules, entry.RuleId)).ToList();
        // The count is of entries, not distinct rules, so a rule listed twice is counted and named
        // twice.
        return NotExpressible.Count == 1
            ? $"“{names[0]}” will not go to the server, and will go on running in Nail alone. " +
              "Everything else translates."
            : $"{NotExpressible.Count} of your rules will not go to the server and will go on " +
              $"running in Nail alone: {string.Join(", ", names)}. Everything else translates.";
    }
}

/// Out-of-office, as the card in Rules sees it.
public record VacationRecord(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("message")] string Message)
{
    [JsonPropertyName("starts_at")] public long? StartsAt { get; init; }
    [JsonPropertyName("ends_at")] public long? EndsAt { get; init; }
    [JsonPropertyName("addresses")] public List<string> Addresses { get; init; } = new();
    /// <summary>
    /// These defaults apply when the JSON leaves the field out. For example, no interval_days means
    /// one reply per sender every 7 days.
    /// </summary>
    [JsonPropertyName("interval_days")] public long IntervalDays { get; init; } = 7;

    /// <summary>
    /// Only the exact, case-sensitive "sieve" counts as the server answering. "local", an empty
    /// string or any other value leaves Nail sending the replies.
    /// </summary>
    [JsonPropertyName("backend")] public string Backend { get; init; } = Rules.LocalBackend;

    /// Whether the answer goes out from the server rather than from Nail.
    public bool AnsweredByServer => Backend == Rules.SieveBackend;

    /// Who does it now, said plainly.
    public string BackendNote => AnsweredByServer
        ? "Your server sends these replies, so they go out whether Nail is open or not."
        : "Nail sends these replies during its sync passes, so they only go out while " +
          "Nail is running. Close it and nobody is answered.";
}
