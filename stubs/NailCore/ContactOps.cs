// The stand-in for the mail engine nail_core: the contact ops (see ENGINE.md).
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void ContactOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
    }
}
