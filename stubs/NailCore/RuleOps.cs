// The stand-in for the mail engine nail_core: the rule ops, and the rules that run on new mail.
// Sieve and the vacation reply are in SieveOps.cs.
//
// Store layout:
//   rules: {account_id: [RuleRecord fields]}   (in the order they run)
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Cryptography;

namespace NailCore;

public static partial class Engine
{
    static void RuleOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["rule_list"] = call => RulesOf(call).DeepClone();
        ops["rule_add"] = call =>
        {
            var rule = Checked((JsonObject)(call.Object("rule") ?? throw new Fail("invalid", "The request has no rule.")).DeepClone());
            rule["id"] = call.Store.NewId("rule-");
            RulesOf(call).Add(rule);
            call.Store.Save();
            return rule.DeepClone();
        };
        ops["rule_update"] = call =>
        {
            var rule = Checked((JsonObject)(call.Object("rule") ?? throw new Fail("invalid", "The request has no rule.")).DeepClone());
            var rules = RulesOf(call);
            rules[rules.IndexOf(ById(rules, (string?)rule["id"] ?? "", "rule"))] = rule;
            call.Store.Save();
            return rule.DeepClone();
        };
        ops["rule_remove"] = call =>
        {
            // Removed false: it is already gone, which is what was asked for.
            if (WithId(RulesOf(call), call.Need("rule_id")) is not { } rule) return new JsonObject { ["removed"] = false };
            RulesOf(call).Remove(rule);
            call.Store.Save();
            return new JsonObject { ["removed"] = true };
        };
        ops["rule_reorder"] = call =>
        {
            var rules = RulesOf(call);
            var first = call.Texts("rule_ids").Select(id => ById(rules, id, "rule")).ToList();
            var order = first.Concat(rules.OfType<JsonObject>().Except(first)).ToList();
            rules.Clear();
            foreach (var rule in order) rules.Add(rule);
            call.Store.Save();
            return rules.DeepClone();
        };
        ops["rule_run"] = call =>
        {
            var account = AccountOf(call);
            var folder = call.Need("folder");
            var uids = call.Numbers("uids");
            var rules = Chosen(call, "manual");
            var messages = MailIn(call.Store, (string)account["id"]!, folder).OfType<JsonObject>()
                .Where(message => call["uids"] is not JsonArray || uids.Contains((long)message["uid"]!)).ToList();
            var report = Run(call.Store, account, folder, rules, messages);
            call.Store.Save();
            return report;
        };
        SieveOps(ops);
    }

    /// <summary>Runs the account's enabled rules that apply to incoming mail on messages that just
    /// arrived in a folder (sync calls it); the RuleRunReport, or null when no rule runs on new mail.</summary>
    public static JsonObject? RunIncoming(Store store, JsonObject account, string folder, List<JsonObject> messages)
    {
        var rules = store.Array("rules", (string)account["id"]!).OfType<JsonObject>().Where(rule => RunsOn(rule, "incoming")).ToList();
        return rules.Count == 0 || messages.Count == 0 ? null : Run(store, account, folder, rules, messages);
    }

    /// <summary>The rule, or invalid when a pattern it matches by does not compile: refused when it
    /// is saved rather than failing the sync it would run in.</summary>
    static JsonObject Checked(JsonObject rule)
    {
        foreach (var condition in Conditions(rule).Where(condition => (string?)condition["operator"] == "matches_regex"))
        {
            try { _ = new Regex((string?)condition["value"] ?? "", RegexOptions.IgnoreCase); }
            catch (ArgumentException error) { throw new Fail("invalid", $"The pattern \"{condition["value"]}\" cannot be used: {error.Message}"); }
        }
        return rule;
    }

    /// <summary>The account's rules, in the order they run.</summary>
    static JsonArray RulesOf(Call call) => call.Store.Array("rules", (string)AccountOf(call)["id"]!);

    /// <summary>Whether the rule is enabled and applies then ("incoming" or "manual").</summary>
    static bool RunsOn(JsonObject rule, string when) =>
        (bool?)rule["enabled"] != false && ((rule["applies_to"] as JsonArray)?.Any(entry => (string?)entry == when) ?? true);

    /// <summary>The rules the request names in rule_ids; without that list, those that run then.</summary>
    static List<JsonObject> Chosen(Call call, string when)
    {
        var ids = call.Texts("rule_ids");
        return [.. RulesOf(call).OfType<JsonObject>().Where(rule => call["rule_ids"] is JsonArray ? ids.Contains((string?)rule["id"] ?? "") : RunsOn(rule, when))];
    }

    static readonly string[] NeedsPlaintext = ["body", "has_attachment", "attachment_name", "attachment_type"];

    static IEnumerable<JsonObject> Conditions(JsonObject rule) => (rule["conditions"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>Evaluates the rules on the messages of a folder and carries out the actions of those
    /// that match: RuleRunReport. The op that runs it (rule_run, sync) saves the store.</summary>
    static JsonObject Run(Store store, JsonObject account, string folder, List<JsonObject> rules, List<JsonObject> messages)
    {
        var accountId = (string)account["id"]!;
        var outcomes = new JsonArray();
        int matched = 0, filed = 0;
        foreach (var message in messages)
        {
            JsonArray hits = [], unreadable = [];
            string? to = null;
            // The source is parsed once, when a rule first asks about it.
            var mime = new Lazy<MimeMessage>(() => Mime(message));
            foreach (var rule in rules)
            {
                var conditions = Conditions(rule).ToList();
                if (conditions.Any(condition => NeedsPlaintext.Contains((string?)condition["field"])) && mime.Value.Body is MultipartEncrypted)
                {
                    unreadable.Add(rule["name"]?.DeepClone());
                    continue;
                }
                if (conditions.Count > 0 && ((string?)rule["match"] == "any" ? !conditions.Any(c => Holds(store, c, message, mime)) : !conditions.All(c => Holds(store, c, message, mime))))
                    continue;
                var stop = (bool?)rule["stop"] == true;
                var done = new JsonArray();
                string? error = null;
                foreach (var action in (rule["actions"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    try { done.Add((JsonNode)Act(store, account, folder, message, action, ref to, ref stop)); }
                    catch (Fail fail) { error = fail.Message; }
                }
                hits.Add(new JsonObject { ["rule_id"] = rule["id"]?.DeepClone(), ["rule_name"] = rule["name"]?.DeepClone(), ["actions"] = done, ["error"] = error });
                if (stop) break;
            }
            if (hits.Count > 0) matched++;
            if (to is not null && to != folder)
            {
                MailIn(store, accountId, folder).Remove(message);
                if (to != "") Refile(store, accountId, to, message);
                filed++;
            }
            outcomes.Add(new JsonObject
            {
                ["uid"] = message["uid"]?.DeepClone(),
                ["subject"] = message["subject"]?.DeepClone(),
                ["matched"] = hits,
                ["notify"] = to is null && (bool?)message["seen"] != true,
                ["unreadable"] = unreadable.Count > 0 ? unreadable : null,
            });
        }
        return new JsonObject { ["folder"] = folder, ["evaluated"] = messages.Count, ["matched"] = matched, ["filed_away"] = filed, ["messages"] = outcomes };
    }

    /// <summary>Whether one condition of a rule holds for the message (the fields and operators of Rules.Wording.cs).</summary>
    static bool Holds(Store store, JsonObject condition, JsonObject message, Lazy<MimeMessage> mime)
    {
        var field = (string?)condition["field"];
        var op = (string?)condition["operator"] ?? "contains";
        var value = (string?)condition["value"] ?? "";
        var sender = (string?)message["sender_email"] ?? "";
        bool? yes = field switch
        {
            "has_attachment" => (bool?)message["has_attachments"] == true,
            "sender_in_address_book" => Contacts(store).Any(contact => Emails(contact).Contains(sender, StringComparer.OrdinalIgnoreCase)),
            "is_encrypted" => mime.Value.Body is MultipartEncrypted,
            _ => null,
        };
        if (yes is { } flag) return flag == (op == "is" ? value != "false" : value == "false");
        if (field == "size")
        {
            var size = Raw(message).Length;
            return long.TryParse(value, out var bytes) && (op == "greater_than" ? size > bytes : op == "less_than" && size < bytes);
        }
        IEnumerable<JsonNode?> To(string list) => message[list] as JsonArray ?? [];
        var texts = field switch
        {
            "from" => [sender, (string?)message["sender"]],
            "to" or "cc" => Said(To(field)),
            "recipient" => Said(To("to").Concat(To("cc"))),
            "subject" => [(string?)message["subject"]],
            "body" => [(string?)message["text"] ?? (string?)message["html"]],
            "header" => mime.Value.Headers.Where(header => header.Field.Equals((string?)condition["header"], StringComparison.OrdinalIgnoreCase)).Select(header => header.Value),
            "list_id" => [mime.Value.Headers["List-Id"]],
            "attachment_name" => (message["attachments"] as JsonArray ?? []).Select(part => (string?)part?["filename"]),
            "attachment_type" => (message["attachments"] as JsonArray ?? []).Select(part => (string?)part?["mime_type"]),
            _ => throw new Fail("invalid", $"A rule asks about {field}, which is not a field rules know."),
        };
        var found = texts.OfType<string>().Any(text => op switch
        {
            "contains" or "not_contains" => text.Contains(value, StringComparison.OrdinalIgnoreCase),
            "is" or "is_not" => text.Equals(value, StringComparison.OrdinalIgnoreCase),
            "starts_with" => text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            "ends_with" => text.EndsWith(value, StringComparison.OrdinalIgnoreCase),
            "matches_regex" => Regex.IsMatch(text, value, RegexOptions.IgnoreCase),
            _ => false,
        });
        return op is "not_contains" or "is_not" ? !found : found;
    }

    /// <summary>The addresses and names of RecipientRecords.</summary>
    static IEnumerable<string?> Said(IEnumerable<JsonNode?> people) =>
        people.SelectMany(person => new[] { (string?)person?["email"], (string?)person?["name"] });

    /// <summary>Carries out one action of a matching rule on the message; the action as RuleHit reports
    /// it ("type:detail"). A move is only noted in to (the mailbox it goes to, "" for gone).</summary>
    static string Act(Store store, JsonObject account, string folder, JsonObject message, JsonObject action, ref string? to, ref bool stop)
    {
        var accountId = (string)account["id"]!;
        var type = (string?)action["type"] ?? "";
        var on = (bool?)action["on"] != false;
        var off = on ? "" : ":off";
        switch (type)
        {
            case "move_to":
                to = (string)MailboxOf(store, accountId, (string?)action["folder"] ?? "")["path"]!;
                return "move_to:" + to;
            case "copy_to":
                var path = (string)MailboxOf(store, accountId, (string?)action["folder"] ?? "")["path"]!;
                Refile(store, accountId, path, (JsonObject)message.DeepClone());
                return "copy_to:" + path;
            case "mark_read":
                message["seen"] = on;
                return type + off;
            case "star":
                message["starred"] = on;
                return type + off;
            case "set_flag":
                var flag = (string?)action["flag"] ?? "";
                SetFlag(message, flag, on);
                return $"set_flag:{flag}{off}";
            case "move_to_junk":
                SetFlag(message, "$Junk", true);
                to = RolePath(store, accountId, "Junk");
                return type;
            case "delete":
                var trash = RolePath(store, accountId, "Trash");
                to = trash == folder ? "" : trash;
                return type;
            case "forward":
                var address = (string?)action["to"] ?? "";
                Queue(store, accountId, "send", Draft([Person(address)], "Fwd: " + (string?)message["subject"], TextOf(message) ?? "", message), Call.Now);
                return "forward:" + address;
            case "reply":
                Queue(store, accountId, "send", Draft(AnswerTo(message), (string?)action["subject"] is { Length: > 0 } subject ? subject : "Re: " + (string?)message["subject"], (string?)action["body"] ?? "", message), Call.Now);
                return type;
            case "stop":
                stop = true;
                return type;
            default:
                throw new Fail("invalid", $"A rule asks for {type}, which is not an action rules know.");
        }
    }

    /// <summary>An outgoing DraftRecord about a message, for the forward and reply actions.</summary>
    static JsonObject Draft(JsonArray to, string subject, string text, JsonObject message) =>
        Draft(to, [], subject, text, [], (string?)message["message_id"],
            [.. $"{message["references"]} {message["message_id"]}".Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(id => (JsonNode)id)]);
}
