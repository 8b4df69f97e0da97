using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A string-backed bridge error. The code names the condition callers match on, the message is
/// for humans, and `said` carries the server's own reply so the failure shows the server's words
/// rather than a paraphrase.
/// </summary>
internal sealed class MailCoreException : Exception
{
    /// <summary>
    /// Without said, Shown falls back to Message.
    /// </summary>
    internal MailCoreException(string kind, string message, string? said = null) : base(message)
    {
        Kind = kind;
        Said = said;
    }

    /// <summary>
    /// Matched with ==, which is ordinal and case-sensitive, so "Auth" is not an authentication
    /// failure.
    /// </summary>
    internal string Kind { get; }

    /// <summary>The server's own wording, when the failure is one it gave.</summary>
    internal string? Said { get; }

    /// <summary>What to show: the server's reply when it gave one, our own words otherwise.</summary>
    internal string Shown => Said ?? Message;

    internal bool IsAuthenticationFailure => Kind == "auth";

    internal bool IsOffline => Kind == "network";
}
