// The stand-in for the mail engine nail_core: how it keeps accounts, mailboxes and messages in
// its store, and the readers every op shares.
//
// Store layout:
//   accounts: [AccountRecord fields + "secret"]          (the secret is never returned)
//   mailboxes: {account_id: [{path, name, delimiter, role, selectable, subscribed, next_uid}]}
//   mail: {account_id: {path: [message]}}
//   a message: the MailItem fields (uid, message_id, sender, sender_email, subject, timestamp,
//   seen, starred, answered, has_attachments, in_reply_to, references, keywords) and to, cc,
//   reply_to (RecipientRecords), list_unsubscribe, receipt_to, text, html, attachments
//   (AttachmentInfo: part_id is the index of the part in MimeMessage.BodyParts), raw (the
//   message source, base64) and arrived (a store-wide counter, for sync).
using System.Text.Json.Nodes;
using MimeKit;

namespace NailCore;

public static partial class Engine
{
    /// <summary>The account the request names in account_id (or id), or invalid.</summary>
    public static JsonObject AccountOf(Call call, string? id = null)
    {
        id ??= call.Text("account_id") ?? call.Need("id");
        return Accounts(call.Store).OfType<JsonObject>().FirstOrDefault(account => (string?)account["id"] == id)
            ?? throw new Fail("invalid", $"There is no account {id}.");
    }

    public static JsonArray Accounts(Store store) => store.Array("accounts");

    /// <summary>The account as AccountRecord, without its secret.</summary>
    public static JsonObject AccountOut(JsonObject account)
    {
        var copy = (JsonObject)account.DeepClone();
        copy.Remove("secret");
        return copy;
    }

    public static JsonArray MailboxesOf(Store store, string accountId) => store.Array("mailboxes", accountId);

    public static JsonObject? FindMailbox(Store store, string accountId, string path) =>
        MailboxesOf(store, accountId).OfType<JsonObject>().FirstOrDefault(box => (string?)box["path"] == path);

    public static JsonObject MailboxOf(Store store, string accountId, string path) =>
        FindMailbox(store, accountId, path) ?? throw new Fail("invalid", $"There is no mailbox {path}.");

    /// <summary>The account's mailbox with that role ("Inbox", "Sent", "Trash", ...), or invalid.</summary>
    public static string RolePath(Store store, string accountId, string role) =>
        (string?)MailboxesOf(store, accountId).OfType<JsonObject>().FirstOrDefault(box => (string?)box["role"] == role)?["path"]
            ?? throw new Fail("invalid", $"The account has no {role} mailbox.");

    /// <summary>The messages of a mailbox that exists, oldest uid first.</summary>
    public static JsonArray MailIn(Store store, string accountId, string path)
    {
        MailboxOf(store, accountId, path);
        var byPath = store.Object("mail", accountId);
        return byPath[path] as JsonArray ?? (JsonArray)(byPath[path] = new JsonArray());
    }

    public static JsonObject? FindMessage(Store store, string accountId, string path, long uid) =>
        MailIn(store, accountId, path).OfType<JsonObject>().FirstOrDefault(message => (long)message["uid"]! == uid);

    public static JsonObject MessageAt(Store store, string accountId, string path, long uid) =>
        FindMessage(store, accountId, path, uid) ?? throw new Fail("invalid", $"There is no message {uid} in {path}.");

    /// <summary>The message the request names by account_id, folder and uid.</summary>
    public static JsonObject MessageOf(Call call) =>
        MessageAt(call.Store, (string)AccountOf(call)["id"]!, call.Need("folder"), call.Number("uid") ?? throw new Fail("invalid", "The request has no uid."));

