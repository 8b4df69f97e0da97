// The stand-in for the mail engine nail_core: reads one JSON request, runs its op against the
// store of that cache path, and writes the reply envelope. No op opens a socket.
using System.Text.Json.Nodes;

namespace NailCore;

/// <summary>An error reply: kind is one the app matches on (invalid, auth, network, send, locked,
/// unsupported, quota), the message a sentence for the person.</summary>
public sealed class Fail(string kind, string message) : Exception(message)
{
    public string Kind { get; } = kind;
}

public static partial class Engine
{
    static readonly Dictionary<string, Func<Call, JsonNode?>> Ops = Table();

    static Dictionary<string, Func<Call, JsonNode?>> Table()
    {
        var ops = new Dictionary<string, Func<Call, JsonNode?>>();
        SettingOps(ops);
        AccountOps(ops);
        MessageOps(ops);
        WritingOps(ops);
        ServiceOps(ops);
        ContactOps(ops);
        KeyOps(ops);
        RuleOps(ops);
        return ops;
    }

    public static string Invoke(string cachePath, string requestJson)
    {
        try
        {
            var request = JsonNode.Parse(requestJson) as JsonObject ?? throw new Fail("invalid", "The request is not a JSON object.");
            var op = (string?)request["op"] ?? throw new Fail("invalid", "The request names no op.");
            if (!Ops.TryGetValue(op, out var run)) throw new Fail("unsupported", $"The mail engine does not know the op \"{op}\".");
            var store = Store.For(cachePath);
            JsonNode? value;
            lock (store.Gate)
            {
                // The outbox goes by itself: every account's due entries first, but the account
                // flush_actions names, which that op carries out and reports on itself.
                SendDue(store, op == "flush_actions" ? (string?)request["account_id"] : null);
                value = run(new Call(store, request));
            }
            return new JsonObject { ["ok"] = true, ["value"] = value }.ToJsonString();
        }
        catch (Fail fail)
        {
            return new JsonObject { ["ok"] = false, ["kind"] = fail.Kind, ["error"] = fail.Message }.ToJsonString();
        }
        catch (Exception error)
        {
            return new JsonObject { ["ok"] = false, ["kind"] = "invalid", ["error"] = error.Message }.ToJsonString();
        }
    }
}
