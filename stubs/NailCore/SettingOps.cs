// The stand-in for the mail engine nail_core: the settings, a flat map of string keys and values.
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void SettingOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["setting"] = call => call.Store.Object("settings")[call.Need("key")]?.DeepClone();
        ops["settings"] = call => call.Store.Object("settings").DeepClone();
        ops["set_setting"] = call =>
        {
            call.Store.Object("settings")[call.Need("key")] = call["value"]?.DeepClone();
            call.Store.Save();
            return null;
        };
    }
}
