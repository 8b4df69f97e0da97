/*
 * Message body as read from JSON: HTML and/or text, remote-blocking and cache flags, attachments,
 * recipient lists and threading headers, plus optional invitation, unsubscribe, receipt and
 * security sections.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Streams;

namespace Nail.WinUI;
internal record BodyRecord(
	[property: JsonPropertyName("html")] string? Html,
	[property: JsonPropertyName("text")] string? Text,
	[property: JsonPropertyName("blocked_remote")] bool BlockedRemote,
	[property: JsonPropertyName("cached")] bool Cached,
	[property: JsonPropertyName("attachments")] List<AttachmentInfo> Attachments,
	[property: JsonPropertyName("to")] List<RecipientRecord> To,
	[property: JsonPropertyName("cc")] List<RecipientRecord> Cc,
	[property: JsonPropertyName("reply_to")] List<RecipientRecord> ReplyTo,
	[property: JsonPropertyName("message_id")] string? MessageId,
	[property: JsonPropertyName("in_reply_to")] string? InReplyTo,
	[property: JsonPropertyName("references")] List<string> References
)
{
	/// <summary>
	/// These four sections are init-only properties, not constructor parameters, so any the JSON
	/// omits stay null.
	/// </summary>
	[JsonPropertyName("invitation")] public InvitationRecord? Invitation { get; init; }
	[JsonPropertyName("unsubscribe")] public UnsubscribeRecord? Unsubscribe { get; init; }
	[JsonPropertyName("receipt_requested")] public ReceiptRequest? ReceiptRequested { get; init; }
	[JsonPropertyName("security")] public SecurityRecord? Security { get; init; }

	/// <summary>
	/// Recomputed on each read: FindAll returns a new list of parts whose Inline is false, leaving
	/// Attachments unchanged.
	/// </summary>
	public List<AttachmentInfo> VisibleAttachments => Attachments.FindAll(part => !part.Inline);
}
