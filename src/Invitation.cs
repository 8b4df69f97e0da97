/*
 * Records that System.Text.Json fills from invitation data, each property bound to a lowercase
 * JSON key; the attendee and reply records turn their stored status and role strings into display
 * text.
 */
using System.Text.Json.Serialization;

namespace Nail.WinUI;

public record InvitationAttendee(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("partstat")] string Partstat,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("rsvp")] bool Rsvp)
{
    /// <summary>
    /// Falls back to Email when Name is null, empty or only whitespace.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : Email;

    // How to show a status: a symbol or a word, derived from the status
    // rather than stored.
    public string Mark => Partstat switch
    {
        "ACCEPTED" => "✓",
        "DECLINED" => "✗",
        "TENTATIVE" => "?",
        "DELEGATED" => "→",
        _ => "·",
    };

    /// <summary>
    /// Matching is case-sensitive, so a lowercase "accepted" or a null status falls through to "no
    /// answer yet".
    /// </summary>
    public string Answer => Partstat switch
    {
        "ACCEPTED" => "accepted",
        "DECLINED" => "declined",
        "TENTATIVE" => "maybe",
        "DELEGATED" => "passed it on",
        _ => "no answer yet",
    };

    /// <summary>
    /// Only these two exact roles count as optional; any other role, including null, is treated as
    /// required.
    /// </summary>
    public bool Optional => Role is "OPT-PARTICIPANT" or "NON-PARTICIPANT";
}

public record RecurrenceRecord(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("rule")] string Rule);

public record InvitationReply(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("partstat")] string Partstat,
    [property: JsonPropertyName("comment")] string Comment)
{
    public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : Email;

    /// <summary>
    /// Unlike the attendee wording, TENTATIVE reads "tentatively accepted" and any unmatched status
    /// reads "answered".
    /// </summary>
    public string Answer => Partstat switch
    {
        "ACCEPTED" => "accepted",
        "DECLINED" => "declined",
        "TENTATIVE" => "tentatively accepted",
        "DELEGATED" => "passed it on",
        _ => "answered",
    };
}
