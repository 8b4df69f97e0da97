// The stand-in for the mail engine nail_core: reading a stored message: its body
// with the invitation, unsubscribe and receipt it carries, its parts, its source, its export and
// its printable page. Remote images are never fetched: nothing here opens a socket.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;

namespace NailCore;

public static partial class Engine
{
    /// <summary>An img whose src is an http or https address.</summary>
    static readonly Regex RemoteImage = new(@"<img\b[^>]*\bsrc\s*=\s*[""']?\s*https?:[^>]*>", RegexOptions.IgnoreCase);

    static void ReadingOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["body"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var security = Unseal(call.Store, Mime(message), out var mime);
            var (html, blocked) = Shown(call, message, mime.HtmlBody);
            return new JsonObject
            {
                ["html"] = html,
                ["text"] = mime.TextBody,
                ["blocked_remote"] = blocked,
                ["cached"] = false,
                ["attachments"] = message["attachments"]?.DeepClone(),
                ["to"] = message["to"]?.DeepClone(),
                ["cc"] = message["cc"]?.DeepClone(),
                ["reply_to"] = message["reply_to"]?.DeepClone(),
                ["message_id"] = message["message_id"]?.DeepClone(),
                ["in_reply_to"] = message["in_reply_to"]?.DeepClone(),
                ["references"] = new JsonArray([.. ((string?)message["references"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(id => (JsonNode)id)]),
                ["invitation"] = Invitation(mime, account, message),
                ["unsubscribe"] = UnsubscribeOf(mime, message),
                // Not asked of the one it would go to: a receipt their own sent mail asks for.
                ["receipt_requested"] = (string?)message["receipt_to"] is { Length: > 0 } receipt && (bool?)message["receipt_done"] != true
                    && !IdentitiesOf(call.Store, account).OfType<JsonObject>().Any(identity => Same(identity, Address(receipt))) ? new JsonObject
                {
                    ["to"] = Address(receipt),
                    ["off_domain"] = OffDomain(Address(receipt), message),
                    ["from"] = message["sender"]?.DeepClone(),
                } : null,
                ["security"] = security,
            };
        };
        ops["attachment"] = call =>
        {
            var index = (int)(call.Number("part_id") ?? throw new Fail("invalid", "The request has no part_id."));
            var parts = Mime(MessageOf(call)).BodyParts.ToList();
            if (index < 0 || index >= parts.Count || parts[index] is not MimePart part) throw new Fail("invalid", $"The message has no part {index}.");
            return new JsonObject { ["filename"] = part.FileName ?? $"part{index}", ["mime_type"] = part.ContentType.MimeType, ["data_base64"] = Decoded(part) };
        };
        ops["inline_parts"] = call => InlineParts(Mime(MessageOf(call)));
        ops["inline_remote_images"] = call =>
        {
            MessageOf(call);
            throw new Fail("network", "The servers of this message's pictures cannot be reached from here.");
        };
        ops["message_source"] = call =>
        {
            var raw = Raw(MessageOf(call));
            return new JsonObject { ["source"] = Encoding.UTF8.GetString(raw), ["truncated"] = false, ["bytes"] = raw.Length };
        };
        ops["message_export"] = call =>
        {
            var account = AccountOf(call);
            var folder = call.Need("folder");
            var messages = call.Numbers("uids").Select(uid => MessageAt(call.Store, (string)account["id"]!, folder, uid)).ToList();
            if (messages.Count == 0) throw new Fail("invalid", "There is no message to export.");
            var format = call.Need("format");
            var name = Safe(format == "eml" ? (string?)messages[0]["subject"] : folder.Split('/')[^1]);
            var data = new MemoryStream();
            switch (format)
            {
                case "eml" when messages.Count == 1:
                    data.Write(Raw(messages[0]));
                    return Exported(data, name + ".eml", 1, "message/rfc822");
                case "mbox":
                    foreach (var message in messages)
                    {
                        // mboxrd: a "From " line of the message is quoted with one more ">".
                        var text = Regex.Replace(Encoding.Latin1.GetString(Raw(message)), "^(>*From )", ">$1", RegexOptions.Multiline);
                        var date = DateTimeOffset.FromUnixTimeSeconds((long)message["timestamp"]!).UtcDateTime;
                        var sender = (string?)message["sender_email"] is { Length: > 0 } email ? email : "MAILER-DAEMON";
                        data.Write(Encoding.Latin1.GetBytes($"From {sender} {date.ToString("ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture)}\n{text.TrimEnd('\r', '\n')}\n\n"));
                    }
                    return Exported(data, name + ".mbox", messages.Count, "application/mbox");
                default:
                    throw new Fail("invalid", $"Mail cannot be exported as {format}{(format == "eml" ? " for more than one message" : "")}.");
            }
        };
        ops["print_html"] = call =>
        {
            var message = MessageOf(call);
            Unseal(call.Store, Mime(message), out var mime);
            var (html, blocked) = Shown(call, message, mime.HtmlBody);
            // The page is printed as it comes: its inline pictures go in as data: URIs, as the
            // reader puts them in (MailText.WithInlineParts), the longest Content-ID first.
            foreach (var (id, part) in InlineParts(mime).OrderByDescending(part => part.Key.Length))
                html = html?.Replace("cid:" + id, $"data:{(string)part!["mime_type"]!};base64,{(string)part["data_base64"]!}", StringComparison.Ordinal);
            var content = html is { Length: > 0 }
                ? Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase) is { Success: true } inner ? inner.Groups[1].Value : html
                : $"<pre style=\"white-space: pre-wrap\">{WebUtility.HtmlEncode(mime.TextBody)}</pre>";
            var rows = new StringBuilder();
            foreach (var (label, value) in new[] { ("From", mime.From.ToString()), ("To", mime.To.ToString()), ("Cc", mime.Cc.ToString()), ("Date", mime.Date.ToString("f", CultureInfo.InvariantCulture)) })
                if (value.Length > 0) rows.Append($"<tr><th align=\"left\">{label}</th><td>{WebUtility.HtmlEncode(value)}</td></tr>");
            var subject = WebUtility.HtmlEncode((string?)message["subject"]);
            return new JsonObject
            {
                ["html"] = $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{subject}</title></head><body><h1>{subject}</h1><table>{rows}</table><hr>{content}</body></html>",
                ["blocked_remote"] = blocked,
            };
        };
    }

