// The stand-in for the mail engine nail_core: the account ops. There is no server:
// an account's mailboxes are the ones in the store, made by add_account and mailbox_create.
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    /// <summary>The mailboxes every new account starts with, each under its role.</summary>
    static readonly string[] Roles = ["Inbox", "Sent", "Drafts", "Trash", "Archive", "Junk"];

    static void AccountOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["add_account"] = call =>
        {
            var account = call.Object("account")?.DeepClone() as JsonObject ?? throw new Fail("invalid", "The request has no account.");
            var email = (string?)account["email"] ?? "";
            if (!email.Contains('@')) throw new Fail("invalid", $"\"{email}\" is not an email address.");
            // The app names the account itself (AccountEditor keeps the record it sent).
            if ((string?)account["id"] is not { Length: > 0 }) account["id"] = call.Store.NewId("account");
            account["secret"] = call.Text("secret") ?? "";
            Accounts(call.Store).Add(account);
            var id = (string)account["id"]!;
            foreach (var role in Roles) MailboxesOf(call.Store, id).Add(NewMailbox(role == "Inbox" ? "INBOX" : role, role));
            call.Store.Save();
            return new JsonArray([.. FoldersOf(call.Store, account)]);
        };
        ops["accounts"] = call => new JsonArray([.. Accounts(call.Store).OfType<JsonObject>().Select(account => (JsonNode)AccountOut(account))]);
        ops["account_update"] = call =>
        {
            var changed = call.Object("account") ?? throw new Fail("invalid", "The request has no account.");
            var account = AccountOf(call, (string?)changed["id"] ?? "");
            foreach (var (field, value) in changed.ToList()) if (field != "secret") account[field] = value?.DeepClone();
            if (call.Text("secret") is { Length: > 0 } secret) account["secret"] = secret;
            call.Store.Save();
            return AccountOut(account);
        };
        ops["account_rename"] = call =>
        {
            var account = AccountOf(call);
            account["name"] = call.Need("name");
            call.Store.Save();
            return AccountOut(account);
        };
        ops["remove_account"] = call =>
        {
            var account = AccountOf(call);
            Accounts(call.Store).Remove(account);
            // Every area keeps what is the account's (mailboxes, mail, drafts, rules, identities)
            // under its id, so all of it goes with it.
            foreach (var area in call.Store.Root.Select(entry => entry.Value).OfType<JsonObject>()) area.Remove((string)account["id"]!);
            call.Store.Save();
            return null;
        };
        ops["oauth_status"] = call =>
        {
            var account = AccountOf(call);
            long? expires = null;
            try { expires = (long?)(JsonNode.Parse((string?)account["secret"] ?? "") as JsonObject)?["expires_at"]; }
            catch (Exception) { /* a password, not the token JSON */ }
            return new JsonObject { ["auth"] = account["imap"]?["auth"]?.DeepClone(), ["expires_at"] = expires };
        };
        ops["folders"] = ops["refresh_folders"] = call => call.Text("account_id") is null
            ? new JsonArray([.. Accounts(call.Store).OfType<JsonObject>().SelectMany(account => FoldersOf(call.Store, account, true))])
            : new JsonArray([.. FoldersOf(call.Store, AccountOf(call))]);
        ops["unread_counts"] = call => call.Text("account_id") is null
            ? new JsonObject(Accounts(call.Store).OfType<JsonObject>().Select(account => KeyValuePair.Create((string)account["id"]!, (JsonNode?)Unread(call.Store, account))))
            : Unread(call.Store, AccountOf(call));
        ops["unified_folders"] = call =>
        {
            var folders = Accounts(call.Store).OfType<JsonObject>().SelectMany(account => FoldersOf(call.Store, account, true)).ToList();
            return new JsonArray([.. Roles.Select(role => folders.FindAll(folder => (string?)folder["role"] == role)).Where(members => members.Count > 0)
                .Select(members => (JsonNode)new JsonObject
                {
                    ["role"] = members[0]["role"]!.DeepClone(), ["name"] = members[0]["role"]!.DeepClone(),
                    ["unread"] = members.Sum(folder => (int)folder["unread"]!), ["total"] = members.Sum(folder => (int)folder["total"]!),
                    ["accounts"] = new JsonArray([.. members.Select(folder => (JsonNode)new JsonObject
                    {
                        ["account_id"] = folder["account_id"]!.DeepClone(), ["account_name"] = folder["account_name"]?.DeepClone(),
                        ["path"] = folder["path"]!.DeepClone(), ["unread"] = folder["unread"]!.DeepClone(),
                    })]),
                })]);
        };
        ops["mailbox_create"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var path = call.Text("parent") is { Length: > 0 } parent ? (string)MailboxOf(call.Store, id, parent)["path"]! + "/" + call.Need("path") : call.Need("path");
            if (FindMailbox(call.Store, id, path) is not null) throw new Fail("invalid", $"There is already a mailbox {path}.");
            MailboxesOf(call.Store, id).Add(NewMailbox(path, ""));
            call.Store.Save();
            return new JsonObject { ["path"] = path };
        };
        // A mailbox renamed or deleted takes the mailboxes under it, and their mail, along.
        ops["mailbox_rename"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            string from = call.Need("from"), to = call.Need("to");
            MailboxOf(call.Store, id, from);
            if (FindMailbox(call.Store, id, to) is not null) throw new Fail("invalid", $"There is already a mailbox {to}.");
            var mail = call.Store.Object("mail", id);
            foreach (var box in Family(call.Store, id, from))
            {
                var path = (string)box["path"]!;
                var moved = to + path[from.Length..];
                box["path"] = moved;
                box["name"] = moved.Split('/')[^1];
                if (mail[path] is { } messages) { mail.Remove(path); mail[moved] = messages; }
            }
            call.Store.Save();
            return new JsonObject { ["path"] = to };
        };
        ops["mailbox_delete"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var path = call.Need("path");
            // Only these cannot be deleted (FolderRecord.IsProtected); Archive and Junk can.
            if ((string?)MailboxOf(call.Store, id, path)["role"] is ("Inbox" or "Sent" or "Drafts" or "Trash") and var role)
                throw new Fail("invalid", $"{path} is the account's {role} mailbox and cannot be deleted.");
            var mail = call.Store.Object("mail", id);
            foreach (var box in Family(call.Store, id, path))
            {
                MailboxesOf(call.Store, id).Remove(box);
                mail.Remove((string)box["path"]!);
            }
            call.Store.Save();
            return null;
        };
        ops["mailbox_subscribe"] = call =>
        {
            MailboxOf(call.Store, (string)AccountOf(call)["id"]!, call.Need("path"))["subscribed"] = call.Flag("on") ?? true;
            call.Store.Save();
            return null;
        };
        ops["quota"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var mail = MailboxesOf(call.Store, id).OfType<JsonObject>().SelectMany(box => MailIn(call.Store, id, (string)box["path"]!)).ToList();
            return new JsonObject
            {
                ["root"] = "", ["usage_bytes"] = mail.Sum(message => (long)Raw((JsonObject)message!).Length),
                ["usage_messages"] = mail.Count, ["supported"] = false,
            };
        };
        ops["keywords"] = call =>
        {
            var words = MailIn(call.Store, (string)AccountOf(call)["id"]!, call.Need("folder")).SelectMany(message => ((JsonArray)message!["keywords"]!).Select(word => (string)word!)).Distinct();
            var inUse = new JsonArray([.. words.Select(word => (JsonNode)word)]);
            return new JsonObject { ["permanent"] = inUse.DeepClone(), ["in_use"] = inUse, ["accepts_new"] = true };
        };
        ImportOps(ops);
    }

    /// <summary>The mailbox at path and the mailboxes under it.</summary>
    static List<JsonObject> Family(Store store, string accountId, string path) =>
        MailboxesOf(store, accountId).OfType<JsonObject>().Where(box => (string)box["path"]! == path || ((string)box["path"]!).StartsWith(path + "/")).ToList();

    /// <summary>The account's unread count per mailbox path.</summary>
    static JsonObject Unread(Store store, JsonObject account) =>
        new(FoldersOf(store, account).Select(folder => KeyValuePair.Create((string)folder["path"]!, (JsonNode?)folder["unread"]!.DeepClone())));

    static JsonObject NewMailbox(string path, string role) => new()
    {
        ["path"] = path, ["name"] = path.Split('/')[^1], ["delimiter"] = "/", ["role"] = role,
        ["selectable"] = true, ["subscribed"] = true, ["next_uid"] = 1L,
    };

    /// <summary>The account's mailboxes as FolderRecord, counted from the store; as
    /// UnifiedFolderRecord (with the account) when unified.</summary>
    static List<JsonObject> FoldersOf(Store store, JsonObject account, bool unified = false)
    {
        var id = (string)account["id"]!;
        var folders = new List<JsonObject>();
        foreach (var box in MailboxesOf(store, id).OfType<JsonObject>())
        {
            var folder = (JsonObject)box.DeepClone();
            folder.Remove("next_uid");
            var mail = MailIn(store, id, (string)box["path"]!);
            folder["unread"] = mail.Count(message => !(bool)message!["seen"]!);
            folder["total"] = mail.Count;
            if (unified)
            {
                folder["account_id"] = id;
                folder["account_name"] = account["name"]?.DeepClone();
            }
            folders.Add(folder);
        }
        return folders;
    }
}
