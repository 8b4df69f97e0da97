using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Nail.WinUI;

/// <summary>
/// Turns what somebody typed into something the server will understand, and explains a
/// search that came back empty without calling it a failure.
///
/// Pure on purpose: every answer about a search comes from here, because this is the
/// sentence people read when a search misfires and "you typed it wrong somewhere" is the
/// wrong sentence.
/// </summary>
internal static class Find
{
    /// <summary>The three places a search can look, largest last. Kept in this order in
    /// the scope drop-down.</summary>
    internal const string ThisFolder = "folder";
    internal const string ThisAccount = "account";
    internal const string Everywhere = "all";

    /// <summary>
    /// Any scope other than the account or everywhere, unknown values included, is labelled as the
    /// single mailbox.
    /// </summary>
    internal static string ScopeLabel(string scope) => scope switch
    {
        ThisAccount => "This account",
        Everywhere => "Everything",
        _ => "This mailbox",
    };

    /// <summary>Splits a query into top-level terms: <c>from:ada -body:"not lunch" report</c>
    /// is three of them. Spaces inside double quotes join the term they are part of, parentheses
    /// outside quotes always stand alone — they are the grouping the server honours, and gluing
    /// them onto the word beside them would throw every "(a OR b) AND c" away.</summary>
    internal static List<Token> Tokenise(string query)
    {
        var tokens = new List<Token>();
        var piece = new StringBuilder();
        var quoted = false;

        // An opening double quote switches off splitting until the next one. With an unmatched
        // quote, everything after it stays in one term to the end of the query.
        foreach (var letter in query)
        {
            if (letter == '"')
            {
                quoted = !quoted;
                // The quote characters stay in the term so that Text gives back what was typed.
                piece.Append(letter);
            }
            else if (!quoted && char.IsWhiteSpace(letter))
            {
                // Runs of whitespace outside quotes only close the current term. Flush drops the
                // empty pieces between them.
                Flush(tokens, piece);
            }
            else if (!quoted && (letter == '(' || letter == ')'))
            {
                Flush(tokens, piece);
                // A bracket is its own token with no field and no negation, even when it touches a
                // word, as in "(a".
                tokens.Add(new Token(letter.ToString(), null, null, false));
            }
            else
            {
                piece.Append(letter);
            }
        }

        // The last term has no trailing space to close it. With an empty query nothing is flushed
        // and the list is empty.
        Flush(tokens, piece);
        return tokens;
    }

    private static void Flush(List<Token> tokens, StringBuilder piece)
    {
        // Doubled spaces, or a space next to a bracket, leave an empty piece that must not become
        // a token.
        if (piece.Length == 0)
        { return; }

        tokens.Add(Read(piece.ToString()));
        piece.Clear();
    }

    private static Token Read(string text)
    {
        var rest = text;
        var negated = false;
        // The length check keeps a lone "-" as a plain word instead of a negation of nothing.
        if (rest.Length > 1 && rest[0] == '-')
        {
            negated = true;
            rest = rest.Substring(1);
        }

        // A quoted phrase is never a field, even if it holds a known name and a colon, such as
        // "from:x" in quotes.
        if (rest.StartsWith('"'))
        { return new Token(text, null, null, negated); }

        // The first colon splits the term, so "from:a:b" has the value "a:b". A leading colon
        // (index 0) leaves the term a word.
        var colon = rest.IndexOf(':', System.StringComparison.Ordinal);
        // Only the names in Known become fields. Prose like "note: lunch" stays two plain words.
        if (colon > 0 && Known.Contains(rest.Substring(0, colon)))
        {
            // Text keeps the "-" and the quotes, while Field is lower-cased and Value unquoted.
            // "from:" gives an empty Value rather than null.
            return new Token(text, rest.Substring(0, colon).ToLowerInvariant(), Unquote(rest.Substring(colon + 1)), negated);
        }

        return new Token(text, null, null, negated);
    }

    /// <summary>
    /// Strips one pair of quotes only when they sit at both ends. A single quote on its own is left
    /// as it is.
    /// </summary>
    private static string Unquote(string value) =>
        value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"'
            ? value.Substring(1, value.Length - 2)
            : value;

    /// <summary>The query with one term taken out: the terms are joined back with single
    /// spaces, so taking a term away is exactly this and nothing cleverer.</summary>
    internal static string Without(IReadOnlyList<Token> tokens, int index)
    {
        // Spacing is not preserved. "(a OR b)" comes back as "( a OR b )", which reads the same.
        // An index outside the list removes nothing.
        var rest = new List<string>(tokens.Count);
        for (var i = 0; i < tokens.Count; i++)
        {
            if (i != index)
            { rest.Add(tokens[i].Text); }
        }

        return string.Join(" ", rest);
    }

    /// <summary>Adds a term to a query, spaced from whatever is already there unless the
    /// query already ends in a space.</summary>
    internal static string With(string query, string term)
    {
        // An empty query gets no leading space.
        if (query.Length == 0)
        { return term; }

        return query.EndsWith(' ') ? query + term : query + " " + term;
    }

