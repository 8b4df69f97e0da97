using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// The <c>List-Unsubscribe</c> headers a newsletter carries. Only the fields the strip reads are kept.
/// </summary>
/// <param name="OneClick">The message carries <c>List-Unsubscribe-Post</c> with the RFC 8058 one-click value.</param>
/// <param name="Http">The mailing list's own unsubscribe URLs, in the order the header gave them.</param>
/// <param name="Mailto">The addresses the mailing list asked to be emailed to unsubscribe.</param>
/// <param name="Refused">URLs that were not acted on because they were not the usual http(s) address.</param>
public record UnsubscribeRecord(
    bool OneClick,
    List<string> Http,
    List<MailtoUnsubscribe> Mailto,
    List<string> Refused)
{
    /// <summary>The message carries <c>List-Unsubscribe-Post</c> with the RFC 8058 one-click value.</summary>
    [JsonPropertyName("one_click")]
    public bool OneClick { get; init; } = OneClick;

    /// <summary>The mailing list's own unsubscribe URLs, in the order the header gave them.</summary>
    [JsonPropertyName("http")]
    public List<string> Http { get; init; } = Http;

    /// <summary>The addresses the mailing list asked to be emailed to unsubscribe.</summary>
    [JsonPropertyName("mailto")]
    public List<MailtoUnsubscribe> Mailto { get; init; } = Mailto;

    /// <summary>URLs that were not acted on because they were not the usual http(s) address.</summary>
    [JsonPropertyName("refused")]
    public List<string> Refused { get; init; } = Refused;

    /// <summary>Whether the unsubscribe destination lies off the message's domain.</summary>
    [JsonPropertyName("off_domain")]
    public bool OffDomain { get; init; }

    /// <summary>The address the message came from; <see langword="null"/> when it was not recorded.</summary>
    [JsonPropertyName("sender")]
    public string? Sender { get; init; }

    /// <summary>Whether there is an HTTP or mail unsubscribe to act on.</summary>
    public bool CanAct => Http is { Count: > 0 } || Mailto is { Count: > 0 };

    /// <summary>There is nothing this client is willing to do for a message that asked, so the banner says so rather than offering a button.</summary>
    public bool OnlyRefused => !CanAct && Refused is { Count: > 0 };

    /// <summary>Where an unsubscribe would go: the first mail address, else the first URL; <see langword="null"/> when there is neither.</summary>
    [JsonIgnore]
    public string? Destination
    {
        // Recomputed on each read and kept out of the JSON. GoesElsewhere relies on null here to
        // mean there is nowhere to send an unsubscribe.
        get
        {
            // Mail is preferred over a web link. Only the first Mailto entry is inspected. If its
            // To is empty, later Mailto entries are not tried and the search falls through to the
            // URLs. A null list or a null first element also fails the pattern.
            if (Mailto is [{ To.Length: > 0 } first, ..])
            {
                // Returns the address alone. The Subject and Body the list asked for are not part
                // of the destination.
                return first.To;
            }

            // A null or empty Http list yields null. The first URL is returned exactly as given,
            // with no length test like the one on the mail address, so an empty string still
            // counts as a destination.
            return Http is [var url, ..] ? url : null;
        }
    }

    /// <summary>Whether the unsubscribe would go somewhere off the message's domain.</summary>
    [JsonIgnore]
    public bool GoesElsewhere => OffDomain && Destination != null;
}

/// <summary>The <c>to</c>, and the subject and body, a mailing list asked to be emailed to unsubscribe.</summary>
/// <param name="To">The address to write to.</param>
/// <param name="Subject">The subject the mailing list asked for.</param>
/// <param name="Body">The body the mailing list asked for.</param>
public record MailtoUnsubscribe(
    string To,
    string Subject,
    string Body)
{
    /// <summary>The address to write to.</summary>
    [JsonPropertyName("to")]
    public string To { get; init; } = To;

    /// <summary>The subject the mailing list asked for.</summary>
    [JsonPropertyName("subject")]
    public string Subject { get; init; } = Subject;

    /// <summary>The body the mailing list asked for.</summary>
    [JsonPropertyName("body")]
    public string Body { get; init; } = Body;
}
