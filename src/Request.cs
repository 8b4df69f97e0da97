/*
 * Defines the single message shape sent for every operation: one flat record whose Op string
 * selects the operation and whose other properties are all optional arguments. Each property is
 * tied to a snake_case JSON key through JsonPropertyName, so System.Text.Json writes and reads it
 * under that key instead of the C# name. Callers build a request by passing Op and setting, in an
 * object initializer, only the fields that operation uses; every other property keeps its default
 * of null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Nail.WinUI;

/// <summary>
/// As a record it gets value equality and with-expressions, so an existing request can be copied
/// with one field changed, for example req with { Limit = 50 }.
/// </summary>
internal sealed record Request(string Op)
{
    /// <summary>
    /// Declaring Op explicitly and initialising it from the positional parameter replaces the
    /// property the compiler would otherwise generate, which is what lets it carry the JSON key
    /// attribute; because the accessor is init, an initializer or with-expression can still
    /// override it.
    /// </summary>
    [JsonPropertyName("op")]
    public string Op { get; init; } = Op;

    [JsonPropertyName("account_id")]
    public string? AccountId { get; init; }

    [JsonPropertyName("folder")]
    public string? Folder { get; init; }

    /// <summary>
    /// Numeric and boolean fields are nullable so that "not set" stays distinct from a real value:
    /// Uid = 0 or On = false is a value to send, while null means the field was never set.
    /// </summary>
    [JsonPropertyName("uid")]
    public uint? Uid { get; init; }

    [JsonPropertyName("limit")]
    public uint? Limit { get; init; }

    [JsonPropertyName("allow_remote")]
    public bool? AllowRemote { get; init; }

    [JsonPropertyName("part_id")]
    public int? PartId { get; init; }

    [JsonPropertyName("flag")]
    public string? Flag { get; init; }

    [JsonPropertyName("on")]
    public bool? On { get; init; }

    [JsonPropertyName("from")]
    public string? From { get; init; }

    [JsonPropertyName("to")]
    public string? To { get; init; }

    [JsonPropertyName("query")]
    public string? Query { get; init; }

    [JsonPropertyName("key")]
    public string? Key { get; init; }

    [JsonPropertyName("value")]
    public string? Value { get; init; }

    [JsonPropertyName("secret")]
    public string? Secret { get; init; }

    /// <summary>
    /// These nested records are serialized as JSON objects under their keys, so a single request
    /// can carry a whole account or draft.
    /// </summary>
    [JsonPropertyName("account")]
    public AccountRecord? Account { get; init; }

    [JsonPropertyName("draft")]
    public DraftRecord? Draft { get; init; }

    [JsonPropertyName("draft_id")]
    public string? DraftId { get; init; }

    /// <summary>
    /// BeforeUid, BeforeTimestamp and Limit are separate optional fields; nothing in this record
    /// requires them to be set together or checks their values.
    /// </summary>
    [JsonPropertyName("before_uid")]
    public uint? BeforeUid { get; init; }

    [JsonPropertyName("before_timestamp")]
    public long? BeforeTimestamp { get; init; }

    [JsonPropertyName("timeout_ms")]
    public uint? TimeoutMs { get; init; }

    [JsonPropertyName("local")]
    public bool? Local { get; init; }

    [JsonPropertyName("sender_email")]
    public string? SenderEmail { get; init; }

    [JsonPropertyName("id")]
    public long? Id { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("password")]
    public string? Password { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("code")]
    public string? Code { get; init; }

    [JsonPropertyName("refresh")]
    public bool? Refresh { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("current")]
    public string? Current { get; init; }

    [JsonPropertyName("package")]
    public string? Package { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    [JsonPropertyName("directory")]
    public string? Directory { get; init; }

    [JsonPropertyName("passphrase")]
    public string? Passphrase { get; init; }

    [JsonPropertyName("include_secrets")]
    public bool? IncludeSecrets { get; init; }

    [JsonPropertyName("data")]
    public string? Data { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [JsonPropertyName("import_secrets")]
    public bool? ImportSecrets { get; init; }

    [JsonPropertyName("identity")]
    public IdentityRecord? Identity { get; init; }

    [JsonPropertyName("identity_id")]
    public string? IdentityId { get; init; }

    [JsonPropertyName("prefix")]
    public string? Prefix { get; init; }

    [JsonPropertyName("send_at")]
    public long? SendAt { get; init; }

    [JsonPropertyName("all")]
    public bool? All { get; init; }

    [JsonPropertyName("include_attachments")]
    public bool? IncludeAttachments { get; init; }

    /// <summary>
    /// Uids is a list rather than a single number and is serialized as a JSON array such as [12,
    /// 15]; an empty list becomes [] and is distinct from null.
    /// </summary>
    [JsonPropertyName("uids")]
    public List<uint>? Uids { get; init; }

    [JsonPropertyName("junk")]
    public bool? Junk { get; init; }

    [JsonPropertyName("path")]
    public string? Path { get; init; }

    [JsonPropertyName("parent")]
    public string? Parent { get; init; }

    [JsonPropertyName("until")]
    public long? Until { get; init; }

    [JsonPropertyName("response")]
    public string? Response { get; init; }

    [JsonPropertyName("comment")]
    public string? Comment { get; init; }

    [JsonPropertyName("send_reply")]
    public bool? SendReply { get; init; }

    [JsonPropertyName("format")]
    public string? Format { get; init; }

    [JsonPropertyName("upload")]
    public bool? Upload { get; init; }

    [JsonPropertyName("offset")]
    public long? Offset { get; init; }

    [JsonPropertyName("automatic")]
    public bool? Automatic { get; init; }

    /// <summary>
    /// Unlike most fields this is a custom type, so its JSON form depends on how DraftSecurity and
    /// the serializer options are defined, not on this record.
    /// </summary>
    [JsonPropertyName("security")]
    public DraftSecurity? Security { get; init; }
}
