// The stand-in for the mail engine nail_core: its state, one JSON document per cache path, held
// in memory and written back beside the cache path (the cache path with ".json" added).
using System.Text.Json.Nodes;

namespace NailCore;

public sealed class Store
{
    static readonly Dictionary<string, Store> Open = [];

    /// <summary>Held while an op runs; Monitor.Wait on it lets a waiting call release it.</summary>
    public readonly object Gate = new();
    public readonly string File;
    public JsonObject Root;

    Store(string cachePath)
    {
        File = cachePath + ".json";
        Root = System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? [] : [];
    }

    public static Store For(string cachePath)
    {
        lock (Open)
        {
            if (!Open.TryGetValue(cachePath, out var store)) Open[cachePath] = store = new Store(cachePath);
            return store;
        }
    }

    /// <summary>The folder beside the store for what is kept in files (the keyring).</summary>
    public string Beside(string name)
    {
        var path = File[..^".json".Length] + "." + name;
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes the state back and wakes the calls waiting for a change.</summary>
    public void Save()
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(File));
        if (folder is not null) Directory.CreateDirectory(folder);
        var temp = File + ".tmp";
        System.IO.File.WriteAllText(temp, Root.ToJsonString());
        System.IO.File.Move(temp, File, true);
        Monitor.PulseAll(Gate);
    }

    /// <summary>The object under name, made when missing.</summary>
    public JsonObject Object(string name) => Root[name] as JsonObject ?? (JsonObject)(Root[name] = new JsonObject());

    /// <summary>The array under name, made when missing.</summary>
    public JsonArray Array(string name) => Root[name] as JsonArray ?? (JsonArray)(Root[name] = new JsonArray());

    /// <summary>The object under key (an account's id) in the object under name, made when missing.</summary>
    public JsonObject Object(string name, string key) => Object(name)[key] as JsonObject ?? (JsonObject)(Object(name)[key] = new JsonObject());

    /// <summary>The array under key (an account's id) in the object under name, made when missing.</summary>
    public JsonArray Array(string name, string key) => Object(name)[key] as JsonArray ?? (JsonArray)(Object(name)[key] = new JsonArray());

    /// <summary>A new id, counted in the store so it never repeats.</summary>
    public string NewId(string prefix)
    {
        var next = ((long?)Root["next_id"] ?? 0) + 1;
        Root["next_id"] = next;
        return prefix + next;
    }
}

/// <summary>One request against one store, with readers for its fields.</summary>
public sealed class Call(Store store, JsonObject request)
{
    public Store Store { get; } = store;
    public JsonObject Request { get; } = request;

    public JsonNode? this[string key] => Request[key];
    public string? Text(string key) => Request[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    public string Need(string key) => Text(key) is { Length: > 0 } text ? text : throw new Fail("invalid", $"The request has no {key}.");
    public long? Number(string key) => Request[key] is JsonValue value && value.TryGetValue(out long number) ? number : null;
    public bool? Flag(string key) => Request[key] is JsonValue value && value.TryGetValue(out bool flag) ? flag : null;
    public List<long> Numbers(string key) => Request[key] is JsonArray list ? [.. list.Select(item => (long)item!)] : [];
    public List<string> Texts(string key) => Request[key] is JsonArray list ? [.. list.Select(item => (string)item!)] : [];
    public JsonObject? Object(string key) => Request[key] as JsonObject;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
