using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>One server of an account.</summary>
internal record ServerRecord(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("security")] string Security,
    [property: JsonPropertyName("auth")] string Auth = MailCore.PasswordAuth);

/// <summary>One account with its incoming and outgoing servers.</summary>
internal record AccountRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("imap")] ServerRecord Imap,
    [property: JsonPropertyName("smtp")] ServerRecord Smtp,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>A mailbox, as IMAP LIST reported it.</summary>
public record FolderRecord(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("delimiter")] string Delimiter,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("selectable")] bool Selectable,
    [property: JsonPropertyName("unread")] uint Unread,
    [property: JsonPropertyName("total")] uint Total,
    [property: JsonPropertyName("subscribed")] bool Subscribed = true)
{
    /// <summary>Inbox, Sent, Drafts and Trash cannot be renamed or deleted by the user.</summary>
    public bool IsProtected => Role is "Inbox" or "Sent" or "Drafts" or "Trash";
}

/// <summary>A person with an optional display name.</summary>
public record RecipientRecord(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name)
{
    public string Display =>
        string.IsNullOrWhiteSpace(Name) ? Email : $"{Name} <{Email}>";
}

/// <summary>One MIME part analysed out of a message.</summary>
public record AttachmentInfo(
    [property: JsonPropertyName("part_id")] int PartId,
    [property: JsonPropertyName("filename")] string Filename,
    [property: JsonPropertyName("mime_type")] string MimeType,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("content_id")] string ContentId,
    [property: JsonPropertyName("inline")] bool Inline)
{
    /// <summary>
    /// Shows the filename, a middle dot, then the size in whatever form Sizes.Readable gives.
    /// </summary>
    public string Display => $"{Filename} · {Sized}";
    /// <summary>
    /// Size is an int, so a JSON size above int.MaxValue makes System.Text.Json throw rather than
    /// wrap.
    /// </summary>
    private string Sized => Sizes.Readable(Size);
}
