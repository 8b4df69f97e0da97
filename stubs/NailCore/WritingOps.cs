// The stand-in for the mail engine nail_core: the writing ops (see ENGINE.md).
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void WritingOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
    }

    /// <summary>Queues an outgoing mail (kind "send", or what the caller names) as an outbox entry of
    /// the account, to be carried out by flush_actions from notBefore on; returns the entry.
    /// Rules, invitations, unsubscribe and receipts queue their mail through it.</summary>
    public static JsonObject Queue(Store store, string accountId, string kind, JsonObject draft, long notBefore) =>
        throw new Fail("unsupported", "Sending is not in the stand-in yet.");
}
