// The stand-in for the mail engine nail_core: the message ops: listing, threads,
// sync and waiting for a change, acting on messages, snooze. There is no server: what a folder
// holds is what the store holds.
//
// Kept beside the mail, each under the account's id:
//   synced: {account_id: {path: {synced, held_from}}}  the arrival counter at the folder's last
//     sync, and the last row the window holds ({timestamp, uid}, in the list's order; load_older
//     pages below it)
//   snoozed: {account_id: [SnoozedMessage]}              uid is the one in the snooze folder
//   remote_images: {account_id: [sender_email]}
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    /// <summary>One stored message with the account and folder it is in.</summary>
    public sealed record Row(JsonObject Account, string Folder, JsonObject Message)
    {
        public long Uid => (long)Message["uid"]!;
        public long Timestamp => (long)Message["timestamp"]!;
        public JsonObject Item(bool placed) => placed ? Engine.Item(Message, Account, Folder) : Engine.Item(Message);
    }

    /// <summary>wait_cancel's count per store and account; a waiting call that sees it move stops.</summary>
    static readonly ConcurrentDictionary<string, long> Cancels = new();

    static void MessageOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["cached_messages"] = call =>
        {
            var rows = call.Text("role") is { } role ? Across(call.Store, role) : RowsIn(call, call.Need("folder"));
            var cursor = (call.Number("before_timestamp"), call.Text("before_account_id") ?? "", call.Text("before_folder") ?? "", call.Number("before_uid"));
            var page = rows.Where(row => Below(row, cursor, call.Text("role") is not null)).Take(Limit(call)).ToList();
            // Without a cursor the window shows this page in place of what it held.
            if (call.Text("role") is null && cursor is (null, _, _, null))
            {
                Hold(Mark(call.Store, (string)AccountOf(call)["id"]!, call.Need("folder")), page.LastOrDefault());
                call.Store.Save();
            }
            return Items(page, call.Text("role") is not null);
        };
        ops["load_older"] = call =>
        {
            var folder = call.Need("folder");
            var rows = RowsIn(call, folder);
            var mark = Mark(call.Store, (string)AccountOf(call)["id"]!, folder);
            var page = rows.Where(row => Beyond(mark, row)).Take(Limit(call)).ToList();
            if (page.Count > 0) Hold(mark, page[^1]);
            call.Store.Save();
            return new JsonObject
            {
                ["folder"] = folder,
                ["loaded"] = rows.Count(row => !Beyond(mark, row)),
                ["oldest_uid"] = rows.LastOrDefault(row => !Beyond(mark, row))?.Uid,
                ["reached_start"] = !rows.Any(row => Beyond(mark, row)),
                ["messages"] = Items(page, false),
            };
        };
        ops["threads"] = call => call.Text("role") is { } role
            ? Threads(Across(call.Store, role).Take(Limit(call)), true)
            : Threads(RowsIn(call, call.Need("folder")).Take(Limit(call)), false);
        ops["sync"] = call =>
        {
            var account = AccountOf(call);
            var id = (string)account["id"]!;
            var folder = call.Need("folder");
            var woken = Wake(call.Store, id, entry => (long)entry["until"]! <= Call.Now);
            var mark = Mark(call.Store, id, folder);
            var fresh = MailIn(call.Store, id, folder).OfType<JsonObject>()
                .Where(message => ((long?)message["arrived"] ?? 0) > ((long?)mark["synced"] ?? 0)).ToList();
            mark["synced"] = call.Store.Root["arrived"]?.DeepClone();
            // The vacation reply and the rules for incoming mail answer what comes into the inbox only.
            var inbox = (string?)FindMailbox(call.Store, id, folder)?["role"] == "Inbox";
            if (inbox) Vacation(call.Store, account, fresh);
            var rules = inbox ? RunIncoming(call.Store, account, folder, fresh) : null;
            var rows = RowsIn(call, folder);
            var shown = rows.Take(Limit(call)).ToList();
            // The window merges this page in and keeps the older rows it holds below it.
            if (shown.Count > 0 && Beyond(mark, shown[^1])) Hold(mark, shown[^1]);
            call.Store.Save();
            return new JsonObject
            {
                ["folder"] = folder,
                ["new_messages"] = fresh.Count,
                ["total"] = rows.Count,
                ["rebuilt"] = false,
                ["messages"] = Items(shown, false),
                ["unsnoozed"] = woken,
                ["rules"] = rules,
            };
        };
        ops["wait_for_change"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var folder = call.Need("folder");
            string Look() => string.Concat(MailIn(call.Store, id, folder).OfType<JsonObject>().Select(message => Item(message).ToJsonString()));
            var before = Look();
            // Mail that arrived since the folder's last sync is a change even when it came before this call.
            var mark = Mark(call.Store, id, folder);
            bool Arrived() => MailIn(call.Store, id, folder).OfType<JsonObject>().Any(message => ((long?)message["arrived"] ?? 0) > ((long?)mark["synced"] ?? 0));
            // A snooze of the account that has come due is a change too: the sync that follows wakes it.
            long? Due() => Snoozed(call.Store, id).Select(entry => (long?)entry!["until"]).Min();
            var key = call.Store.File + "\n" + id;
            var cancelled = Cancels.GetValueOrDefault(key);
            var until = Environment.TickCount64 + (call.Number("timeout_ms") ?? 0);
            var changed = Arrived() || Due() <= Call.Now;
            // Monitor.Wait lets go of the store's lock while it waits; Save and wait_cancel wake it,
            // and it ends by itself when the next snooze comes due.
            while (!changed && Cancels.GetValueOrDefault(key) == cancelled && until - Environment.TickCount64 is > 0 and var left)
            {
                if (Due() is { } due) left = Math.Min(left, Math.Max(1, due * 1000 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                Monitor.Wait(call.Store.Gate, (int)Math.Min(left, int.MaxValue));
                changed = Look() != before || Arrived() || Due() <= Call.Now;
            }
            return new JsonObject { ["changed"] = changed };
        };
        ops["wait_cancel"] = call =>
        {
            Cancels.AddOrUpdate(call.Store.File + "\n" + call.Need("account_id"), 1, (_, count) => count + 1);
            Monitor.PulseAll(call.Store.Gate);
            return null;
        };
        ops["set_flag"] = call =>
        {
            var flag = call.Need("flag");
            var on = call.Flag("on") ?? true;
            return EachUid(call, call.Need("folder"), (_, message) => SetFlag(message, flag, on));
        };
        ops["move"] = call =>
        {
            var to = call.Need("to");
            return EachUid(call, call.Need("from"), (row, message) => MoveTo(call.Store, row.Id, row.Folder, message, to));
        };
        ops["delete"] = call => EachUid(call, call.Need("folder"), (row, message) => Discard(call.Store, row.Id, row.Folder, message));
        ops["junk_mark"] = call =>
        {
            var junk = call.Flag("junk") ?? true;
            // Junk may have been deleted: marking as junk makes it again, and says so.
            var boxes = MailboxesOf(call.Store, (string)AccountOf(call)["id"]!);
            var created = junk && !boxes.OfType<JsonObject>().Any(box => (string?)box["role"] == "Junk");
            if (created) boxes.Add(NewMailbox("Junk", "Junk"));
            var report = EachUid(call, call.Need("folder"), (row, message) =>
            {
                SetFlag(message, junk ? "$Junk" : "$NotJunk", true);
                SetFlag(message, junk ? "$NotJunk" : "$Junk", false);
                var junkPath = RolePath(call.Store, row.Id, "Junk");
                if (junk) MoveTo(call.Store, row.Id, row.Folder, message, junkPath);
                else if (row.Folder == junkPath) MoveTo(call.Store, row.Id, row.Folder, message, RolePath(call.Store, row.Id, "Inbox"));
            });
            if (report is JsonObject bulk) bulk["created_junk_folder"] = created;
            return report;
        };
        ops["mark_folder_read"] = call =>
        {
            var unread = MailIn(call.Store, (string)AccountOf(call)["id"]!, call.Need("folder")).OfType<JsonObject>().Where(message => !(bool)message["seen"]!).ToList();
            foreach (var message in unread) message["seen"] = true;
            call.Store.Save();
            // No queued entry: the app reads one as the server being out of reach.
            return new JsonObject { ["marked"] = unread.Count, ["queued"] = null };
        };
        ops["snooze"] = call =>
        {
            var store = call.Store;
            var until = call.Number("until") ?? throw new Fail("invalid", "The request has no until.");
            var target = (string?)store.Object("settings")["snooze_folder"] is { } setting && setting.Trim().Length > 0 ? setting : "Nail/Snoozed";
            return EachUid(call, call.Need("folder"), (row, message) =>
            {
                // The snooze folder, and the folders above it, are made when missing.
                var parts = target.Split('/');
                for (var depth = 1; depth <= parts.Length; depth++)
                    if (string.Join("/", parts[..depth]) is var path && FindMailbox(store, row.Id, path) is null)
                        MailboxesOf(store, row.Id).Add(NewMailbox(path, ""));
                MoveTo(store, row.Id, row.Folder, message, target);
                Snoozed(store, row.Id).Add(new JsonObject
                {
                    ["folder"] = row.Folder, ["uid"] = message["uid"]!.DeepClone(), ["snooze_folder"] = target,
                    ["subject"] = message["subject"]?.DeepClone(), ["message_id"] = message["message_id"]?.DeepClone(),
                    ["until"] = until, ["snoozed_at"] = Call.Now,
                });
            });
        };
        ops["snooze_list"] = call => Snoozed(call.Store, (string)AccountOf(call)["id"]!).DeepClone();
        ops["unsnooze"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var folder = call.Text("folder");
            var uids = call.Numbers("uids");
            var woken = Wake(call.Store, id, entry => uids.Contains((long)entry["uid"]!) && (folder is null || folder == (string?)entry["folder"] || folder == (string?)entry["snooze_folder"]));
            call.Store.Save();
            return woken;
        };
        ops["remote_images_allow"] = call =>
        {
            var senders = RemoteSenders(call);
            var who = call.Need("sender_email").ToLowerInvariant();
            if (!senders.Any(sender => (string?)sender == who)) senders.Add((JsonNode)who);
            call.Store.Save();
            return null;
        };
        ops["remote_images_list"] = call => RemoteSenders(call).DeepClone();
        ops["remote_images_revoke"] = call =>
        {
            var senders = RemoteSenders(call);
            var who = call.Need("sender_email").ToLowerInvariant();
            foreach (var sender in senders.Where(sender => (string?)sender == who).ToList()) senders.Remove(sender);
            call.Store.Save();
            return null;
        };
        ReadingOps(ops);
        SearchOps(ops);
    }

    static int Limit(Call call) => (int)Math.Min(call.Number("limit") ?? 50, int.MaxValue);

    /// <summary>The folder's messages the request names, newest first.</summary>
    static List<Row> RowsIn(Call call, string folder)
    {
        var account = AccountOf(call);
        return Newest(MailIn(call.Store, (string)account["id"]!, folder).OfType<JsonObject>().Select(message => new Row(account, folder, message)));
    }

    /// <summary>Every account's folder of that role, newest first.</summary>
    static List<Row> Across(Store store, string role) => Newest(
        from account in Accounts(store).OfType<JsonObject>()
        from box in MailboxesOf(store, (string)account["id"]!).OfType<JsonObject>()
        where string.Equals((string?)box["role"], role, StringComparison.OrdinalIgnoreCase)
        from message in MailIn(store, (string)account["id"]!, (string)box["path"]!).OfType<JsonObject>()
        select new Row(account, (string)box["path"]!, message));

    static List<Row> Newest(IEnumerable<Row> rows) =>
        [.. rows.OrderByDescending(row => (row.Timestamp, (string)row.Account["id"]!, row.Folder, row.Uid))];

    /// <summary>Whether a row lies below the before_* cursor (newest first: timestamp, then
    /// account, folder and uid); a cursor of a uid alone pages by uid.</summary>
    static bool Below(Row row, (long? Timestamp, string Account, string Folder, long? Uid) cursor, bool across)
    {
        if (cursor.Timestamp is not { } timestamp) return cursor.Uid is not { } uid || row.Uid < uid;
        var key = (row.Timestamp, across ? (string)row.Account["id"]! : "", across ? row.Folder : "", row.Uid);
        return key.CompareTo((timestamp, cursor.Account, cursor.Folder, cursor.Uid ?? -1)) < 0;
    }

    /// <summary>Notes the row as the last the window holds of its folder (none: nothing held).</summary>
    static void Hold(JsonObject mark, Row? last) =>
        mark["held_from"] = last is null ? null : new JsonObject { ["timestamp"] = last.Timestamp, ["uid"] = last.Uid };

    /// <summary>Whether a row of the folder lies below the last one the window holds (in the list's
    /// order, date then uid); with none held, every row does.</summary>
    static bool Beyond(JsonObject mark, Row row) =>
        mark["held_from"] is not JsonObject held || (row.Timestamp, row.Uid).CompareTo(((long)held["timestamp"]!, (long)held["uid"]!)) < 0;

    static JsonArray Items(IEnumerable<Row> rows, bool placed) => [.. rows.Select(row => (JsonNode)row.Item(placed))];

    static JsonObject Mark(Store store, string accountId, string folder)
    {
        var marks = store.Object("synced", accountId);
        return marks[folder] as JsonObject ?? (JsonObject)(marks[folder] = new JsonObject());
    }

    /// <summary>Messages joined into threads by Message-ID, In-Reply-To and References, newest
    /// thread first; across accounts each thread names its places.</summary>
    static JsonArray Threads(IEnumerable<Row> source, bool across)
    {
        var rows = source.ToList();
        var parent = Enumerable.Range(0, rows.Count).ToArray();
        int Root(int index) => parent[index] == index ? index : parent[index] = Root(parent[index]);
        var first = new Dictionary<string, int>();
        for (var index = 0; index < rows.Count; index++)
        {
            var message = rows[index].Message;
            var ids = $"{message["message_id"]} {message["in_reply_to"]} {message["references"]}".Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var id in ids)
                if (first.TryGetValue(id, out var other)) parent[Root(index)] = Root(other);
                else first[id] = index;
        }
        var threads = new JsonArray();
        foreach (var thread in rows.Select((row, index) => (row, index)).GroupBy(entry => Root(entry.index), entry => entry.row))
        {
            var newest = thread.First();
            var oldest = thread.Last();
            var root = ((string?)oldest.Message["references"])?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                ?? ((string?)oldest.Message["message_id"] is { Length: > 0 } id ? id : $"{oldest.Account["id"]}/{oldest.Folder}/{oldest.Uid}");
            var record = new JsonObject
            {
                ["thread_id"] = root,
                ["subject"] = oldest.Message["subject"]?.DeepClone(),
                ["participants"] = new JsonArray([.. thread.Reverse().Select(row => (string)row.Message["sender"]!).Distinct().Select(name => (JsonNode)name)]),
                ["uids"] = new JsonArray([.. thread.Select(row => (JsonNode)row.Uid)]),
                ["message_count"] = thread.Count(),
                ["unread"] = thread.Count(row => !(bool)row.Message["seen"]!),
                ["starred"] = thread.Any(row => (bool)row.Message["starred"]!),
                ["has_attachments"] = thread.Any(row => (bool)row.Message["has_attachments"]!),
                ["newest_timestamp"] = newest.Timestamp,
                ["newest"] = newest.Item(across),
            };
            if (across)
                record["accounts"] = new JsonArray([.. thread.GroupBy(row => (Id: (string)row.Account["id"]!, row.Folder)).Select(place => (JsonNode)new JsonObject
                {
                    ["account_id"] = place.Key.Id,
                    ["account_name"] = place.First().Account["name"]?.DeepClone(),
                    ["folder"] = place.Key.Folder,
                    ["uids"] = new JsonArray([.. place.Select(row => (JsonNode)row.Uid)]),
                    ["unread"] = place.Count(row => !(bool)row.Message["seen"]!),
                })]);
            threads.Add(record);
        }
        return threads;
    }

    /// <summary>Acts on the messages of the request's uids form, answering BulkReport (an unknown
    /// uid is failed, the rest go on), or on its uid form, answering null.</summary>
    static JsonNode? EachUid(Call call, string folder, Action<(string Id, string Folder), JsonObject> act)
    {
        var id = (string)AccountOf(call)["id"]!;
        if (call["uids"] is null)
        {
            act((id, folder), MessageAt(call.Store, id, folder, call.Number("uid") ?? throw new Fail("invalid", "The request has no uid.")));
            call.Store.Save();
            return null;
        }
        var applied = new JsonArray();
        var failed = new JsonArray();
        foreach (var uid in call.Numbers("uids"))
        {
            if (FindMessage(call.Store, id, folder, uid) is { } message)
            {
                act((id, folder), message);
                applied.Add((JsonNode)uid);
            }
            else failed.Add(new JsonObject { ["uid"] = uid, ["kind"] = "invalid", ["error"] = $"There is no message {uid} in {folder}." });
        }
        call.Store.Save();
        return new JsonObject { ["applied"] = applied, ["queued"] = new JsonArray(), ["failed"] = failed };
    }

    /// <summary>\Seen, \Flagged and \Answered set seen, starred and answered; any other flag is a keyword.</summary>
    public static void SetFlag(JsonObject message, string flag, bool on)
    {
        if (flag switch { "\\Seen" => "seen", "\\Flagged" => "starred", "\\Answered" => "answered", _ => null } is { } field)
        {
            message[field] = on;
            return;
        }
        var keywords = message["keywords"] as JsonArray ?? (JsonArray)(message["keywords"] = new JsonArray());
        var have = keywords.FirstOrDefault(keyword => (string?)keyword == flag);
        if (on && have is null) keywords.Add((JsonNode)flag);
        else if (!on && have is not null) keywords.Remove(have);
    }

    /// <summary>Moves a stored message to another mailbox of the account under that mailbox's next
    /// uid; a message moved is not new mail there.</summary>
    public static JsonObject MoveTo(Store store, string accountId, string from, JsonObject message, string to)
    {
        if (from == to) return message;
        // A missing target fails before the message leaves its mailbox.
        MailboxOf(store, accountId, to);
        MailIn(store, accountId, from).Remove(message);
        message.Remove("arrived");
        return Refile(store, accountId, to, message);
    }

    /// <summary>Deletes a stored message: to Trash, or gone when it is already there.</summary>
    public static void Discard(Store store, string accountId, string folder, JsonObject message)
    {
        var trash = RolePath(store, accountId, "Trash");
        if (folder == trash) MailIn(store, accountId, folder).Remove(message);
        else MoveTo(store, accountId, folder, message, trash);
    }

    static JsonArray Snoozed(Store store, string accountId) => store.Array("snoozed", accountId);

    /// <summary>Brings the account's snoozed messages that match back where they came from
    /// (WokenMessage); one no longer in the snooze folder was moved by hand and stays put.</summary>
    static JsonArray Wake(Store store, string accountId, Func<JsonObject, bool> due)
    {
        var woken = new JsonArray();
        var entries = Snoozed(store, accountId);
        foreach (var entry in entries.OfType<JsonObject>().Where(due).ToList())
        {
            entries.Remove(entry);
            var snoozeFolder = (string)entry["snooze_folder"]!;
            var message = FindMailbox(store, accountId, snoozeFolder) is null ? null : FindMessage(store, accountId, snoozeFolder, (long)entry["uid"]!);
            if (message is not null && (string?)message["message_id"] != (string?)entry["message_id"]) message = null;
            var home = FindMailbox(store, accountId, (string)entry["folder"]!) is null ? RolePath(store, accountId, "Inbox") : (string)entry["folder"]!;
            if (message is not null) MoveTo(store, accountId, snoozeFolder, message, home);
            woken.Add(new JsonObject
            {
                ["folder"] = home, ["uid"] = message?["uid"]?.DeepClone(), ["subject"] = entry["subject"]?.DeepClone(),
                ["message_id"] = entry["message_id"]?.DeepClone(), ["moved_by_hand"] = message is null,
            });
        }
        return woken;
    }

    static JsonArray RemoteSenders(Call call) => call.Store.Array("remote_images", (string)AccountOf(call)["id"]!);
}
