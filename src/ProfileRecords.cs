using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

internal record CloudSyncReport(
    [property: JsonPropertyName("pulled")] bool Pulled,
    [property: JsonPropertyName("pushed")] bool Pushed,
    [property: JsonPropertyName("version")] long Version);

internal record ProfileExportReport(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("accounts")] int Accounts,
    [property: JsonPropertyName("settings")] int Settings,
    [property: JsonPropertyName("secrets_included")] bool SecretsIncluded);

internal record ProfileManifestAccount(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("auth")] string Auth,
    [property: JsonPropertyName("has_secret")] bool HasSecret)
{
    /// <summary>
    /// A null, empty or whitespace-only display name falls back to the bare email.
    /// </summary>
    internal string Display =>
        string.IsNullOrWhiteSpace(DisplayName) ? Email : $"{DisplayName} · {Email}";

    /// <summary>
    /// Only the exact, case-sensitive "oauth2" counts as OAuth2; any other value, including null,
    /// reads as a password sign-in.
    /// </summary>
    internal string SignsIn => Auth == MailCore.OAuth2Auth ? "signs in with OAuth2" : "signs in with a password";
}

internal record ProfileManifest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("accounts")] List<ProfileManifestAccount> Accounts,
    [property: JsonPropertyName("settings_keys")] List<string> SettingsKeys,
    [property: JsonPropertyName("secrets_included")] bool SecretsIncluded)
{
    /// <summary>
    /// "f" gives the long date with short time, in the current culture.
    /// </summary>
    internal string Made => MailItem.Moment(CreatedAt).LocalDateTime.ToString("f");

    /// <summary>
    /// Builds a new list on every read; it is empty when every account has a secret.
    /// </summary>
    internal List<ProfileManifestAccount> WithoutSecrets =>
        Accounts.FindAll(entry => !entry.HasSecret);
}

internal record ProfileImportProblem(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("problem")] string Problem);