    /// <summary>The HTML as shown: remote images left out unless the request allows them or the
    /// sender is on the account's remote-images list.</summary>
    static (string? Html, bool Blocked) Shown(Call call, JsonObject message, string? html)
    {
        var allowed = call.Flag("allow_remote") == true
            || RemoteSenders(call).Any(sender => (string?)sender == ((string?)message["sender_email"])?.ToLowerInvariant());
        if (allowed || html is null || !RemoteImage.IsMatch(html)) return (html, false);
        return (RemoteImage.Replace(html, ""), true);
    }

    /// <summary>The message's parts with a Content-ID, decoded: {content_id: InlinePart}.</summary>
    static JsonObject InlineParts(MimeMessage mime)
    {
        var parts = new JsonObject();
        foreach (var part in mime.BodyParts.OfType<MimePart>().Where(part => part.ContentId is { Length: > 0 }))
            parts[part.ContentId!] = new JsonObject { ["mime_type"] = part.ContentType.MimeType, ["data_base64"] = Decoded(part) };
        return parts;
    }

    static string Decoded(MimePart part)
    {
        using var data = new MemoryStream();
        part.Content?.DecodeTo(data);
        return Convert.ToBase64String(data.ToArray());
    }

    static JsonObject Exported(MemoryStream data, string filename, int count, string mimeType) =>
        new() { ["data_base64"] = Convert.ToBase64String(data.ToArray()), ["filename"] = filename, ["count"] = count, ["mime_type"] = mimeType };

    /// <summary>A file name from a subject or folder: characters no file name may hold become "_".</summary>
    static string Safe(string? name)
    {
        var safe = string.Concat((name ?? "").Select(letter => Path.GetInvalidFileNameChars().Contains(letter) || letter is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : letter)).Trim();
        return safe.Length == 0 ? "message" : safe;
    }

    /// <summary>The address in "Name &lt;a@b&gt;", "&lt;a@b&gt;", "mailto:a@b" or "a@b".</summary>
    static string Address(string text) =>
        MailboxAddress.TryParse(text.Replace("mailto:", "", StringComparison.OrdinalIgnoreCase), out var address) ? address.Address : text.Trim();

