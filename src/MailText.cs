namespace Nail.WinUI;

using System.Text;

/// <summary>Text and markup helpers for the message view and composer.</summary>
internal static class MailText
{
    /// <summary>
    /// The offset where the quoted history begins: the caret opening a quoted line at the end, or a
    /// recognisable attribution line just above it ("... schreef op ...:").
    /// </summary>
    internal static int? QuoteStart(string text)
    {
        var offset = 0;
        int? attribution = null;
        foreach (var full in text.Split('\n'))
        {
            var line = full.Trim();
            if (line.StartsWith('>'))
            {
                return attribution ?? offset;
            }

            if (line.Length > 0)
            {
                // Only the last non-blank line before the quote counts. Blank lines keep it, and
                // any other line clears it.
                attribution = line.EndsWith(':') ? offset : null;
            }

            // The +1 counts the '\n' that Split removed; any '\r' stays in full, so offsets still
            // index the original text.
            offset += full.Length + 1;
        }

        return null;
    }

    internal static string Escape(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '&': builder.Append("&amp;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '"': builder.Append("&quot;"); break;
                case '\'': builder.Append("&#39;"); break;
                default: builder.Append(ch); break;
            }
        }

        return builder.ToString();
    }

    /// <summary>What of a message's HTML the preview will refuse to render.</summary>
    internal static List<string> Dropped(string markup)
    {
        var lower = markup.ToLowerInvariant();
        var dropped = new List<string>();
        foreach (var (marker, label) in (ReadOnlySpan<(string Marker, string Label)>)
        [
            ("<script", "scripts"),
            ("<style", "stylesheets"),
            ("<iframe", "frames"),
            ("<form", "forms"),
            ("<object", "embedded objects"),
            ("<embed", "embedded objects"),
            ("javascript:", "javascript: links"),
        ])
        {
            // object and embed share a label, so this check lists it only once.
            if (lower.Contains(marker, StringComparison.Ordinal) && !dropped.Contains(label))
            {
                dropped.Add(label);
            }
        }

        // Matches event-handler attributes such as onclick= inside any tag.
        if (System.Text.RegularExpressions.Regex.IsMatch(lower, @"<[a-z][^>]*\son[a-z]+\s*="))
        {
            dropped.Add("scripts attached to elements");
        }

        return dropped;
    }

    internal static string FromPlain(string text)
    {
        if (text.Trim().Length == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        // CRLF is normalised first, so "\n\n" also finds paragraph breaks in text with Windows
        // line endings.
        foreach (var paragraph in text.Replace("\r\n", "\n").Split("\n\n"))
        {
            // Escaping comes before the <br> substitution, otherwise the inserted tags would be
            // escaped too.
            builder.Append("<p>").Append(Escape(paragraph.TrimEnd()).Replace("\n", "<br>")).Append("</p>");
        }

        return builder.ToString();
    }

    internal static string ToPlain(string markup)
    {
        var stripped = System.Text.RegularExpressions.Regex.Replace(
            markup, @"<(br|/p|/div|/li|/tr|hr)[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        stripped = System.Text.RegularExpressions.Regex.Replace(stripped, @"<[^>]+>", string.Empty);
        // Decoding runs after tags are stripped, so an escaped "&lt;b&gt;" survives as text
        // instead of being removed as a tag.
        return System.Text.RegularExpressions.Regex.Replace(System.Net.WebUtility.HtmlDecode(stripped), @"\n{3,}", "\n\n");
    }

    /// <summary>
    /// The first signature the composer placed in a message, removed with its enclosing block
    /// - what the mail carries without it is what was written. Unmarked text is not
    /// touched: that is somebody else's signature.
    /// </summary>
    internal static string WithoutSignature(string markup, out bool found)
    {
        found = false;
        var start = markup.IndexOf("<div class=\"nail-signature\"", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return markup;
        }

        var depth = 0;
        var position = start;
        while (position < markup.Length)
        {
            var open = markup.IndexOf("<div", position, StringComparison.OrdinalIgnoreCase);
            var close = markup.IndexOf("</div", position, StringComparison.OrdinalIgnoreCase);
            if (close < 0)
            {
                // An unclosed block leaves the markup unchanged, with found still false.
                return markup;
            }

            if (open >= 0 && open < close)
            {
                // The signature div itself is the first match, so depth reaches 1 there; the block
                // ends when depth returns to 0.
                depth++;
                position = open + 4;
                continue;
            }

            depth--;
            position = markup.IndexOf('>', close);
            if (position < 0)
            {
                return markup;
            }

            position++;
            if (depth == 0)
            {
                found = true;
                return markup.Remove(start, position - start);
            }
        }

        return markup;
    }

    /// <summary>
    /// Replaces each <c>cid:</c> reference with the part it names, so the preview draws an attached
    /// image where it is referred to. References to parts that are missing stay as written.
    /// </summary>
    internal static string WithInlineParts(string document, Dictionary<string, InlinePart> parts)
    {
        // Longest keys go first: with keys "a" and "ab", replacing "cid:a" first would turn
        // "cid:ab" into a data URI followed by a stray "b".
        foreach (var part in parts.OrderByDescending(part => part.Key.Length))
        {
            document = document.Replace(
                "cid:" + part.Key, "data:" + part.Value.MimeType + ";base64," + part.Value.DataBase64, StringComparison.Ordinal);
        }

        return document;
    }

    internal static string PrettyKeyword(string keyword) => keyword.StartsWith('$') ? keyword[1..] : keyword;
}
