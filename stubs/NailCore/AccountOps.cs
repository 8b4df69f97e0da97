// The stand-in for the mail engine nail_core: the account ops (see ENGINE.md). There is no server:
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
            return FoldersOf(call.Store, account);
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
            : FoldersOf(call.Store, AccountOf(call));
        ImportOps(ops);
    }

    static JsonObject NewMailbox(string path, string role) => new()
    {
        ["path"] = path, ["name"] = path.Split('/')[^1], ["delimiter"] = "/", ["role"] = role,
        ["selectable"] = true, ["subscribed"] = true, ["next_uid"] = 1L,
    };

    /// <summary>The account's mailboxes as FolderRecord, counted from the store; as
    /// UnifiedFolderRecord (with the account) when unified.</summary>
    static JsonArray FoldersOf(Store store, JsonObject account, bool unified = false)
    {
        var id = (string)account["id"]!;
        var folders = new JsonArray();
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