    static string Domain(string? address) => address?[(address.LastIndexOf('@') + 1)..].ToLowerInvariant() ?? "";

    /// <summary>Whether an address lies off the domain of the message's sender.</summary>
    static bool OffDomain(string address, JsonObject message) => Domain(address) != Domain((string?)message["sender_email"]);

    /// <summary>The List-Unsubscribe header as UnsubscribeRecord, or null when there is none.</summary>
    static JsonObject? UnsubscribeOf(MimeMessage mime, JsonObject message)
    {
        if (mime.Headers["List-Unsubscribe"] is not { Length: > 0 } header) return null;
        var (http, mailto, refused) = (new JsonArray(), new JsonArray(), new JsonArray());
        foreach (Match link in Regex.Matches(header, "<([^>]*)>"))
        {
            var url = link.Groups[1].Value.Trim();
            if (url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                var (to, query) = url[7..].IndexOf('?') is var mark and >= 0 ? (url[7..(7 + mark)], url[(8 + mark)..]) : (url[7..], "");
                var fields = query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => pair[0].ToLowerInvariant(), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1] : ""));
                mailto.Add(new JsonObject { ["to"] = Uri.UnescapeDataString(to), ["subject"] = fields.GetValueOrDefault("subject", ""), ["body"] = fields.GetValueOrDefault("body", "") });
            }
            else if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) http.Add((JsonNode)url);
            else refused.Add((JsonNode)url);
        }
        var destination = mailto.Count > 0 ? (string)mailto[0]!["to"]! : http.Count > 0 ? Uri.TryCreate((string)http[0]!, UriKind.Absolute, out var uri) ? "@" + uri.Host : "" : null;
        return new JsonObject
        {
            ["one_click"] = (mime.Headers["List-Unsubscribe-Post"] ?? "").Contains("List-Unsubscribe=One-Click", StringComparison.OrdinalIgnoreCase) && http.Count > 0,
            ["http"] = http,
            ["mailto"] = mailto,
            ["refused"] = refused,
            ["off_domain"] = destination is not null && OffDomain(destination, message),
            ["sender"] = message["sender_email"]?.DeepClone(),
        };
    }

    /// <summary>The message's first text/calendar part as InvitationRecord, or null when it has
    /// none: the event of the iCalendar text, with the account's own answer: the one given with
    /// invitation_respond, or else its PARTSTAT among the attendees.
    /// part_id is the part's index in BodyParts, as attachment reads it.</summary>
    public static JsonObject? Invitation(MimeMessage mime, JsonObject account, JsonObject message)
    {
        var parts = mime.BodyParts.ToList();
        var index = parts.FindIndex(part => part is TextPart text && text.ContentType.IsMimeType("text", "calendar"));
        if (index < 0) return null;
        // Folded lines are joined; each line is NAME;PARAM=VALUE;...:VALUE.
        var lines = Regex.Replace(((TextPart)parts[index]).Text, @"\r?\n[ \t]", "").Split('\n').Select(line => line.TrimEnd('\r'));
        var method = "PUBLISH";
        var inEvent = false;
        var found = new List<(string Name, Dictionary<string, string> Parameters, string Value)>();
        foreach (var line in lines)
        {
            var match = Regex.Match(line, @"^([A-Za-z-]+)((?:;[^:;=]+=(?:""[^""]*""|[^:;]*))*):(.*)$");
            if (!match.Success) continue;
            var name = match.Groups[1].Value.ToUpperInvariant();
            var value = match.Groups[3].Value;
            if (name == "BEGIN" && value == "VEVENT") inEvent = true;
            else if (name == "END" && value == "VEVENT") break;
            else if (name == "METHOD") method = value.ToUpperInvariant();
            else if (inEvent)
                found.Add((name, match.Groups[2].Value.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => pair[0].ToUpperInvariant(), pair => pair[1].Trim('"')), value));
        }
        string? Text(string name) => found.FirstOrDefault(entry => entry.Name == name).Value is { } text
            ? text.Replace("\\n", "\n").Replace("\\N", "\n").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\") : null;
        JsonObject Person((string Name, Dictionary<string, string> Parameters, string Value) entry) => new()
        {
            ["email"] = Address(entry.Value),
            ["name"] = entry.Parameters.GetValueOrDefault("CN", ""),
            ["partstat"] = entry.Parameters.GetValueOrDefault("PARTSTAT", "NEEDS-ACTION"),
            ["role"] = entry.Parameters.GetValueOrDefault("ROLE", "REQ-PARTICIPANT"),
            ["rsvp"] = entry.Parameters.GetValueOrDefault("RSVP", "").Equals("TRUE", StringComparison.OrdinalIgnoreCase),
        };
        var start = found.FirstOrDefault(entry => entry.Name == "DTSTART");
        var end = found.FirstOrDefault(entry => entry.Name == "DTEND");
        var allDay = start.Value is { Length: 8 };
        var attendees = new JsonArray([.. found.Where(entry => entry.Name == "ATTENDEE").Select(entry => (JsonNode)Person(entry))]);
        var own = attendees.OfType<JsonObject>().FirstOrDefault(person => string.Equals((string?)person["email"], (string?)account["email"], StringComparison.OrdinalIgnoreCase));
        var organizer = found.FirstOrDefault(entry => entry.Name == "ORGANIZER") is { Value: not null } who ? Person(who) : null;
        var rule = Text("RRULE");
        var yours = message["invitation_answer"]?.DeepClone() ?? own?["partstat"]?.DeepClone();
        var invitation = new JsonObject
        {
            ["uid"] = Text("UID") ?? "",
            ["method"] = method,
            ["summary"] = Text("SUMMARY") ?? "",
            ["all_day"] = allDay,
            ["floating"] = start.Value is { } floating && !floating.EndsWith('Z') && !start.Parameters.ContainsKey("TZID") && !allDay,
            ["sequence"] = long.TryParse(Text("SEQUENCE"), out var sequence) ? sequence : 0,
            ["cancelled"] = method == "CANCEL" || Text("STATUS") == "CANCELLED",
            ["part_id"] = index,
            ["description"] = Text("DESCRIPTION"),
            ["location"] = Text("LOCATION"),
            ["organizer"] = organizer is null ? null : new JsonObject { ["email"] = organizer["email"]!.DeepClone(), ["name"] = organizer["name"]!.DeepClone() },
            ["organizer_off_domain"] = organizer is not null && OffDomain((string)organizer["email"]!, message),
            ["sender"] = message["sender_email"]?.DeepClone(),
            ["starts_at"] = When(start.Value),
            ["ends_at"] = When(end.Value),
            ["starts_at_text"] = WhenText(start.Value, allDay),
            ["ends_at_text"] = WhenText(end.Value, allDay),
            ["timezone"] = start.Parameters?.GetValueOrDefault("TZID"),
            ["recurrence"] = rule is null ? null : new JsonObject
            {
                ["text"] = Regex.Match(rule, "FREQ=([A-Z]+)") is { Success: true } every ? "Repeats " + every.Groups[1].Value.ToLowerInvariant() : "Repeats",
                ["rule"] = rule,
            },
            ["attendees"] = attendees,
            ["your_partstat"] = yours,
            // A REPLY tells what its attendee answered; anything else, what this account would.
            ["reply_from"] = method == "REPLY" && attendees.FirstOrDefault() is JsonObject replied ? new JsonObject
            {
                ["email"] = replied["email"]!.DeepClone(), ["name"] = replied["name"]!.DeepClone(),
                ["partstat"] = replied["partstat"]!.DeepClone(), ["comment"] = Text("COMMENT") ?? "",
            } : new JsonObject
            {
                ["email"] = account["email"]?.DeepClone(), ["name"] = account["name"]?.DeepClone(),
                ["partstat"] = yours?.DeepClone() ?? "NEEDS-ACTION", ["comment"] = "",
            },
        };
        return invitation;
    }

    static readonly string[] CalendarTimes = ["yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmmss", "yyyyMMdd"];

    /// <summary>An iCalendar date or time as Unix seconds (a time without zone read as UTC).</summary>
    static long? When(string? value) =>
        DateTime.TryParseExact(value, CalendarTimes, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero).ToUnixTimeSeconds() : null;

    static string? WhenText(string? value, bool allDay) => When(value) is { } seconds
        ? DateTimeOffset.FromUnixTimeSeconds(seconds).ToString(allDay ? "dddd d MMMM yyyy" : "dddd d MMMM yyyy HH:mm", CultureInfo.InvariantCulture)
        : null;
}
