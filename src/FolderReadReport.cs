using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// What "Mark all as read" did, said plainly.
/// </summary>
internal record FolderReadReport(
    [property: JsonPropertyName("marked")] uint Marked,
    [property: JsonPropertyName("queued")] Queued Queued);
