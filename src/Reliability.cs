using System;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// One entry in the outbox, as the engine reports it. This is deliberately
/// <b>not</b> a <see cref="MailItem"/>: an outbound message never has a UID to
/// act on, and pretending it did is how mail apps end up silently dropping
/// "sent" messages.
/// </summary>
public record OutboxItem(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("queued_at")] long QueuedAt,
    [property: JsonPropertyName("not_before")] long NotBefore,
    [property: JsonPropertyName("attempts")] int Attempts,
    [property: JsonPropertyName("last_error")] string LastError,
    [property: JsonPropertyName("failed")] bool Failed,
    /// <summary>
    /// Everything for showing the item truthfully and for the things that can
    /// happen to it. The subject and recipients ride along because a send is
    /// identified to the person by what it is, not by an arbitrary number.
    /// </summary>
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("to")] System.Collections.Generic.List<string> To,
    [property: JsonPropertyName("folder")] string Folder,
    // Up to the first message it acts on; `Uids` carries the rest. Kept
    // because older queue entries have no `uids`, and this alone is what they
    // decode to.
    [property: JsonPropertyName("uid")] uint? Uid)
{
    // Every message a move, flag change or delete acts on — a whole selection
    // rather than `uid` alone. `Count` and `Title` below read from this so a
    // multi-message action is not reported as a single one. Nullable for the
    // same decode reason `uid` is.
    [JsonPropertyName("uids")]
    public System.Collections.Generic.List<uint>? Uids { get; init; }

    // Undo (held 5s) and delayed send windows are much shorter than this, so
    // "held more than this long" is a reliable scheduled-vs-undo signal.
    const long ScheduledAfter = 300;

    /// <summary>How many messages this entry acts on — 1 unless it was a move, flag
    /// change or delete over a selection.</summary>
    public int Count => Uids is { Count: > 0 } all ? all.Count : 1;

    /// <summary>
    /// Unknown kinds fall back to the raw kind string. "mark_folder_read" ignores Count because it
    /// covers the whole mailbox.
    /// </summary>
    public string Title => Kind switch
    {
        "send" => string.IsNullOrWhiteSpace(Subject) ? "Message with no subject" : Subject,
        "save_draft" => string.IsNullOrWhiteSpace(Subject) ? "Draft with no subject" : $"Draft: {Subject}",
        "set_flag" => Count > 1 ? $"Flag change · {Count} messages" : "Flag change",
        "move" => Count > 1 ? $"Filed {Count} messages" : "Filed message",
        "delete" => Count > 1 ? $"Deleted {Count} messages" : "Deleted message",
        "junk_mark" => Count > 1 ? $"Marked {Count} messages as junk" : "Marked as junk",
        "mark_folder_read" => "Whole mailbox marked read",
        _ => Kind,
    };

    /// <summary>
    /// A failure outranks everything else. After that, recipients win over the folder, so a send
    /// shows who it goes to and a filing shows where.
    /// </summary>
    public string Detail => Failed
        ? (string.IsNullOrEmpty(LastError) ? "The server refused this." : $"The server refused this — {LastError}")
        : To.Count > 0 ? $"To {string.Join(", ", To)} · {Waiting}"
        : string.IsNullOrEmpty(Folder) ? Waiting
        : $"{Folder} · {Waiting}";

    /// <summary>
    /// This is recomputed from the current clock on every read, so the text only moves forward when
    /// Detail is read again.
    /// </summary>
    string Waiting
    {
        get
        {
            // Both sides are Unix seconds, so this is whole seconds left regardless of time zone.
            // For example, NotBefore 1000 at now 997 gives 3, shown as "Sending in 3s".
            var left = NotBefore - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (left > 0)
            {
                // Only an unfailed send can count as scheduled. It must also have been held more
                // than 300s past QueuedAt: queued at 0 with NotBefore 600 is scheduled, while
                // NotBefore 5 is not.
                if (IsScheduled)
                {
                    // A future delayed send: show when it will go, not a bare seconds
                    // countdown (which is meaningless and jarring this far out).
                    var at = DateTimeOffset.FromUnixTimeSeconds(NotBefore).LocalDateTime;
                    // LocalDateTime and DateTime.Today are both local, so "today" follows the
                    // machine's own calendar day.
                    return at.Date == DateTime.Today
                        ? $"Sending today at {at:HH:mm}"
                        : $"Sending {at:ddd d MMM} at {at:HH:mm}";
                }
                return Kind == "send" ? $"Sending in {left}s" : $"Waiting {left}s";
            }
            // Reached once the hold has passed. An Attempts of 0 means no try has been made yet.
            return Attempts == 0 ? "Waiting to go out" : $"Waiting · {Attempts} tries so far";
        }
    }

    /// <summary>A queued send that the 5s undo window (or a delayed-send
    /// schedule) still holds — i.e. one that can be cancelled.</summary>
    public bool IsUndoable => Kind == "send" && !Failed
        && NotBefore > DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>A delayed send: held for more than the undo window, i.e. the user
    /// explicitly scheduled it for later rather than it sitting in the 5s undo
    /// buffer.</summary>
    public bool IsScheduled => IsUndoable && (NotBefore - QueuedAt) > ScheduledAfter;

    /// <summary>
    /// IsScheduled implies IsUndoable, so it has to be tested first or a scheduled send would read
    /// "Undo send". IsUndoable excludes failed items, so a failed send falls through to "Dismiss".
    /// </summary>
    public string CancelLabel =>
        IsScheduled ? "Take it back" : IsUndoable ? "Undo send" : Failed ? "Dismiss" : "Cancel";
}

/// <summary>What one flush pass did for one account.</summary>
internal record FlushReport(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("attempted")] int Attempted,
    [property: JsonPropertyName("completed")] int Completed,
    [property: JsonPropertyName("failed")] int Failed,
    [property: JsonPropertyName("pending")] int Pending);

/// <summary>
/// Where a draft that went to the server landed.
/// </summary>
internal record FiledDraft(
    [property: JsonPropertyName("folder")] string Folder,
    [property: JsonPropertyName("uid")] uint? Uid,
    // An older and a newer save were reconciled into one; the held copy was
    // removed from the server so no stale draft lingers beside it.
    [property: JsonPropertyName("replaced")] bool Replaced,
    // The server refused; it is in the outbox, and `Folder` is where it will land
    // once that reaches it.
    [property: JsonPropertyName("queued")] bool Queued);

/// <summary>
/// One further page of older mail in a folder.
/// </summary>
internal record OlderPage(
    [property: JsonPropertyName("folder")] string Folder,
    // Every message now held there, not just the ones this page added.
    [property: JsonPropertyName("loaded")] int Loaded,
    // The lowest UID held, which is where the next page starts below.
    [property: JsonPropertyName("oldest_uid")] uint? OldestUid,
    [property: JsonPropertyName("reached_start")] bool ReachedStart,
    [property: JsonPropertyName("messages")] System.Collections.Generic.List<MailItem> Messages);
