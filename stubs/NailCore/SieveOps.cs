// The stand-in for the mail engine nail_core: Sieve and the vacation reply. There
// is no ManageSieve server here, so the scripts are only held in the store.
//
// Store layout:
//   sieve: {account_id: {active, scripts: {name: script}}}
//   vacation: {account_id: VacationRecord fields}
//   vacation_sent: {account_id: {sender: when the vacation reply last went to them}}
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void SieveOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["sieve_status"] = call => new JsonObject
        {
            ["supported"] = false,
            ["host"] = (string?)AccountOf(call)["imap"]?["host"] ?? "",
            ["port"] = 0,
            ["capabilities"] = new JsonArray(),
            ["active_script"] = (string?)SieveOf(call)["active"] ?? "",
            ["scripts"] = new JsonArray([.. Scripts(call).Select(script => (JsonNode)script.Key)]),
            ["reason"] = "no ManageSieve server can be reached from here",
        };
        ops["sieve_get"] = call => Scripts(call)[call.Need("name")]?.DeepClone() ?? throw new Fail("invalid", $"There is no Sieve script {call.Need("name")}.");
        ops["sieve_put"] = call =>
        {
            Scripts(call)[call.Need("name")] = call.Text("script") ?? "";
            if (call.Flag("activate") == true) SieveOf(call)["active"] = call.Need("name");
            call.Store.Save();
            return null;
        };
        ops["sieve_delete"] = call =>
        {
            if (!Scripts(call).Remove(call.Need("name"))) throw new Fail("invalid", $"There is no Sieve script {call.Need("name")}.");
            if ((string?)SieveOf(call)["active"] == call.Need("name")) SieveOf(call)["active"] = "";
            call.Store.Save();
            return null;
        };
        ops["sieve_activate"] = call =>
        {
            if (call.Text("name") is { Length: > 0 } name && !Scripts(call).ContainsKey(name)) throw new Fail("invalid", $"There is no Sieve script {name}.");
            SieveOf(call)["active"] = call.Text("name") ?? "";
            call.Store.Save();
            return null;
        };
        ops["sieve_from_rules"] = call =>
        {
            var rules = Chosen(call, "incoming");
            var needs = new SortedSet<string>(StringComparer.Ordinal);
            var script = new List<string>();
            var refused = new JsonArray();
            foreach (var rule in rules)
            {
                var wants = new SortedSet<string>(StringComparer.Ordinal);
                try
                {
                    var tests = Conditions(rule).Select(condition => SieveTest(condition, wants)).ToList();
                    var test = tests.Count == 0 ? "true" : tests.Count == 1 ? tests[0] : ((string?)rule["match"] == "any" ? "anyof" : "allof") + " (" + string.Join(", ", tests) + ")";
                    var actions = (rule["actions"] as JsonArray ?? []).OfType<JsonObject>().Select(action => SieveAction(call, action, wants)).ToList();
                    if ((bool?)rule["stop"] == true) actions.Add("stop;");
                    needs.UnionWith(wants);
                    script.Add($"# {rule["name"]}\nif {test} {{\n{string.Concat(actions.Select(action => "    " + action + "\n"))}}}");
                }
                catch (Fail why)
                {
                    refused.Add(new JsonObject { ["rule_id"] = rule["id"]?.DeepClone(), ["why"] = why.Message });
                }
            }
            var require = needs.Count == 0 ? "" : $"require [{string.Join(", ", needs.Select(Quoted))}];\n\n";
            return new JsonObject { ["script"] = require + string.Join("\n\n", script) + "\n", ["not_expressible"] = refused };
        };

        ops["vacation_get"] = call => call.Store.Object("vacation")[(string)AccountOf(call)["id"]!]?.DeepClone() ?? new JsonObject
        {
            ["enabled"] = false, ["subject"] = "", ["message"] = "", ["addresses"] = new JsonArray(), ["interval_days"] = 7, ["backend"] = "local",
        };
        ops["vacation_set"] = call =>
        {
            call.Store.Object("vacation")[(string)AccountOf(call)["id"]!] = new JsonObject
            {
                ["enabled"] = call.Flag("enabled") ?? false,
                ["subject"] = call.Text("subject") ?? "",
                ["message"] = call.Text("message") ?? "",
                ["starts_at"] = call.Number("starts_at"),
                ["ends_at"] = call.Number("ends_at"),
                ["addresses"] = call["addresses"]?.DeepClone() ?? new JsonArray(),
                ["interval_days"] = call.Number("interval_days") ?? 7,
                ["backend"] = "local",
            };
            call.Store.Save();
            return null;
        };
    }

    /// <summary>The vacation reply, while it is on and within its dates: queued to the sender of each
    /// new message of the inbox (sync calls it), at most once per sender every interval_days, and
    /// never to the account's own addresses, to a mailing list or to an automatic message.</summary>
    public static void Vacation(Store store, JsonObject account, List<JsonObject> messages)
    {
        var id = (string)account["id"]!;
        var now = Call.Now;
        if (store.Object("vacation")[id] is not JsonObject away || (bool?)away["enabled"] != true
            || (long?)away["starts_at"] > now || (long?)away["ends_at"] <= now) return;
        var own = IdentitiesOf(store, account).Select(identity => (string?)identity?["email"]).Append((string?)account["email"])
            .Concat((away["addresses"] as JsonArray ?? []).Select(address => (string?)address)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var answered = store.Object("vacation_sent", id);
        foreach (var message in messages)
        {
            var sender = ((string?)message["sender_email"] ?? "").ToLowerInvariant();
            if (!Valid(sender) || own.Contains(sender) || (long?)answered[sender] > now - ((long?)away["interval_days"] ?? 7) * 86400) continue;
            var headers = Mime(message).Headers;
            if (headers.Contains("List-Id") || headers["Precedence"]?.Trim().ToLowerInvariant() is "bulk" or "list"
                || headers["Auto-Submitted"] is { } automatic && !automatic.Trim().Equals("no", StringComparison.OrdinalIgnoreCase)) continue;
            answered[sender] = now;
            var subject = (string?)away["subject"] is { Length: > 0 } set ? set : "Auto: " + (string?)message["subject"];
            Queue(store, id, "send", Draft([Person(sender)], subject, (string?)away["message"] ?? "", message), now);
        }
    }

    static JsonObject SieveOf(Call call)
    {
        var sieve = call.Store.Object("sieve");
        var id = (string)AccountOf(call)["id"]!;
        return sieve[id] as JsonObject ?? (JsonObject)(sieve[id] = new JsonObject { ["active"] = "", ["scripts"] = new JsonObject() });
    }

    static JsonObject Scripts(Call call) => (JsonObject)SieveOf(call)["scripts"]!;

    static string Quoted(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>A rule's condition as a Sieve test, or a Fail saying why Sieve cannot ask it.</summary>
    static string SieveTest(JsonObject condition, SortedSet<string> needs)
    {
        var field = (string?)condition["field"] ?? "";
        var op = (string?)condition["operator"] ?? "contains";
        var value = (string?)condition["value"] ?? "";
        if (field == "size") return $"size {(op == "greater_than" ? ":over" : ":under")} {value}";
        var (how, key) = op switch
        {
            "contains" or "not_contains" => (":contains", value),
            "is" or "is_not" => (":is", value),
            "starts_with" => (":matches", Wild(value) + "*"),
            "ends_with" => (":matches", "*" + Wild(value)),
            _ => throw new Fail("invalid", $"Sieve cannot test with \"{op}\" here."),
        };
        var test = field switch
        {
            "from" or "to" or "cc" => $"address :all {how} {Quoted(field)} {Quoted(key)}",
            "recipient" => $"address :all {how} [\"to\", \"cc\"] {Quoted(key)}",
            "subject" => $"header {how} \"subject\" {Quoted(key)}",
            "list_id" => $"header {how} \"list-id\" {Quoted(key)}",
            "header" => $"header {how} {Quoted((string?)condition["header"] ?? "")} {Quoted(key)}",
            "body" => $"body :text {how} {Quoted(key)}",
            _ => throw new Fail("invalid", $"Sieve has no test for \"{field}\"."),
        };
        if (field == "body") needs.Add("body");
        return op is "not_contains" or "is_not" ? "not " + test : test;
    }

    static string Wild(string value) => value.Replace("\\", "\\\\").Replace("*", "\\*").Replace("?", "\\?");

    /// <summary>A rule's action as a Sieve command, or a Fail saying why Sieve cannot do it.</summary>
    static string SieveAction(Call call, JsonObject action, SortedSet<string> needs)
    {
        var id = (string)AccountOf(call)["id"]!;
        var flag = (string?)action["type"] switch { "mark_read" => "\\Seen", "star" => "\\Flagged", "set_flag" => (string?)action["flag"] ?? "", _ => null };
        if (flag is not null)
        {
            needs.Add("imap4flags");
            return $"{((bool?)action["on"] != false ? "addflag" : "removeflag")} {Quoted(flag)};";
        }
        var into = (string?)action["type"] switch
        {
            "move_to" or "copy_to" => (string?)action["folder"] ?? "",
            "move_to_junk" => RolePath(call.Store, id, "Junk"),
            "delete" => RolePath(call.Store, id, "Trash"),
            _ => null,
        };
        if (into is not null)
        {
            needs.Add("fileinto");
            if ((string?)action["type"] == "copy_to") needs.Add("copy");
            return $"fileinto {((string?)action["type"] == "copy_to" ? ":copy " : "")}{Quoted(into)};";
        }
        switch ((string?)action["type"])
        {
            case "forward":
                needs.Add("copy");
                return $"redirect :copy {Quoted((string?)action["to"] ?? "")};";
            case "stop":
                return "stop;";
            case "reply":
                throw new Fail("invalid", "Sieve cannot send a reply of your own wording to each message.");
            default:
                throw new Fail("invalid", $"Sieve cannot do \"{action["type"]}\".");
        }
    }
}
