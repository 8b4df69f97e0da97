using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A mailbox path.
/// </summary>
internal record MailboxPath(
    [property: JsonPropertyName("path")] string Path);
