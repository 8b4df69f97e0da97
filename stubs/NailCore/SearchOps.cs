// The stand-in for the mail engine nail_core: search over the stored messages,
// with the terms the app's search box offers (Find.cs): free words, "quoted phrases",
// field:value, -negation, OR, AND, NOT and brackets. A query it cannot read is invalid, with the
// character it stopped at as "(position N)", counted from zero.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NailCore;

public static partial class Engine
{
    static void SearchOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["search"] = call =>
        {
            var query = call.Text("query") ?? "";
            var test = new Query(call.Store, query).Read();
            // A term in: names its mailbox whatever the scope says, so the scope's account is searched.
            var widened = Terms(query).Any(term => term.Text.StartsWith("in:", StringComparison.OrdinalIgnoreCase));
            var scope = call.Text("scope");
            var folders = call.Texts("folders");
            IEnumerable<JsonObject> accounts = scope == "all" ? Accounts(call.Store).OfType<JsonObject>() : [AccountOf(call)];
            var single = scope is null or "folder" && folders.Count == 0 && !widened;
            var rows = Newest(
                from account in accounts
                from box in MailboxesOf(call.Store, (string)account["id"]!).OfType<JsonObject>()
                let path = (string)box["path"]!
                where single ? path == call.Need("folder") : folders.Count > 0 ? folders.Contains(path) : scope is not (null or "folder") || widened
                from message in MailIn(call.Store, (string)account["id"]!, path).OfType<JsonObject>()
                select new Row(account, path, message)).Where(test);
            var found = Items(rows, !single);
            return scope is null ? found : new JsonObject { ["messages"] = found, ["refined_locally"] = false, ["local_terms"] = new JsonArray(), ["scope"] = scope };
        };
    }

    /// <summary>The query's top-level terms with where each starts; a bracket outside quotes is a
    /// term of its own, and spaces inside quotes join their term.</summary>
    static List<(string Text, int At)> Terms(string query)
    {
        var terms = new List<(string, int)>();
        var (start, quoted) = (-1, false);
        for (var at = 0; at <= query.Length; at++)
        {
            var end = at == query.Length;
            var letter = end ? ' ' : query[at];
            if (letter == '"') quoted = !quoted;
            if (end || !quoted && (char.IsWhiteSpace(letter) || letter is '(' or ')'))
            {
                if (start >= 0) terms.Add((query[start..at], start));
                start = -1;
                if (letter is '(' or ')') terms.Add((letter.ToString(), at));
            }
            else if (start < 0) start = at;
        }
        return terms;
    }

    /// <summary>Reads a query into a test of a row: or-terms of and-terms (AND, or nothing, between
    /// them) of NOT, brackets and single terms.</summary>
    sealed class Query(Store store, string query)
    {
        readonly List<(string Text, int At)> terms = Terms(query);
        int next;

        public Func<Row, bool> Read()
        {
            if (terms.Count == 0) return _ => true;
            var test = Any();
            if (next < terms.Count) throw Unread("This bracket closes nothing", terms[next].At);
            return test;
        }

        bool Is(string word) => next < terms.Count && terms[next].Text == word;

        Func<Row, bool> Any()
        {
            var test = All();
            while (Is("OR"))
            {
                next++;
                var (left, right) = (test, All());
                test = row => left(row) || right(row);
            }
            return test;
        }

        Func<Row, bool> All()
        {
            var test = Not();
            while (next < terms.Count && !Is(")") && !Is("OR"))
            {
                if (Is("AND")) next++;
                var (left, right) = (test, Not());
                test = row => left(row) && right(row);
            }
            return test;
        }

        Func<Row, bool> Not()
        {
            if (!Is("NOT")) return One();
            next++;
            var inner = Not();
            return row => !inner(row);
        }

        Func<Row, bool> One()
        {
            if (next >= terms.Count) throw Unread("A search term is expected", query.Length);
            var (text, at) = terms[next++];
            if (text == ")") throw Unread("This bracket closes nothing", at);
            if (text == "(")
            {
                var inner = Any();
                if (!Is(")")) throw Unread("A closing bracket is expected", next < terms.Count ? terms[next].At : query.Length);
                next++;
                return inner;
            }
            var negated = text.Length > 1 && text[0] == '-';
            var rest = negated ? text[1..] : text;
            var colon = rest.StartsWith('"') ? -1 : rest.IndexOf(':');
            var test = colon > 0 && Field(rest[..colon].ToLowerInvariant(), rest[(colon + 1)..].Trim('"'), at) is { } field
                ? field
                : Contains(row => $"{row.Message["subject"]} {row.Message["sender"]} {row.Message["sender_email"]} {People(row, "to")} {People(row, "cc")} {Body(row)} {Files(row)}", rest.Trim('"'));
            return negated ? row => !test(row) : test;
        }

        static Func<Row, bool> Contains(Func<Row, string> text, string value) => row => text(row).Contains(value, StringComparison.OrdinalIgnoreCase);

        /// <summary>The test of field:value, or null for a word that is not one of the fields.</summary>
        Func<Row, bool>? Field(string field, string value, int at)
        {
            var day = field is "after" or "before" or "on" ? Day(value, at) : 0;
            var size = field is "larger" or "smaller" ? Size(value, at) : 0;
            return field switch
            {
                "from" => Contains(row => $"{row.Message["sender"]} {row.Message["sender_email"]}", value),
                "to" or "cc" => Contains(row => People(row, field), value),
                "bcc" => Contains(row => Mime(row.Message).Bcc.ToString(), value),
                "subject" => Contains(row => (string?)row.Message["subject"] ?? "", value),
                "body" => Contains(Body, value),
                "filename" => Contains(Files, value),
                "has" => row => (bool)row.Message["has_attachments"]!,
                "is" => value.ToLowerInvariant() switch
                {
                    "unread" => row => !(bool)row.Message["seen"]!,
                    "read" => row => (bool)row.Message["seen"]!,
                    "starred" or "flagged" => row => (bool)row.Message["starred"]!,
                    "answered" => row => (bool)row.Message["answered"]!,
                    "draft" => row => Keywords(row).Contains("\\Draft", StringComparer.OrdinalIgnoreCase)
                        || (string?)FindMailbox(store, (string)row.Account["id"]!, row.Folder)?["role"] == "Drafts",
                    _ => throw Unread($"\"is:{value}\" is not something a message can be", at),
                },
                "keyword" or "label" => row => Keywords(row).Any(keyword => keyword.Equals(value, StringComparison.OrdinalIgnoreCase) || keyword.Equals("$" + value, StringComparison.OrdinalIgnoreCase)),
                "list" => Contains(row => $"{Mime(row.Message).Headers["List-Id"]} {row.Message["list_unsubscribe"]}", value),
                "in" => row => row.Folder.Equals(value, StringComparison.OrdinalIgnoreCase) || row.Folder.Split('/')[^1].Equals(value, StringComparison.OrdinalIgnoreCase),
                "after" => row => row.Timestamp >= day,
                "before" => row => row.Timestamp < day,
                "on" => row => row.Timestamp >= day && row.Timestamp < day + 86400,
                "larger" => row => Bytes(row) > size,
                "smaller" => row => Bytes(row) < size,
                _ => null,
            };
        }

        static string People(Row row, string field) => string.Join(" ", (row.Message[field] as JsonArray ?? []).Select(person => $"{person?["name"]} {person?["email"]}"));
        static string Body(Row row) => (string?)row.Message["text"] ?? Regex.Replace((string?)row.Message["html"] ?? "", "<[^>]*>", " ");
        static string Files(Row row) => string.Join(" ", (row.Message["attachments"] as JsonArray ?? []).Select(part => (string?)part?["filename"]));
        static IEnumerable<string> Keywords(Row row) => (row.Message["keywords"] as JsonArray ?? []).Select(keyword => (string)keyword!);
        static long Bytes(Row row) => Raw(row.Message).Length;

        /// <summary>The start of a day, Unix seconds (UTC): 2025-01-05, today, yesterday, or so long
        /// ago: 7d, 2w, 3m, 1y.</summary>
        long Day(string value, int at)
        {
            var today = DateTime.UtcNow.Date;
            var ago = Regex.Match(value, @"^(\d+)([dwmy])$");
            DateTime? day = value.ToLowerInvariant() switch
            {
                "today" => today,
                "yesterday" => today.AddDays(-1),
                _ when ago.Success => int.Parse(ago.Groups[1].Value, CultureInfo.InvariantCulture) is var count ? ago.Groups[2].Value switch
                {
                    "d" => today.AddDays(-count),
                    "w" => today.AddDays(-7 * count),
                    "m" => today.AddMonths(-count),
                    _ => today.AddYears(-count),
                } : null,
                _ => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date) ? date : null,
            };
            return day is { } found ? new DateTimeOffset(found, TimeSpan.Zero).ToUnixTimeSeconds() : throw Unread($"\"{value}\" is not a date", at);
        }

        /// <summary>A size in bytes: a number, or with k, m or g after it.</summary>
        long Size(string value, int at)
        {
            var match = Regex.Match(value.ToLowerInvariant(), @"^(\d+)([kmg]?)b?$");
            if (!match.Success) throw Unread($"\"{value}\" is not a size", at);
            return long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) << (match.Groups[2].Value switch { "k" => 10, "m" => 20, "g" => 30, _ => 0 });
        }

        static Fail Unread(string reason, int at) => new("invalid", $"{reason} (position {at})");
    }
}
