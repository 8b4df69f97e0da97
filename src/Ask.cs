/*
 * Describes one request as a JSON object with a required operation name under "op" and many
 * optional fields, each mapped to a snake_case key through System.Text.Json attributes. A caller
 * creates an instance with an object initializer and sets only the fields its operation needs. The
 * record has no behavior of its own except for merging two ignored inputs into the single "secret"
 * value.
 */
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// Op is the only positional parameter, so every instance has an operation name. The property:
/// target puts the JSON name on the generated property, not on the constructor parameter.
/// </summary>
internal sealed record Ask(
    [property: JsonPropertyName("op")] string Op)
{
    [JsonPropertyName("account_id")] public string? AccountId { get; init; }
    [JsonPropertyName("folder")] public string? Folder { get; init; }
    [JsonPropertyName("uid")] public uint? Uid { get; init; }
    [JsonPropertyName("uids")] public List<uint>? Uids { get; init; }
    /// <summary>
    /// Limit and Offset are unsigned, so a caller cannot express a negative page size or start.
    /// </summary>
    [JsonPropertyName("limit")] public uint? Limit { get; init; }
    [JsonPropertyName("offset")] public uint? Offset { get; init; }
    [JsonPropertyName("query")] public string? Query { get; init; }
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("role")] public string? Role { get; init; }
    [JsonPropertyName("scope")] public string? Scope { get; init; }
    [JsonPropertyName("folders")] public List<string>? Folders { get; init; }
    [JsonPropertyName("local")] public bool? Local { get; init; }
    /// <summary>
    /// The four before_ fields are separate nullable values, and nothing here requires them to be
    /// set together.
    /// </summary>
    [JsonPropertyName("before_uid")] public uint? BeforeUid { get; init; }
    [JsonPropertyName("before_timestamp")] public long? BeforeTimestamp { get; init; }
    [JsonPropertyName("before_account_id")] public string? BeforeAccountId { get; init; }
    [JsonPropertyName("before_folder")] public string? BeforeFolder { get; init; }
    [JsonPropertyName("search")] public SavedSearch? Search { get; init; }
    [JsonPropertyName("rule")] public RuleRecord? Rule { get; init; }
    [JsonPropertyName("rule_id")] public string? RuleId { get; init; }
    [JsonPropertyName("rule_ids")] public List<string>? RuleIds { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("script")] public string? Script { get; init; }
    [JsonPropertyName("activate")] public bool? Activate { get; init; }
    [JsonPropertyName("enabled")] public bool? Enabled { get; init; }
    [JsonPropertyName("subject")] public string? Subject { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("starts_at")] public long? StartsAt { get; init; }
    [JsonPropertyName("ends_at")] public long? EndsAt { get; init; }
    [JsonPropertyName("addresses")] public List<string>? Addresses { get; init; }
    [JsonPropertyName("interval_days")] public long? IntervalDays { get; init; }
    [JsonPropertyName("fingerprint")] public string? Fingerprint { get; init; }
    [JsonPropertyName("data_base64")] public string? DataBase64 { get; init; }
    [JsonPropertyName("passphrase")] public string? Passphrase { get; init; }
    [JsonPropertyName("email")] public string? Email { get; init; }
    [JsonPropertyName("emails")] public List<string>? Emails { get; init; }
    [JsonPropertyName("protocol")] public string? Protocol { get; init; }
    [JsonPropertyName("algorithm")] public string? Algorithm { get; init; }
    [JsonPropertyName("expires_in_days")] public uint? ExpiresInDays { get; init; }
    [JsonPropertyName("remember")] public bool? Remember { get; init; }
    [JsonPropertyName("contact")] public ContactRecord? Contact { get; init; }
    [JsonPropertyName("group")] public ContactGroupRecord? Group { get; init; }
    [JsonPropertyName("which")] public string? Which { get; init; }
    [JsonPropertyName("collection_id")] public string? CollectionId { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("username")] public string? Username { get; init; }
    [JsonPropertyName("auth")] public string? Auth { get; init; }
    [JsonPropertyName("read_only")] public bool? ReadOnly { get; init; }

    /// <summary>
    /// SecretHalf and Credential are never written under their own names. They are only inputs,
    /// read back through Secret.
    /// </summary>
    [JsonIgnore] public bool? SecretHalf { get; init; }
    [JsonIgnore] public string? Credential { get; init; }

    /// <summary>
    /// Boxing SecretHalf to object lets ?? choose between a bool and a string. If SecretHalf is
    /// set, for example to false, "secret" is false even when Credential is also set. Otherwise it
    /// is Credential, or null when both are null. Because it has only a getter, it is written on
    /// serialization but not filled on deserialization.
    /// </summary>
    [JsonPropertyName("secret")] public object? Secret => (object?)SecretHalf ?? Credential;
}
