using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A meeting or event read from a message's calendar part. Only the fields the strip
/// reads are kept.
/// </summary>
/// <param name="Uid">The calendar event's UID.</param>
/// <param name="Method"><c>REQUEST</c>/<c>CANCEL</c>/<c>REPLY</c>/<c>PUBLISH</c>.</param>
/// <param name="Summary">The event's title.</param>
/// <param name="AllDay">Whether the event has no time of day.</param>
/// <param name="Floating">Whether the event's times are floating.</param>
/// <param name="Sequence">The invitation's revision number; zero on one never revised.</param>
/// <param name="Cancelled">Whether the organiser has cancelled the event (<c>METHOD:CANCEL</c>).</param>
/// <param name="PartId">Which <c>text/calendar</c> part of the message this came from.</param>
public record InvitationRecord(
    string Uid,
    string Method,
    string Summary,
    bool AllDay,
    bool Floating,
    long Sequence,
    bool Cancelled,
    int PartId)
{
    /// <summary>The calendar event's UID.</summary>
    [JsonPropertyName("uid")]
    public string Uid { get; init; } = Uid;

    /// <summary><c>REQUEST</c>/<c>CANCEL</c>/<c>REPLY</c>/<c>PUBLISH</c>.</summary>
    [JsonPropertyName("method")]
    public string Method { get; init; } = Method;

    /// <summary>The event's title.</summary>
    [JsonPropertyName("summary")]
    public string Summary { get; init; } = Summary;

    /// <summary>Whether the event has no time of day.</summary>
    [JsonPropertyName("all_day")]
    public bool AllDay { get; init; } = AllDay;

    /// <summary>Whether the event's times are floating.</summary>
    [JsonPropertyName("floating")]
    public bool Floating { get; init; } = Floating;

    /// <summary>The invitation's revision number.</summary>
    [JsonPropertyName("sequence")]
    public long Sequence { get; init; } = Sequence;

    /// <summary>Whether the organiser has cancelled the event.</summary>
    [JsonPropertyName("cancelled")]
    public bool Cancelled { get; init; } = Cancelled;

    /// <summary>Which <c>text/calendar</c> part of the message this came from.</summary>
    [JsonPropertyName("part_id")]
    public int PartId { get; init; } = PartId;

    /// <summary>The event's description.</summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>Where it happens.</summary>
    [JsonPropertyName("location")]
    public string? Location { get; init; }

    /// <summary>Whose invitation it is — who the invite came from.</summary>
    [JsonPropertyName("organizer")]
    public InvitationPerson? Organizer { get; init; }

    /// <summary>Whether the organiser is off the message's domain.</summary>
    [JsonPropertyName("organizer_off_domain")]
    public bool OrganizerOffDomain { get; init; }

    /// <summary>The address the message came from; <see langword="null"/> when it was not recorded.</summary>
    [JsonPropertyName("sender")]
    public string? Sender { get; init; }

    /// <summary>Whether answering would send a reply to an organiser off the message's domain.</summary>
    [JsonIgnore]
    public bool RepliesToSomebodyElse => OrganizerOffDomain && Organizer != null;

    /// <summary>The warning shown when answering would reply to somebody other than the sender.</summary>
    [JsonIgnore]
    public string SenderMismatch
    {
        // Built afresh on every read and left out of the JSON. It always returns a sentence, even
        // when RepliesToSomebodyElse is false, so callers must check that flag before showing the
        // text.
        get
        {
            // RepliesToSomebodyElse guarantees only that an Organizer exists, not that its Email
            // is set. The fallback keeps the sentence readable when Organizer or its Email is
            // null.
            string organiser = Organizer?.Email ?? "somebody else";
            // The property pattern matches only a non-null, non-empty Sender. Both null and ""
            // take the second, generic wording, so a blank address never appears in the warning.
            // With both addresses known, the first arm names the organiser's address first and the
            // sender's second.
            return Sender switch
            {
                { Length: > 0 } => $"Answering would send a reply to {organiser}, which is not {Sender} — the address this invitation came from.",
                _ => $"Answering would send a reply to {organiser}, which is not this message's sender.",
            };
        }
    }

    /// <summary>When it starts; <see langword="null"/> when the invite carried no start.</summary>
    [JsonPropertyName("starts_at")]
    public long? StartsAt { get; init; }

    /// <summary>When it ends; <see langword="null"/> when the invite gave no end.</summary>
    [JsonPropertyName("ends_at")]
    public long? EndsAt { get; init; }

    /// <summary>The start as text.</summary>
    [JsonPropertyName("starts_at_text")]
    public string? StartsAtText { get; init; }

    /// <summary>The end as text; <see langword="null"/> when the invite gave no end.</summary>
    [JsonPropertyName("ends_at_text")]
    public string? EndsAtText { get; init; }

    /// <summary>The zone the invite names with <c>TZID</c>.</summary>
    [JsonPropertyName("timezone")]
    public string? Timezone { get; init; }

    /// <summary>The series' pattern, when the event recurs; <see langword="null"/> on a single event.</summary>
    [JsonPropertyName("recurrence")]
    public RecurrenceRecord? Recurrence { get; init; }

    /// <summary>The attendee list on the invite.</summary>
    [JsonPropertyName("attendees")]
    public List<InvitationAttendee>? Attendees { get; init; }

    /// <summary>The reading client's own answer to this invitation; <see langword="null"/> when it has not answered.</summary>
    [JsonPropertyName("your_partstat")]
    public string? YourPartstat { get; init; }

    /// <summary>What answering this invitation would do.</summary>
    [JsonPropertyName("reply_from")]
    public InvitationReply? ReplyFrom { get; init; }

    /// <summary>The attendees, or an empty list when there are none.</summary>
    public List<InvitationAttendee> Guests => Attendees ?? [];

    /// <summary>Whether the invitation is itself a <c>REPLY</c>.</summary>
    public bool IsReply => Method == "REPLY";

    /// <summary>Whether the invitation can be answered: not cancelled, not a reply and not a publication.</summary>
    public bool CanAnswer => !Cancelled && !IsReply && Method != "PUBLISH";

    /// <summary>Whether the invitation has been revised and the client has already given an answer.</summary>
    public bool LooksUpdated => Sequence > 0 && YourPartstat is { Length: > 0 } answer && answer != "NEEDS-ACTION";
}
