/*
 * Holds the counts a profile import reports back, read from JSON by the snake_case name on each
 * parameter, plus the problems it hit.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

internal record ProfileImportReport(
    [property: JsonPropertyName("accounts_added")] int AccountsAdded,
    [property: JsonPropertyName("accounts_updated")] int AccountsUpdated,
    [property: JsonPropertyName("accounts_skipped")] int AccountsSkipped,
    [property: JsonPropertyName("accounts_removed")] int AccountsRemoved,
    [property: JsonPropertyName("settings_applied")] int SettingsApplied,
    [property: JsonPropertyName("secrets_restored")] int SecretsRestored,
    [property: JsonPropertyName("secrets_overwritten")] int SecretsOverwritten,
    [property: JsonPropertyName("problems")] List<ProfileImportProblem> Problems)
{
    /// <summary>
    /// Problems is null when the JSON omits or nulls "problems"; a fresh empty list then lets
    /// callers count and loop without a null check.
    /// </summary>
    internal List<ProfileImportProblem> Trouble => Problems ?? new List<ProfileImportProblem>();
}
