using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

// How full a mailbox is allowed to get, as the server reports it.
//
// Bytes and the number of messages are reported separately on purpose: either limit can be the
// one that runs out first, so neither is folded into the other.
internal record QuotaReport(
    string Root,
    long? UsageBytes,
    long? LimitBytes,
    long? UsageMessages,
    long? LimitMessages,
    bool Supported)
{
    /// <summary>
    /// Each property is declared again so the snake_case JSON name sits on the property; the
    /// initializer copies in the constructor argument.
    /// </summary>
    [JsonPropertyName("root")] public string Root { get; init; } = Root;
    [JsonPropertyName("usage_bytes")] public long? UsageBytes { get; init; } = UsageBytes;
    [JsonPropertyName("limit_bytes")] public long? LimitBytes { get; init; } = LimitBytes;
    [JsonPropertyName("usage_messages")] public long? UsageMessages { get; init; } = UsageMessages;
    [JsonPropertyName("limit_messages")] public long? LimitMessages { get; init; } = LimitMessages;
    [JsonPropertyName("supported")] public bool Supported { get; init; } = Supported;

    /// <summary>
    /// Null when the server does not support quotas, when either number is missing, or when the
    /// limit is zero or below. Usage past the limit clamps to 1, so 950 of 1000 bytes reads 0.95
    /// and 1200 of 1000 reads 1.
    /// </summary>
    public double? Fullness => Supported
        && UsageBytes is long u && LimitBytes is long l && l > 0
            ? Math.Clamp((double)u / l, 0, 1)
            : null;
    /// <summary>
    /// Same rules as Fullness, applied to message counts instead of bytes.
    /// </summary>
    public double? MessageFullness => Supported
        && UsageMessages is long u && LimitMessages is long l && l > 0
            ? Math.Clamp((double)u / l, 0, 1)
            : null;

    // Something to draw: at least one side with both numbers and a limit.
    public bool WorthShowing => Fullness is not null || MessageFullness is not null;

    // Whichever limit a send would hit first.
    public bool NearlyFull =>
        Fullness is >= 0.9 || MessageFullness is >= 0.9;
}

// The keywords on a folder. `InUse` is what labelled the messages there; `Permanent` is kept apart
// because the two mean different things.
internal record KeywordReport(List<string> Permanent, List<string> InUse, bool AcceptsNew)
{
    [JsonPropertyName("permanent")] public List<string> Permanent { get; init; } = Permanent;
    [JsonPropertyName("in_use")] public List<string> InUse { get; init; } = InUse;
    [JsonPropertyName("accepts_new")] public bool AcceptsNew { get; init; } = AcceptsNew;

    // The keywords worth showing as labels – the junk markers are not.
    public List<string> Labels => InUse.FindAll(word => word != MailCore.JunkKeyword && word != MailCore.NotJunkKeyword);
}

// One message the user has asked to be reminded of later.
public record SnoozedMessage(
    string Folder,
    uint Uid,
    string SnoozeFolder,
    string? Subject,
    string? MessageId,
    long Until,
    long SnoozedAt)
{
    [JsonPropertyName("folder")] public string Folder { get; init; } = Folder;
    [JsonPropertyName("uid")] public uint Uid { get; init; } = Uid;
    [JsonPropertyName("snooze_folder")] public string SnoozeFolder { get; init; } = SnoozeFolder;
    [JsonPropertyName("subject")] public string? Subject { get; init; } = Subject;
    [JsonPropertyName("message_id")] public string? MessageId { get; init; } = MessageId;
    [JsonPropertyName("until")] public long Until { get; init; } = Until;
    [JsonPropertyName("snoozed_at")] public long SnoozedAt { get; init; } = SnoozedAt;

    /// <summary>
    /// A null, empty or whitespace-only subject shows the placeholder; the ! only quiets the
    /// compiler, since null is already ruled out.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject!;
    public string Due
    {
        get
        {
            var at = MailItem.Moment(Until).LocalDateTime;
            // Compares calendar dates in local time, so any hour later today still counts as
            // today.
            if (at.Date == DateTime.Today)
                return $"Back today at {at:HH:mm}";
            // A time earlier than today falls through to the dated form below.
            if (at.Date == DateTime.Today.AddDays(1))
                return $"Back tomorrow at {at:HH:mm}";
            // The year is shown only when it differs from the current one.
            return at.Year == DateTime.Today.Year
                ? $"Back {at:ddd d MMM} at {at:HH:mm}"
                : $"Back {at:d MMM yyyy} at {at:HH:mm}";
        }
    }
    public string Where => $"From {Folder}";
}

// One message that has just returned from a snooze.
internal record WokenMessage(
    string Folder,
    uint? Uid,
    string? Subject,
    string? MessageId,
    bool MovedByHand)
{
    [JsonPropertyName("folder")] public string Folder { get; init; } = Folder;
    [JsonPropertyName("uid")] public uint? Uid { get; init; } = Uid;
    [JsonPropertyName("subject")] public string? Subject { get; init; } = Subject;
    [JsonPropertyName("message_id")] public string? MessageId { get; init; } = MessageId;
    [JsonPropertyName("moved_by_hand")] public bool MovedByHand { get; init; } = MovedByHand;

    public string Title => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject!;
}

public record InvitationPerson(string Email, string Name)
{
    [JsonPropertyName("email")] public string Email { get; init; } = Email;
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    // The name if there is one, the address otherwise – how a row in the drawer should read.
    public string Display => string.IsNullOrWhiteSpace(Name) ? Email : Name;
}
