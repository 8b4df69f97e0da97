// The stand-in for the mail engine nail_core: writing and sending. There is no SMTP
// server: a due send is written with MimeKit, filed in the account's Sent mailbox and delivered
// into the INBOX of every stored account it is addressed to.
//
// Store layout (each area keyed by account id, so remove_account takes it along):
//   outbox: {account_id: [OutboxItem fields + draft (DraftRecord) + cancelled, and sealed: a signed
//     or encrypted send as send wrote it (base64)]}
//   drafts: {account_id: [StoredDraft]}
//   identities: {account_id: [IdentityRecord]}, the account's own address first
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;

namespace NailCore;

public static partial class Engine
{
    /// <summary>How long a send waits before it may go, so that it can be taken back.</summary>
    const long UndoSeconds = 5;

    /// <summary>The largest message the stand-in sends: its own limit, as no server sets one here.</summary>
    const long SizeLimit = 25L * 1024 * 1024;

    /// <summary>Words that promise an attachment.</summary>
    static readonly Regex Mentions = new(@"\b(attach(ed|ment|ments|ing)?|enclosed)\b", RegexOptions.IgnoreCase);

    static void WritingOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["reply_draft"] = call =>
        {
            var account = AccountOf(call);
            var message = MessageOf(call);
            var to = new JsonArray();
            var cc = new JsonArray();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { (string)account["email"]! };
            Join(to, AnswerTo(message), seen);
            if (call.Flag("all") == true)
            {
                Join(to, message["to"], seen);
                Join(cc, message["cc"], seen);
            }
            var id = (string)message["message_id"]!;
            var when = DateTimeOffset.FromUnixTimeSeconds((long)message["timestamp"]!);
            var quoted = string.Join("\n", (TextOf(message) ?? "").ReplaceLineEndings("\n").TrimEnd().Split('\n').Select(line => "> " + line));
            var references = new JsonArray([.. ((string?)message["references"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Append(id).Select(one => (JsonNode)one)]);
            return Draft(to, cc, Prefixed("Re:", (string)message["subject"]!), $"\n\nOn {when:ddd d MMM yyyy HH:mm}, {(string)message["sender"]!} wrote:\n{quoted}\n", [], id, references);
        };
        ops["forward_draft"] = call =>
        {
            var message = MessageOf(call);
            var attachments = new JsonArray();
            if (call.Flag("include_attachments") != false)
                foreach (var part in Mime(message).Attachments.OfType<MimePart>())
                    attachments.Add(new JsonObject
                    {
                        ["filename"] = part.FileName ?? "attachment", ["mime_type"] = part.ContentType.MimeType,
                        ["data_base64"] = Decoded(part), ["content_id"] = part.ContentId, ["is_inline"] = false,
                    });
            var to = string.Join(", ", (message["to"] as JsonArray ?? []).Select(person => (string?)person?["email"]));
            var subject = (string)message["subject"]!;
            var header = $"\n\n---------- Forwarded message ----------\nFrom: {(string)message["sender"]!} <{(string)message["sender_email"]!}>\n"
                + $"Date: {DateTimeOffset.FromUnixTimeSeconds((long)message["timestamp"]!):ddd d MMM yyyy HH:mm}\nSubject: {subject}\nTo: {to}\n\n";
            return Draft([], [], Prefixed("Fwd:", subject), header + TextOf(message), attachments, null, []);
        };
        ops["draft_check"] = call =>
        {
            var account = AccountOf(call);
            var draft = DraftOf(call);
            var groups = Expand(call.Store, draft);
            var people = Recipients(draft).Select(person => (string?)person["email"] ?? "").ToList();
            using var size = new MemoryStream();
            Compose(call.Store, account, draft).WriteTo(size);
            var attachments = (draft["attachments"] as JsonArray)?.Count ?? 0;
            var words = (string?)draft["text"] + " " + Regex.Replace((string?)draft["html"] ?? "", "<blockquote.*?</blockquote>|<[^>]*>", " ", RegexOptions.Singleline);
            var unquoted = string.Join("\n", words.Split('\n').Where(line => !line.StartsWith('>')));
            return new JsonObject
            {
                ["recipients"] = people.Count,
                ["invalid_recipients"] = new JsonArray([.. people.Where(email => !Valid(email)).Select(email => (JsonNode)email)]),
                ["size_bytes"] = size.Length,
                ["limit_bytes"] = SizeLimit,
                ["over_limit"] = size.Length > SizeLimit,
                ["missing_attachment"] = attachments == 0 && Mentions.IsMatch(unquoted),
                ["empty_subject"] = string.IsNullOrWhiteSpace((string?)draft["subject"]),
                ["empty_body"] = string.IsNullOrWhiteSpace(words),
                ["attachments"] = attachments,
                ["group_expansions"] = groups,
                // Encrypting asks for a key for every recipient: those without one are named.
                ["missing_keys"] = (bool?)draft["security"]?["encrypt"] == true ? Ops["key_for_recipients"](new Call(call.Store, new JsonObject
                    { ["emails"] = new JsonArray([.. people.Select(email => (JsonNode)email)]) }))!["missing"]!.DeepClone() : null,
            };
        };
        ops["send"] = call =>
        {
            var account = AccountOf(call);
            var draft = DraftOf(call);
            Expand(call.Store, draft);
            var people = Recipients(draft).Select(person => (string?)person["email"] ?? "").ToList();
            if (people.Count == 0) throw new Fail("send", "The message has no recipient.");
            if (people.FirstOrDefault(email => !Valid(email)) is { } wrong) throw new Fail("send", $"\"{wrong}\" is not an email address.");
            // Signed and encrypted now, so that a locked key or a recipient without a key is refused
            // here, while the message is still open; the sealed message is what goes.
            var written = (bool?)draft["security"]?["sign"] == true || (bool?)draft["security"]?["encrypt"] == true
                ? Seal(call.Store, account, draft, Compose(call.Store, account, draft)) : null;
            var entry = Queue(call.Store, (string)account["id"]!, "send", draft, call.Number("send_at") ?? Call.Now + UndoSeconds);
            if (written is not null)
            {
                using var source = new MemoryStream();
                written.WriteTo(source);
                entry["sealed"] = Convert.ToBase64String(source.ToArray());
                call.Store.Save();
            }
            return new JsonObject { ["queued"] = true, ["id"] = (long)entry["id"]!, ["not_before"] = (long)entry["not_before"]! };
        };
        ops["flush_actions"] = call =>
        {
            var account = AccountOf(call);
            var (due, completed) = SendDue(call.Store, account);
            call.Store.Save();
            return new JsonObject
            {
                ["account_id"] = (string)account["id"]!, ["attempted"] = due, ["completed"] = completed,
                ["failed"] = due - completed, ["pending"] = OutboxOf(call.Store, (string)account["id"]!).OfType<JsonObject>().Count(Waiting),
            };
        };
        ops["outbox_list"] = call => new JsonArray([.. OutboxOf(call.Store, (string)AccountOf(call)["id"]!).OfType<JsonObject>()
            .Where(entry => (bool?)entry["cancelled"] != true).Select(entry =>
            {
                var item = (JsonObject)entry.DeepClone();
                item.Remove("draft");
                item.Remove("sealed");
                return (JsonNode)item;
            })]);
        ops["outbox_cancel"] = call =>
        {
            if (EntryOf(call) is not { } entry) return false;
            var waiting = Waiting(entry);
            entry["cancelled"] = true;
            call.Store.Save();
            return waiting;
        };
        ops["outbox_restore"] = call =>
        {
            if (EntryOf(call) is not { } entry) return null;
            var accountId = (string)entry["account_id"]!;
            OutboxOf(call.Store, accountId).Remove(entry);
            return StoreDraft(call.Store, accountId, null, (JsonObject)entry["draft"]!);
        };
        ops["save_draft"] = call =>
        {
            var account = AccountOf(call);
            var id = (string)account["id"]!;
            var draft = DraftOf(call);
            var folder = RolePath(call.Store, id, "Drafts");
            // The same draft is the one with the same subject, answering the same message.
            var key = (string?)draft["subject"] + "\n" + (string?)draft["in_reply_to"];
            var mail = MailIn(call.Store, id, folder);
            var earlier = mail.OfType<JsonObject>().LastOrDefault(message => (string?)message["draft_key"] == key);
            if (earlier is not null) mail.Remove(earlier);
            var filed = File(call.Store, id, folder, Compose(call.Store, account, draft), seen: true);
            filed["draft_key"] = key;
            call.Store.Save();
            return new JsonObject { ["folder"] = folder, ["uid"] = (long)filed["uid"]!, ["replaced"] = earlier is not null, ["queued"] = false };
        };
        ops["draft_save"] = call => StoreDraft(call.Store, (string)AccountOf(call)["id"]!, call.Text("draft_id"), DraftOf(call));
        ops["draft_list"] = call => new JsonArray([.. DraftsOf(call.Store, (string)AccountOf(call)["id"]!).OfType<JsonObject>()
            .OrderByDescending(stored => (long)stored["updated_at"]!).Select(stored => (JsonNode)new JsonObject
            {
                ["draft_id"] = (string)stored["draft_id"]!, ["account_id"] = (string)stored["account_id"]!,
                ["subject"] = (string?)stored["draft"]!["subject"] ?? "", ["to"] = stored["draft"]!["to"]?.DeepClone() ?? new JsonArray(),
                ["updated_at"] = (long)stored["updated_at"]!, ["has_attachments"] = stored["draft"]!["attachments"] is JsonArray { Count: > 0 },
            })]);
        ops["draft_load"] = call => FindDraft(call)?.DeepClone();
        ops["draft_delete"] = call =>
        {
            var stored = FindDraft(call) ?? throw new Fail("invalid", $"There is no draft {call.Text("draft_id")}.");
            DraftsOf(call.Store, (string)stored["account_id"]!).Remove(stored);
            call.Store.Save();
            return null;
        };
        ops["identity_list"] = call => IdentitiesOf(call.Store, AccountOf(call)).DeepClone();
        ops["identity_add"] = call =>
        {
            var account = AccountOf(call);
            var identity = (JsonObject)(call.Object("identity") ?? throw new Fail("invalid", "The request has no identity.")).DeepClone();
            identity["id"] = call.Store.NewId("identity");
            identity["account_id"] = (string)account["id"]!;
            IdentitiesOf(call.Store, account).Add(identity);
            return KeepIdentity(call.Store, account, identity);
        };
        ops["identity_update"] = call =>
        {
            var account = AccountOf(call);
            var changed = call.Object("identity") ?? throw new Fail("invalid", "The request has no identity.");
            var identity = ById(IdentitiesOf(call.Store, account), (string?)changed["id"] ?? "", "identity");
            // The identity sent is the whole of it: a field it leaves out (null in the app) is cleared.
            foreach (var field in identity.Select(pair => pair.Key).Where(field => field is not ("id" or "account_id")).ToList()) identity.Remove(field);
            foreach (var (field, value) in changed.ToList()) if (field is not ("id" or "account_id")) identity[field] = value?.DeepClone();
            return KeepIdentity(call.Store, account, identity);
        };
        ops["identity_remove"] = call =>
        {
            var all = IdentitiesOf(call.Store, AccountOf(call));
            if (all.OfType<JsonObject>().FirstOrDefault(one => (string?)one["id"] == call.Text("identity_id")) is not { } gone) return false;
            all.Remove(gone);
            if ((bool?)gone["is_default"] == true && all.FirstOrDefault() is JsonObject next) next["is_default"] = true;
            call.Store.Save();
            return true;
        };
        ops["contacts_suggest"] = call =>
        {
            var prefix = call.Text("prefix") ?? "";
            bool Fits(string? email, string? name) => (email ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                || (name ?? "").Split(' ').Any(word => word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            var found = new List<JsonObject>();
            foreach (var contact in Contacts(call.Store))
                foreach (var email in Emails(contact))
                    if (Fits(email, (string?)contact["display_name"]) && !found.Any(one => Same(one, email)))
                        found.Add(new JsonObject
                        {
                            ["email"] = email, ["display_name"] = (string?)contact["display_name"] ?? "", ["last_seen"] = 0, ["times_seen"] = 0,
                            ["source"] = "contact", ["contact_id"] = (string?)contact["id"],
                        });
            var seen = new List<JsonObject>();
            var mail = call.Store.Object("mail").Select(account => account.Value).OfType<JsonObject>().SelectMany(folders => folders.Select(folder => folder.Value)).OfType<JsonArray>();
            foreach (var message in mail.SelectMany(messages => messages).OfType<JsonObject>())
            {
                var people = new[] { "to", "cc" }.SelectMany(field => message[field] as JsonArray ?? []).OfType<JsonObject>()
                    .Append(Person((string)message["sender_email"]!, (string)message["sender"]!));
                foreach (var person in people.Where(person => Fits((string?)person["email"], (string?)person["name"])))
                {
                    if (found.Any(one => Same(one, (string?)person["email"]))) continue;
                    var known = seen.FirstOrDefault(one => Same(one, (string?)person["email"]));
                    if (known is null) seen.Add(known = new JsonObject { ["email"] = (string?)person["email"], ["display_name"] = (string?)person["name"] ?? "", ["last_seen"] = 0L, ["times_seen"] = 0L });
                    known["last_seen"] = Math.Max((long)known["last_seen"]!, (long)message["timestamp"]!);
                    known["times_seen"] = (long)known["times_seen"]! + 1;
                }
            }
            return new JsonArray([.. found.Concat(seen.OrderByDescending(one => (long)one["times_seen"]!)).Take((int)(call.Number("limit") ?? 10))]);
        };
        AnswerOps(ops);
    }

    /// <summary>Queues an outgoing mail (kind "send", or what the caller names) as an outbox entry of
    /// the account, carried out by itself (SendDue) from notBefore on; returns the entry.
    /// Rules, invitations, unsubscribe and receipts queue their mail through it.</summary>
    public static JsonObject Queue(Store store, string accountId, string kind, JsonObject draft, long notBefore)
    {
        var entry = new JsonObject
        {
            ["id"] = long.Parse(store.NewId("")), ["account_id"] = accountId, ["kind"] = kind, ["queued_at"] = Call.Now,
            ["not_before"] = notBefore, ["attempts"] = 0L, ["last_error"] = "", ["failed"] = false,
            ["subject"] = (string?)draft["subject"] ?? "", ["to"] = new JsonArray([.. Recipients(draft).Select(person => (JsonNode)(string)person["email"]!)]),
            ["folder"] = "", ["uid"] = null, ["draft"] = draft.DeepClone(),
        };
        OutboxOf(store, accountId).Add(entry);
        store.Save();
        return entry;
    }

    /// <summary>A DraftRecord, for the mail the stand-in writes itself.</summary>
    public static JsonObject Draft(JsonArray to, JsonArray cc, string subject, string text, JsonArray attachments, string? inReplyTo, JsonArray references) => new()
    {
        ["to"] = to, ["cc"] = cc, ["bcc"] = new JsonArray(), ["subject"] = subject, ["text"] = text, ["html"] = null,
        ["attachments"] = attachments, ["in_reply_to"] = inReplyTo, ["references"] = references,
        ["reply_to"] = new JsonArray(), ["priority"] = "normal", ["request_receipt"] = false,
    };

    /// <summary>The message's text body, or else its HTML body as text (mail formatted in the
    /// compose window goes HTML only).</summary>
    static string? TextOf(JsonObject message) =>
        (string?)message["text"] ?? ((string?)message["html"] is { } html ? Flattened(html) : null);

    /// <summary>HTML as plain text: what is never shown left out, the markup gone, a line break
    /// at each break and block.</summary>
    static string Flattened(string html)
    {
        var text = Regex.Replace(html, @"<(head|style|script)\b.*?</\1\s*>|<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(Regex.Replace(text, @"\s+", " "), @"<(br|/?(p|div|li|tr|h[1-6]|blockquote|ul|ol|table))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
        return Regex.Replace(Regex.Replace(text, @" *\n *", "\n"), @"\n{3,}", "\n\n").Trim();
    }

    public static JsonObject Person(string email, string name = "") => new() { ["email"] = email, ["name"] = name };

    /// <summary>Who an answer to the message goes to: its Reply-To, or else its sender.</summary>
    static JsonArray AnswerTo(JsonObject message) => message["reply_to"] is JsonArray { Count: > 0 } replyTo
        ? (JsonArray)replyTo.DeepClone() : [Person((string)message["sender_email"]!, (string)message["sender"]!)];

    static JsonObject DraftOf(Call call) => call.Object("draft") ?? throw new Fail("invalid", "The request has no draft.");

    static IEnumerable<JsonObject> Recipients(JsonObject draft) =>
        new[] { "to", "cc", "bcc" }.SelectMany(field => draft[field] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>Puts each contact group a recipient field names (the group's name written where an
    /// address goes) in as its members' addresses; returns the groups so expanded (GroupExpansion).</summary>
    static JsonArray Expand(Store store, JsonObject draft)
    {
        var expanded = new JsonArray();
        foreach (var field in new[] { "to", "cc", "bcc" })
            foreach (var named in (draft[field] as JsonArray ?? []).OfType<JsonObject>().ToList())
            {
                if (Groups(store).FirstOrDefault(group => (bool?)group["deleted"] != true
                    && string.Equals(((string?)group["name"])?.Trim(), ((string?)named["email"])?.Trim(), StringComparison.OrdinalIgnoreCase)) is not { } group) continue;
                var members = (group["members"] as JsonArray ?? []).Select(id => Contacts(store).FirstOrDefault(contact => (string?)contact["id"] == (string?)id))
                    .Select(contact => (contact?["emails"] as JsonArray ?? []).OfType<JsonObject>().OrderByDescending(email => (bool?)email["primary"] == true)
                        .Select(email => Person((string?)email["address"] ?? "", (string?)contact!["display_name"] ?? "")).FirstOrDefault()).OfType<JsonObject>().ToList();
                var list = (JsonArray)draft[field]!;
                var at = list.IndexOf(named);
                list.Remove(named);
                // In the group's place, each once.
                var seen = Recipients(draft).Select(person => (string?)person["email"] ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var member in members.Where(member => seen.Add((string)member["email"]!))) list.Insert(at++, member.DeepClone());
                expanded.Add(new JsonObject
                {
                    ["field"] = field, ["group_id"] = (string?)group["id"], ["name"] = (string?)group["name"], ["members"] = members.Count,
                    ["addresses"] = new JsonArray([.. members.Select(person => (JsonNode)(string)person["email"]!)]),
                });
            }
        return expanded;
    }

    /// <summary>Whether the text is one plain address with a dotted domain.</summary>
    static bool Valid(string email) =>
        MailboxAddress.TryParse(email, out var box) && box.Address == email.Trim() && box.LocalPart.Length > 0 && box.Domain.Contains('.');

    static bool Same(JsonObject one, string? email) => string.Equals((string?)one["email"], email, StringComparison.OrdinalIgnoreCase);

    /// <summary>Adds the people to a recipient list, once each and never one already seen.</summary>
    static void Join(JsonArray list, JsonNode? people, HashSet<string> seen)
    {
        foreach (var person in (people as JsonArray ?? []).OfType<JsonObject>())
            if (seen.Add((string?)person["email"] ?? "")) list.Add(person.DeepClone());
    }

    static string Prefixed(string prefix, string subject) =>
        subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? subject : prefix + " " + subject;

    static JsonArray OutboxOf(Store store, string accountId) => store.Array("outbox", accountId);

    /// <summary>Neither cancelled nor failed: it still goes once due.</summary>
    static bool Waiting(JsonObject entry) => (bool?)entry["cancelled"] != true && (bool?)entry["failed"] != true;

    static JsonObject? EntryOf(Call call) =>
        OutboxOf(call.Store, (string)AccountOf(call)["id"]!).OfType<JsonObject>().FirstOrDefault(entry => (long)entry["id"]! == call.Number("id"));

    static JsonArray DraftsOf(Store store, string accountId) => store.Array("drafts", accountId);

    static JsonObject? FindDraft(Call call) =>
        DraftsOf(call.Store, (string)AccountOf(call)["id"]!).OfType<JsonObject>().FirstOrDefault(stored => (string?)stored["draft_id"] == call.Text("draft_id"));

    /// <summary>Keeps a local draft under its id (a new one when it has none) and returns it as StoredDraft.</summary>
    static JsonObject StoreDraft(Store store, string accountId, string? draftId, JsonObject draft)
    {
        var drafts = DraftsOf(store, accountId);
        draftId = draftId is { Length: > 0 } ? draftId : store.NewId("draft");
        if (drafts.OfType<JsonObject>().FirstOrDefault(stored => (string?)stored["draft_id"] == draftId) is { } earlier) drafts.Remove(earlier);
        var kept = new JsonObject { ["draft_id"] = draftId, ["account_id"] = accountId, ["updated_at"] = Call.Now, ["draft"] = draft.DeepClone() };
        drafts.Add(kept);
        store.Save();
        return (JsonObject)kept.DeepClone();
    }

    /// <summary>The account's identities; the account's own address is the first, kept under a fixed id.</summary>
    static JsonArray IdentitiesOf(Store store, JsonObject account)
    {
        var id = (string)account["id"]!;
        return store.Object("identities")[id] as JsonArray ?? (JsonArray)(store.Object("identities")[id] = new JsonArray(new JsonObject
        {
            ["id"] = id + ":own", ["account_id"] = id, ["email"] = (string?)account["email"], ["display_name"] = (string?)account["name"] ?? "", ["is_default"] = true,
        }));
    }

    /// <summary>Stores a changed identity: the default one is the only default.</summary>
    static JsonObject KeepIdentity(Store store, JsonObject account, JsonObject identity)
    {
        if ((bool?)identity["is_default"] == true)
            foreach (var other in IdentitiesOf(store, account).OfType<JsonObject>()) other["is_default"] = other == identity;
        store.Save();
        return (JsonObject)identity.DeepClone();
    }

    /// <summary>The draft written as a MIME message from the account, or the draft's identity.</summary>
    static MimeMessage Compose(Store store, JsonObject account, JsonObject draft)
    {
        var identity = (store.Object("identities")[(string)account["id"]!] as JsonArray ?? []).OfType<JsonObject>()
            .FirstOrDefault(one => (string?)one["id"] == (string?)draft["identity_id"]);
        var email = (string?)identity?["email"] ?? (string)account["email"]!;
        var mime = new MimeMessage { Subject = (string?)draft["subject"] ?? "", Date = DateTimeOffset.UtcNow, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId(email.Split('@')[^1]) };
        mime.From.Add(new MailboxAddress((string?)identity?["display_name"] ?? (string?)account["name"] ?? "", email));
        foreach (var (field, list) in new[] { ("to", mime.To), ("cc", mime.Cc), ("bcc", mime.Bcc), ("reply_to", mime.ReplyTo) })
            foreach (var person in (draft[field] as JsonArray ?? []).OfType<JsonObject>())
                if (MailboxAddress.TryParse((string?)person["email"] ?? "", out var box)) list.Add(new MailboxAddress((string?)person["name"] ?? "", box.Address));
        if ((string?)draft["in_reply_to"] is { Length: > 0 } parent) mime.InReplyTo = parent.Trim('<', '>');
        foreach (var reference in (draft["references"] as JsonArray ?? []).Select(one => (string?)one))
            if (reference is { Length: > 0 }) mime.References.Add(reference.Trim('<', '>'));
        if ((string?)draft["priority"] is "high" or "low") mime.Importance = (string?)draft["priority"] == "high" ? MessageImportance.High : MessageImportance.Low;
        if ((bool?)draft["request_receipt"] == true) mime.Headers[HeaderId.DispositionNotificationTo] = email;
        if (mime.ReplyTo.Count == 0 && MailboxAddress.TryParse((string?)identity?["reply_to"] ?? "", out var replies)) mime.ReplyTo.Add(replies);
        // The compose window leaves its own signature out of the body: it goes under the text, and
        // into the HTML above the quote, unless the text already holds it.
        var (signature, markup) = Signature(account, identity);
        var text = (string?)draft["text"] is { Length: > 0 } written ? written : null;
        if (text is not null && signature is not null && !text.ReplaceLineEndings("\n").Contains("-- \n" + signature)) text = text.TrimEnd() + "\n\n-- \n" + signature + "\n";
        var html = (string?)draft["html"];
        if (html is { Length: > 0 } && markup is not null)
            html = html.Insert(html.IndexOf("<blockquote", StringComparison.OrdinalIgnoreCase) is >= 0 and var quote ? quote : html.Length, $"<div class=\"nail-signature\">--&nbsp;<br>{markup}</div>");
        var body = new BodyBuilder { TextBody = text, HtmlBody = html };
        foreach (var file in (draft["attachments"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var data = Convert.FromBase64String((string?)file["data_base64"] ?? "");
            var name = (string?)file["filename"] ?? "attachment";
            var type = ContentType.Parse((string?)file["mime_type"] ?? "application/octet-stream");
            var part = (bool?)file["is_inline"] == true ? body.LinkedResources.Add(name, data, type) : body.Attachments.Add(name, data, type);
            if ((string?)file["content_id"] is { Length: > 0 } contentId) part.ContentId = contentId;
        }
        mime.Body = body.ToMessageBody();
        return mime;
    }

    /// <summary>The identity's signature as text and as HTML, as the compose window words it: its own,
    /// or the account's for the default identity; null where there is none.</summary>
    static (string? Text, string? Html) Signature(JsonObject account, JsonObject? identity)
    {
        static string? Kept(JsonNode? value) => (string?)value is { } text && text.Trim().Length > 0 ? text.ReplaceLineEndings("\n").TrimEnd() : null;
        var borrowed = (bool?)identity?["is_default"] == true ? Kept(account["signature"]) : null;
        // An HTML signature alone gives the text its flattened form (as the identity section says).
        var text = Kept(identity?["signature_text"]) ?? (identity?["signature_html"] is null ? borrowed
            : Kept(identity["signature_html"]) is { } only ? Kept(Flattened(only)) : null);
        var html = Kept(identity?["signature_html"])?.Trim() ?? ((Kept(identity?["signature_text"]) ?? borrowed) is { } plain ? System.Net.WebUtility.HtmlEncode(plain).Replace("\n", "<br>") : null);
        return (text, html);
    }

    /// <summary>Carries out every account's due outbox entries but those of the account named
    /// except (each op does this first); saves when any was due.</summary>
    public static void SendDue(Store store, string? except)
    {
        if (store.Root["outbox"] is not JsonObject outboxes) return;
        var any = false;
        foreach (var account in Accounts(store).OfType<JsonObject>().Where(account => (string?)account["id"] != except && outboxes.ContainsKey((string)account["id"]!)).ToList())
            any |= SendDue(store, account).Due > 0;
        if (any) store.Save();
    }

    /// <summary>Carries out the account's due outbox entries; one that fails stays, marked failed
    /// with its error. How many were due and how many went; the caller saves.</summary>
    static (int Due, int Completed) SendDue(Store store, JsonObject account)
    {
        var outbox = OutboxOf(store, (string)account["id"]!);
        var due = outbox.OfType<JsonObject>().Where(entry => Waiting(entry) && (long)entry["not_before"]! <= Call.Now).ToList();
        var completed = 0;
        foreach (var entry in due)
        {
            try
            {
                Deliver(store, account, entry);
                outbox.Remove(entry);
                completed++;
            }
            catch (Fail fail)
            {
                entry["attempts"] = (long)entry["attempts"]! + 1;
                entry["last_error"] = fail.Message;
                entry["failed"] = true;
            }
        }
        return (due.Count, completed);
    }

    /// <summary>Sends an outbox entry: the message send sealed, dated now, or else its draft written
    /// (and sealed when its security asks), filed in Sent, and delivered to every stored account
    /// whose address it is written to.</summary>
    static void Deliver(Store store, JsonObject account, JsonObject entry)
    {
        var draft = (JsonObject)entry["draft"]!;
        MimeMessage mime;
        if ((string?)entry["sealed"] is { } source)
        {
            mime = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(source)));
            mime.Date = DateTimeOffset.UtcNow;
        }
        else mime = Seal(store, account, draft, Compose(store, account, draft));
        var id = (string)account["id"]!;
        File(store, id, RolePath(store, id, "Sent"), mime, seen: true);
        mime.Bcc.Clear();
        var addressed = Recipients(draft).Select(person => ((string?)person["email"] ?? "").ToLowerInvariant()).ToHashSet();
        foreach (var other in Accounts(store).OfType<JsonObject>().Where(other => addressed.Contains(((string?)other["email"] ?? "").ToLowerInvariant())).ToList())
            File(store, (string)other["id"]!, RolePath(store, (string)other["id"]!, "Inbox"), mime);
    }
}