    /// <summary>A value exactly as the search bar reads it back to itself, so that a search
    /// made from a Details link or a saved search is the one the person sees in the box.</summary>
    internal static string Quote(string value)
    {
        // An empty value is written as two quotes, so "from:" still carries a value after it.
        if (value.Length == 0)
        { return "\"\""; }

        // Whitespace and brackets would split the term, and a double quote would open a phrase,
        // so such values are wrapped in quotes. Inner double quotes are dropped because the
        // tokenizer has no escape for them and would close the phrase early.
        if (value.Any(char.IsWhiteSpace) || value.Contains(':', System.StringComparison.Ordinal) || value.Contains('"', System.StringComparison.Ordinal)
            || value.Contains('(', System.StringComparison.Ordinal) || value.Contains(')', System.StringComparison.Ordinal))
        { return "\"" + value.Replace("\"", string.Empty, System.StringComparison.Ordinal) + "\""; }

        return value;
    }

    /// <summary>The character a search error points at — "(position 6)" — or null when
    /// there is no usable pointer. The server counts characters from ZERO (a query of one
    /// word reads "position 0") and we show it to a human; shifting the number instead
    /// highlights one letter and misses the one that was wrong.</summary>
    internal static int? Position(string message)
    {
        // The last marker counts, so an earlier "(position " in the text is skipped. Example:
        // "Query expected (position 6)" gives 6.
        var marker = message.LastIndexOf("(position ", System.StringComparison.OrdinalIgnoreCase);
        if (marker < 0)
        { return null; }

        var start = marker + "(position ".Length;
        var end = message.IndexOf(')', start);
        if (end < 0)
        { return null; }

        // A missing number, one that isn't a number, or a negative one all give null rather than a
        // wrong pointer.
        return int.TryParse(message.Substring(start, end - start).Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var at) && at >= 0 ? at : null;
    }

    /// <summary>What the server said, without the wrapping that makes a plain mistake read
    /// like a fault — "invalid input: Query expected … (position 6)", which is our
    /// vocabulary and the server's, glued together with nothing between them.</summary>
    internal static string Reason(string message)
    {
        var text = message;
        if (text.StartsWith("invalid input: ", System.StringComparison.OrdinalIgnoreCase))
        { text = text.Substring("invalid input: ".Length); }

        // The check is greater than zero, so a message that is only the marker is not cut down to
        // nothing.
        var marker = text.LastIndexOf("(position ", System.StringComparison.OrdinalIgnoreCase);
        if (marker > 0)
        { text = text.Substring(0, marker); }

        return text.Trim();
    }

    /// <summary>What to say when a search could not be read: the reason, and where the
    /// reader stopped. The server reports a position but only inside its one-line answer,
    /// and the useful sentence is "there, where it says" — which needs the text end to end.</summary>
    internal static (string Text, int? At) Explain(string query, string message)
    {
        var at = Position(message);
        var reason = Reason(message);
        // A position equal to the length points just past the last character. Positions beyond the
        // query are dropped and only the reason is shown.
        if (at is { } position && position <= query.Length)
        {
            // The shown count starts at one: position 6 is reported as character 7, while the
            // zero-based 6 is returned for highlighting.
            var where = position < query.Length
                ? "at " + $"“{query[position]}”, character {position + 1}"
                : "at the end of what you typed";
            return ($"{reason} — {where}", position);
        }

        return (reason, null);
    }

    /// <summary>The mailbox and folder a scope reaches. <c>all</c> has none — the search
    /// happens on the server rather than a folder being held open, which is the entire
    /// reason the option exists.</summary>
    internal static (string AccountId, string? Folder) Narrow(string scope, string accountId, string folder) => scope switch
    {
        Everywhere => (null!, null),
        ThisAccount => (accountId, null),
        _ => (accountId, folder),
    };

    /// <summary>
    /// Text is always the term exactly as typed. Field and Value are set only for a known name
    /// before a colon.
    /// </summary>
    internal sealed record Token(string Text, string? Field, string? Value, bool Negated)
    {
        /// <summary>A bare word, a quoted phrase or one of the brackets: part of the search
        /// as it is typed rather than one of the pairs people assemble the search from, and
        /// self-describing — <c>OR</c> needs no label of its own.</summary>
        internal bool IsWord => Field is null;

        /// <summary>A connecting word or a bracket: the parts that say how the words
        /// combine rather than what to look for.</summary>
        internal bool IsPunctuation => IsWord && Text is "OR" or "AND" or "NOT" or "(" or ")";

        /// <summary>What the term's chip shows, in words a person uses rather than the
        /// field the server calls it.</summary>
        internal string Label
        {
            // Example: "-from:ada" reads "not From: ada", and "is:unread" reads "Unread" with no
            // value appended.
            get
            {
                if (Field is null)
                { return Text; }

                var name = LabelFor(Field, Value);
                // For "is" and "has" the value is already in the name, so repeating it would read
                // "Unread: unread".
                var says = !string.IsNullOrEmpty(Value) && !SelfDescribing(Field) ? ": " + Value : string.Empty;
                return Negated ? "not " + name + says : name + says;
            }
        }
    }

