using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// One message that had to wait in the queue, with the queue row it waits under.
/// </summary>
public record QueuedUid(
    [property: JsonPropertyName("uid")] uint Uid,
    [property: JsonPropertyName("id")] long Id);

/// <summary>
/// One message a bulk command could not act on, with the reason given.
/// </summary>
public record FailedUid(
    [property: JsonPropertyName("uid")] uint Uid,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("error")] string Error)
{
    /// <summary>
    /// Trouble treats these as messages no longer in this mailbox.
    /// </summary>
    public bool IsStale => Kind == "invalid";
}

/// <summary>
/// What a bulk command did, said plainly.
/// <para>
/// Every uid the caller handed in lands in exactly one list, so the toast can
/// always say how many the command touched.
/// </para>
/// </summary>
internal record BulkReport(
    [property: JsonPropertyName("applied")] List<uint> Applied,
    [property: JsonPropertyName("queued")] List<QueuedUid> Queued,
    [property: JsonPropertyName("failed")] List<FailedUid> Failed)
{
    /// <summary>
    /// Stays false when the command's JSON leaves this field out.
    /// </summary>
    [JsonPropertyName("created_junk_folder")]
    public bool CreatedJunkFolder { get; init; }

    /// <summary>
    /// Whether the command managed to store its keywords; on unless the
    /// command says otherwise.
    /// </summary>
    [JsonPropertyName("keywords_stored")]
    public bool KeywordsStored { get; init; } = true;

    /// <summary>
    /// Each handed-in uid lands in exactly one list, so this counts every uid once.
    /// </summary>
    public int Total => Applied.Count + Queued.Count + Failed.Count;

    /// <summary>
    /// The queue row a message had to be held under, when it had to be
    /// held under one.
    /// </summary>
    public long? QueuedRow => Queued.Count > 0 ? Queued[0].Id : null;

    /// <summary>
    /// "48 archived, 2 waiting for the network" for the toast. "verb" is the
    /// command said after the count, which is all the wording that varies.
    /// </summary>
    public string Describe(string verb)
    {
        var parts = new List<string>();
        if (Applied.Count > 0) parts.Add($"{Applied.Count} {verb}");
        if (Queued.Count > 0) parts.Add(Queued.Count == 1
            ? "1 waiting for the network"
            : $"{Queued.Count} waiting for the network");
        if (Failed.Count > 0) parts.Add(Failed.Count == 1 ? "1 could not be" : $"{Failed.Count} could not be");
        // Parts is empty only when all three lists are, giving e.g. "Nothing archived".
        return parts.Count == 0 ? $"Nothing {verb}" : string.Join(", ", parts);
    }

    /// <summary>
    /// Why the ones that did not make it failed, in the server's own words.
    /// Stale ones are folded into a single reason.
    /// </summary>
    public string Trouble()
    {
        // An empty string means nothing failed.
        if (Failed.Count == 0) return string.Empty;
        // The folded wording applies only when every failure is stale; a mix lists each server
        // error, stale ones included.
        if (Failed.TrueForAll(e => e.IsStale))
            return Failed.Count == 1
                ? "One of those messages is no longer in this mailbox. Syncing puts the list right."
                : $"{Failed.Count} of those messages are no longer in this mailbox. "
                  + "Syncing puts the list right.";
        var parts = new List<string>();
        foreach (var entry in Failed)
        {
            // After three server errors the rest collapse into a count: five failures give three
            // errors then "and 2 more", while exactly three get no suffix.
            if (parts.Count == 3) { parts.Add($"and {Failed.Count - 3} more"); break; }
            parts.Add(entry.Error);
        }
        return string.Join(" · ", parts);
    }
}
