// The stand-in for the mail engine nail_core: the rule ops (see ENGINE.md).
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void RuleOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
    }

    /// <summary>Runs the account's enabled rules that apply to incoming mail on messages that just
    /// arrived in a folder (sync calls it).</summary>
    public static void RunIncoming(Store store, string accountId, string folder, List<JsonObject> messages)
    {
    }
}