    /// <summary>
    /// Compares without regard to case, although Read already lower-cases the field.
    /// </summary>
    private static bool SelfDescribing(string field) =>
        field.Equals("is", System.StringComparison.OrdinalIgnoreCase)
        || field.Equals("has", System.StringComparison.OrdinalIgnoreCase);

    private static string LabelFor(string field, string? value)
    {
        // An "is" value with no known label shows as typed. An empty "is" falls through and shows
        // the bare field.
        if (field.Equals("is", System.StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value))
        { return value.ToLowerInvariant() switch { "unread" => "Unread", "read" => "Read", "starred" => "Starred", "flagged" => "Flagged", "answered" => "Answered", "draft" => "Draft", _ => value }; }

        // Every "has" value gets the same label, whatever follows the colon.
        if (field.Equals("has", System.StringComparison.OrdinalIgnoreCase))
        { return "Has an attachment"; }

        // The "keyword" and "label" fields share one label. A field with no entry shows its own
        // name.
        return field.ToLowerInvariant() switch
        {
            "from" => "From",
            "to" => "To",
            "cc" => "Cc",
            "bcc" => "Bcc",
            "subject" => "Subject",
            "body" => "Body",
            "filename" => "Attachment",
            "in" => "In",
            "list" => "List",
            "before" => "Before",
            "after" => "After",
            "on" => "On",
            "larger" => "Larger than",
            "smaller" => "Smaller than",
            "keyword" or "label" => "Label",
            _ => field,
        };
    }

    /// <summary>One way to look, with the words the help uses for it. Each one is a pair:
    /// a heading, then the things it can name.</summary>
    internal sealed record Operator(string Token, string Label, string Sample, string Explains, bool NeedsValue = true);

    /// <summary>The scopes in the order the drop-down offers them, each with its label.</summary>
    internal static readonly IReadOnlyList<(string Scope, string Label)> Scopes =
    [
        (ThisFolder, "This mailbox"),
        (ThisAccount, "This account"),
        (Everywhere, "Everything"),
    ];

    /// <summary>The help, grouped the way the search itself is grouped — by what a message
    /// is, who is in it, and whether it has attachments — rather than by how JMAP happens
    /// to spell each one.</summary>
    internal static readonly IReadOnlyList<(string Heading, IReadOnlyList<Operator> Operators)> Menu =
    [
        ("People", new[]
        {
            new Operator("from", "From", "from:", "who wrote it"),
            new Operator("to", "To", "to:", "who it was addressed to"),
            new Operator("cc", "Cc", "cc:", "who was copied"),
            new Operator("bcc", "Bcc", "bcc:", "who was blind-copied"),
        }),
        ("Words", new[]
        {
            new Operator("subject", "Subject", "subject:", "words in the subject line"),
            new Operator("body", "Body", "body:", "words in the message itself"),
            new Operator("filename", "Attachment name", "filename:", "the name of a file on it"),
        }),
        ("What it is", new[]
        {
            new Operator("has", "Has an attachment", "has:attachment", "messages carrying a file", false),
            new Operator("is", "Unread", "is:unread", "messages you have not read", false),
            new Operator("is", "Read", "is:read", "messages you have read", false),
            new Operator("is", "Starred", "is:starred", "messages you starred", false),
            new Operator("is", "Flagged", "is:flagged", "messages the server flagged", false),
            new Operator("is", "Answered", "is:answered", "messages you replied to", false),
            new Operator("is", "A draft", "is:draft", "unsent messages", false),
            new Operator("keyword", "Label", "keyword:", "a label on the message"),
            new Operator("list", "Mailing list", "list:", "mail from one list"),
        }),
        ("Where", new[]
        {
            new Operator("in", "In mailbox", "in:", "one mailbox, whatever the scope says"),
        }),
        ("When", new[]
        {
            new Operator("after", "After", "after:", "2025-01-05, today, yesterday, or 7d / 2w / 3m / 1y"),
            new Operator("before", "Before", "before:", "2025-01-05, today, yesterday, or 7d / 2w / 3m / 1y"),
            new Operator("on", "On", "on:", "one day: 2025-01-05, today, yesterday"),
        }),
        ("How big", new[]
        {
            new Operator("larger", "Larger than", "larger:", "500k, 10m, 2g, or a number of bytes"),
            new Operator("smaller", "Smaller than", "smaller:", "500k, 10m, 2g, or a number of bytes"),
        }),
    ];

    /// <summary>Everything <see cref="Tokenise"/> keeps together or sorts out, so that ordinary
    /// prose that happens to contain a colon is not mistaken for one of the controls.</summary>
    private static readonly HashSet<string> Known = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "from", "to", "cc", "bcc", "subject", "body", "has", "filename", "is",
        "in", "list", "before", "after", "on", "larger", "smaller", "keyword", "label",
    };
}
