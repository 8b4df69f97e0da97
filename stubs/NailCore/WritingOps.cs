// The stand-in for the mail engine nail_core: the writing ops (see ENGINE.md).
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void WritingOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
    }
}