    /// <summary>Files a parsed message in a mailbox under its next uid and returns it.</summary>
    public static JsonObject File(Store store, string accountId, string path, MimeMessage mime, bool seen = false)
    {
        var arrived = ((long?)store.Root["arrived"] ?? 0) + 1;
        store.Root["arrived"] = arrived;
        var from = mime.From.Mailboxes.FirstOrDefault();
        var attachments = new JsonArray();
        var parts = mime.BodyParts.ToList();
        for (var index = 0; index < parts.Count; index++)
        {
            if (parts[index] is not MimePart part || part.ContentType.IsMimeType("multipart", "*")) continue;
            var inline = part.ContentId is { Length: > 0 } && !part.IsAttachment;
            if (!part.IsAttachment && !inline) continue;
            using var size = new MemoryStream();
            part.Content?.DecodeTo(size);
            attachments.Add(new JsonObject
            {
                ["part_id"] = index,
                ["filename"] = part.FileName ?? $"part{index}",
                ["mime_type"] = part.ContentType.MimeType,
                ["size"] = size.Length,
                ["content_id"] = part.ContentId ?? "",
                ["inline"] = inline,
            });
        }
        using var raw = new MemoryStream();
        mime.WriteTo(raw);
        var message = new JsonObject
        {
            ["message_id"] = mime.MessageId is { Length: > 0 } id ? "<" + id + ">" : "",
            ["sender"] = from is null ? "" : string.IsNullOrEmpty(from.Name) ? from.Address : from.Name,
            ["sender_email"] = from?.Address ?? "",
            ["subject"] = mime.Subject ?? "",
            ["timestamp"] = (mime.Date == DateTimeOffset.MinValue ? DateTimeOffset.UtcNow : mime.Date).ToUnixTimeSeconds(),
            ["seen"] = seen,
            ["starred"] = false,
            ["answered"] = false,
            ["has_attachments"] = attachments.OfType<JsonObject>().Any(part => !(bool)part["inline"]!),
            ["in_reply_to"] = mime.InReplyTo is { Length: > 0 } parent ? "<" + parent + ">" : "",
            ["references"] = string.Join(" ", mime.References.Select(reference => "<" + reference + ">")),
            ["keywords"] = new JsonArray(),
            ["to"] = People(mime.To),
            ["cc"] = People(mime.Cc),
            ["reply_to"] = People(mime.ReplyTo),
            ["list_unsubscribe"] = mime.Headers["List-Unsubscribe"],
            ["receipt_to"] = mime.Headers["Disposition-Notification-To"],
            ["text"] = mime.TextBody,
            ["html"] = mime.HtmlBody,
            ["attachments"] = attachments,
            ["raw"] = Convert.ToBase64String(raw.ToArray()),
            ["arrived"] = arrived,
        };
        return Refile(store, accountId, path, message);
    }

    /// <summary>Files a stored message (or its copy) in a mailbox under that mailbox's next uid.</summary>
    public static JsonObject Refile(Store store, string accountId, string path, JsonObject message)
    {
        var mailbox = MailboxOf(store, accountId, path);
        var uid = (long?)mailbox["next_uid"] ?? 1;
        mailbox["next_uid"] = uid + 1;
        message["uid"] = uid;
        MailIn(store, accountId, path).Add(message);
        return message;
    }

    public static JsonArray People(InternetAddressList list) =>
        [.. list.Mailboxes.Select(person => (JsonNode)new JsonObject { ["email"] = person.Address, ["name"] = person.Name ?? "" })];

    /// <summary>The stored message's source.</summary>
    public static byte[] Raw(JsonObject message) => Convert.FromBase64String((string)message["raw"]!);

    /// <summary>The stored message parsed again from its source.</summary>
    public static MimeMessage Mime(JsonObject message) => MimeMessage.Load(new MemoryStream(Raw(message)));

    static readonly string[] ItemFields =
        ["uid", "message_id", "sender", "sender_email", "subject", "timestamp", "seen", "starred", "answered", "has_attachments", "in_reply_to", "references", "keywords"];

    /// <summary>The message as MailItem; with an account, also its account_id, account_name and folder.</summary>
    public static JsonObject Item(JsonObject message, JsonObject? account = null, string? folder = null)
    {
        var item = new JsonObject();
        foreach (var field in ItemFields) item[field] = message[field]?.DeepClone();
        if (account is not null)
        {
            item["account_id"] = account["id"]?.DeepClone();
            item["account_name"] = account["name"]?.DeepClone();
            item["folder"] = folder;
        }
        return item;
    }
}
