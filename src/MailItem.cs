/*
 * Records read from snake_case JSON: import batch progress with per-item errors, and mail
 * summaries whose computed properties give labels, junk state, display text, account origin and
 * reply-chain ids.
 */
using System.Text.Json.Serialization;

namespace Nail.WinUI;

public record ImportProblem(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("error")] string Error);

record ImportBatch(
    [property: JsonPropertyName("read")] int Read,
    [property: JsonPropertyName("imported")] int Imported,
    [property: JsonPropertyName("skipped")] int Skipped,
    [property: JsonPropertyName("problems")] List<ImportProblem> Problems,
    [property: JsonPropertyName("next_offset")] long NextOffset,
    [property: JsonPropertyName("total")] long? Total,
    [property: JsonPropertyName("done")] bool Done)
{
    /// <summary>
    /// An absent or null "problems" field leaves Problems null; this returns an empty list instead.
    /// </summary>
    public List<ImportProblem> Trouble => Problems ?? [];
}

public record MailItem(
    [property: JsonPropertyName("uid")] uint Uid,
    [property: JsonPropertyName("message_id")] string MessageId,
    [property: JsonPropertyName("sender")] string Sender,
    [property: JsonPropertyName("sender_email")] string SenderEmail,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("timestamp")] long Timestamp,
    [property: JsonPropertyName("seen")] bool Seen,
    [property: JsonPropertyName("starred")] bool Starred,
    [property: JsonPropertyName("answered")] bool Answered,
    [property: JsonPropertyName("has_attachments")] bool HasAttachments,
    [property: JsonPropertyName("in_reply_to")] string InReplyTo,
    [property: JsonPropertyName("references")] string References,
    [property: JsonPropertyName("keywords")] List<string>? Keywords = null,
    [property: JsonPropertyName("account_id")] string? AccountId = null,
    [property: JsonPropertyName("account_name")] string? AccountName = null,
    [property: JsonPropertyName("folder")] string? Folder = null)
{
    /// <summary>
    /// Returns a new list without the junk and not-junk marker keywords, so they are not shown as
    /// labels; null keywords give an empty list.
    /// </summary>
    public IReadOnlyList<string> Labels
        => Keywords?.FindAll(word => word is not MailCore.JunkKeyword and not MailCore.NotJunkKeyword) ?? [];

    public bool IsJunk => Keywords is not null && Keywords.Contains(MailCore.JunkKeyword);

    public string Display => Moment(Timestamp).LocalDateTime.ToString("g");

    public string Preview => $"{SenderEmail} · {Display}";

    public (string? Account, string? Where, uint Id) Place
        => (AccountId, Folder, Uid);

    public bool FromAnotherAccount => AccountId is { Length: > 0 };

    /// <summary>
    /// Uses the name if it is non-empty, then the id, then an empty string.
    /// </summary>
    public string AccountLabel => AccountName is { Length: > 0 } ? AccountName : AccountId ?? string.Empty;

    /// <summary>
    /// Moment clamps timestamps to 1971-01-01 through 2100-01-01 UTC, so zero, negative or huge
    /// values become a boundary date instead of making FromUnixTimeSeconds throw.
    /// </summary>
    static readonly long Oldest = new DateTimeOffset(1971, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
    static readonly long Newest = new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds();
    public static DateTimeOffset Moment(long timestamp) => DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(timestamp, Oldest, Newest));

    public IReadOnlyList<string> ReferenceList
    {
        get
        {
            // A null separator splits on whitespace, and only tokens starting with '<' are kept;
            // for example, "<a> x <b>" gives <a>, <b>.
            List<string> ids = [.. (References ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Where(entry => entry.StartsWith('<'))];
            // InReplyTo is added last unless it is already there, so "<c>" makes the list <a>,
            // <b>, <c>.
            if (InReplyTo is { Length: > 0 } parent && !ids.Contains(parent)) ids.Add(parent);
            return ids;
        }
    }
}
