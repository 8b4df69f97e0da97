using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// The answer the server gave to a search — the messages, and whether
/// this PC had to help finish the job.
/// </summary>
/// <remarks>
/// Carried beside the messages rather than inside them. Mail and search
/// answers are two different things sharing one endpoint: a message
/// stored on this PC can never say under which query it was once found
/// here, so folding the verdict into <see cref="MailItem"/> would leave
/// a field that is almost always empty — and empty is also exactly what
/// "the server cannot do this at all" looks like, so the two would no
/// longer be told apart.
/// </remarks>
internal record SearchAnswer(
    [property: JsonPropertyName("messages")] List<MailItem> Messages,
    [property: JsonPropertyName("refined_locally")] bool RefinedLocally,
    [property: JsonPropertyName("local_terms")] List<string> LocalTerms,
    [property: JsonPropertyName("scope")] string Scope)
{
    /// <summary>
    /// What the listing says above the messages, or nothing.
    /// </summary>
    /// <remarks>
    /// Shown on every partial answer, not merely the first one: the
    /// intersection changes the list, not the trust — a message that
    /// passed through a stored copy passed through it whether or not the
    /// rest of the query was also checkable. State it once and it
    /// survives loading more.
    ///
    /// The "server cannot search" wording is about the server, not about
    /// the terms. The terms that ran here are lexical ones — references
    /// to mail by the people and places in it, and attachments by the
    /// file that is in there — so they describe a message and can run
    /// over a copy of one. A term that is a fact read out of a message,
    /// such as a tracking number, is not one of them.
    /// </remarks>
    public string Provenance => !RefinedLocally
        ? string.Empty
        : LocalTerms.Count == 0
            ? "Your server could not answer all of this, so the rest was searched on this PC — over the mail saved here, which may not be all of it."
            : $"Your server cannot search {string.Join(", ", LocalTerms)}, " +
              (LocalTerms.Count == 1 ? "so that part was done on this PC" : "so those parts were done on this PC") +
              " — over the mail saved here, which may not be all of it.";
}
