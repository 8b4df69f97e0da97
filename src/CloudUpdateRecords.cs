/*
 * Immutable records that System.Text.Json binds to snake_case JSON payloads carrying cloud account
 * status, subscription and sync details, update offers, a downloaded update's path and a recovery
 * code. Each positional property names its wire key with JsonPropertyName, so the C# names can
 * differ from the JSON keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

internal record CloudStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("plan")] string? Plan,
    [property: JsonPropertyName("subscription")] CloudSubscription? Subscription,
    [property: JsonPropertyName("account_url")] string? AccountUrl,
    [property: JsonPropertyName("sync")] CloudSyncState? Sync)
{
    /// <summary>
    /// Any state except "signed_out" counts as signed in, including unexpected values. So "active"
    /// makes both SignedIn and Serving true.
    /// </summary>
    internal bool SignedIn => State != "signed_out";
    internal bool Serving => State == "active";
}

internal record CloudSubscription(
    [property: JsonPropertyName("required")] bool Required,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("complimentary")] bool Complimentary,
    [property: JsonPropertyName("paid_until")] string? PaidUntil);

/// <summary>
/// SetUpElsewhere defaults to false, so payloads that lack "set_up_elsewhere" still deserialize.
/// </summary>
internal record CloudSyncState(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("version")] long Version,
    [property: JsonPropertyName("synced_at")] long? SyncedAt,
    [property: JsonPropertyName("set_up_elsewhere")] bool SetUpElsewhere = false);

/// <summary>
/// Sha256 and Size are kept as sent, and this record does not check them.
/// </summary>
internal record UpdateFile(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);

internal record UpdateOffer(
    [property: JsonPropertyName("current")] string Current,
    [property: JsonPropertyName("latest")] string Latest,
    [property: JsonPropertyName("available")] bool Available,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("file")] UpdateFile? File);

internal record UpdateDownloaded([property: JsonPropertyName("path")] string Path);

internal record CloudRecoveryCode([property: JsonPropertyName("code")] string Code);
