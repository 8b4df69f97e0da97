// The stand-in for the mail engine nail_core: the answers a message asks for: an
// invitation's reply to its organiser, an unsubscribe by mail, a read receipt. Each one that is
// sent is queued in the outbox (Queue) and goes out by itself (SendDue).
//
// Kept on the message: invitation_answer (the PARTSTAT last answered, which body reports as
// your_partstat) and receipt_done (its receipt went or was declined: body asks for none).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;

namespace NailCore;

public static partial class Engine
{
    static void AnswerOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["invitation_respond"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var calendar = Mime(message).BodyParts.OfType<TextPart>().FirstOrDefault(part => part.ContentType.IsMimeType("text", "calendar"))?.Text
                ?? throw new Fail("invalid", "The message holds no invitation.");
            calendar = calendar.Replace("\r\n ", "").Replace("\n ", "");
            var organiser = Regex.Match(calendar, @"^ORGANIZER[^\r\n]*?mailto:([^\s;]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[1].Value;
            var response = call.Need("response");
            var word = response switch { "accepted" => "Accepted", "declined" => "Declined", _ => "Tentative" };
            // The answer is kept whether or not the organiser is told, as the card shows it either way.
            message["invitation_answer"] = word.ToUpperInvariant();
            call.Store.Save();
            if (call.Flag("send_reply") != true) return Answered(false, organiser, null);
            string Field(string name) => Regex.Match(calendar, $@"^{name}(;[^:\r\n]*)?:([^\r\n]*)", RegexOptions.Multiline).Groups[2].Value;
            var reply = string.Join("\r\n", "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//Nail stand-in//EN", "METHOD:REPLY", "BEGIN:VEVENT",
                "UID:" + Field("UID"), $"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}", "ORGANIZER:mailto:" + organiser,
                $"ATTENDEE;PARTSTAT={word.ToUpperInvariant()}:mailto:{(string)account["email"]!}", "SUMMARY:" + Field("SUMMARY"),
                // RFC 5545 TEXT: backslash, semicolon, comma and line breaks escaped.
                call.Text("comment") is { Length: > 0 } comment ? "COMMENT:" + comment.ReplaceLineEndings("\n").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n") : "", "END:VEVENT", "END:VCALENDAR").Replace("\r\n\r\n", "\r\n");
            var ics = new JsonObject
            {
                ["filename"] = "reply.ics", ["mime_type"] = "text/calendar; method=REPLY",
                ["data_base64"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(reply)), ["is_inline"] = false,
            };
            var id = (string)message["message_id"]!;
            var draft = Draft([Person(organiser)], [], $"{word}: {Field("SUMMARY")}", $"{(string)account["email"]!} has {(word == "Tentative" ? "tentatively accepted" : word.ToLowerInvariant())} this invitation.\n{call.Text("comment")}", [ics], id, [(JsonNode)id]);
            return Answered(true, organiser, (long)Queue(call.Store, (string)account["id"]!, "send", draft, Call.Now)["id"]!);
        };
        ops["unsubscribe"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var links = UnsubscribeOf(Mime(message), message);
            if (links?["mailto"]!.AsArray().FirstOrDefault() is JsonObject mailto)
            {
                string Asked(string field) => (string)mailto[field]! is { Length: > 0 } text ? text : "unsubscribe";
                var draft = Draft([Person((string)mailto["to"]!)], [], Asked("subject"), Asked("body"), [], null, []);
                var entry = Queue(call.Store, (string)account["id"]!, "send", draft, Call.Now);
                return new JsonObject { ["method"] = "mailto", ["done"] = true, ["queued_id"] = (long)entry["id"]!, ["open_url"] = "" };
            }
            // A web page is not fetched from here: the app opens it.
            if (links?["http"]!.AsArray().FirstOrDefault() is { } page)
                return new JsonObject { ["method"] = "browser", ["done"] = false, ["queued_id"] = null, ["open_url"] = (string)page! };
            throw new Fail("invalid", "The message has no List-Unsubscribe address.");
        };
        ops["receipt_send"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var to = MailboxAddress.TryParse((string?)message["receipt_to"] ?? "", out var box) ? box.Address
                : throw new Fail("invalid", "The message asks for no read receipt.");
            var offDomain = OffDomain(to, message);
            // Sent without a person asking only when the setting allows it and it goes to the sender's own domain.
            var because = call.Flag("automatic") != true ? null
                : (string?)call.Store.Object("settings")["read_receipts"] == "never" ? "never" : offDomain ? "off_domain" : null;
            var answer = new JsonObject { ["queued_id"] = null, ["to"] = to, ["off_domain"] = offDomain, ["suppressed"] = because is not null, ["suppressed_because"] = because };
            // Sent, or declined by the setting: either way the message asks no more. Off the domain it
            // waits for a person.
            if (because != "off_domain") message["receipt_done"] = true;
            if (because is not null)
            {
                call.Store.Save();
                return answer;
            }
            var id = (string)message["message_id"]!;
            var subject = (string)message["subject"]!;
            var draft = Draft([Person(to)], [], "Read: " + subject, $"Your message to {(string)account["email"]!} with the subject \"{subject}\" was read on {DateTimeOffset.UtcNow:ddd d MMM yyyy HH:mm} UTC.", [], id, [(JsonNode)id]);
            answer["queued_id"] = (long)Queue(call.Store, (string)account["id"]!, "send", draft, Call.Now)["id"]!;
            return answer;
        };
    }

    static JsonObject Answered(bool sent, string to, long? queuedId) => new() { ["sent"] = sent, ["to"] = to, ["queued_id"] = queuedId };
}
