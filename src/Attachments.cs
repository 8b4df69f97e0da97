/*
 * JSON-mapped records for attachment payloads carried as base64 text, and a result pairing a
 * fetched count with optional HTML.
 */
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
namespace Nail.WinUI;

internal record AttachmentData(
	[property: JsonPropertyName("filename")] string Filename,
	[property: JsonPropertyName("mime_type")] string MimeType,
	[property: JsonPropertyName("data_base64")] string DataBase64
	);
internal record InlinePart(
	[property: JsonPropertyName("mime_type")] string MimeType,
	[property: JsonPropertyName("data_base64")] string DataBase64
	);
internal record InlinedImages(
	[property: JsonPropertyName("fetched")] int Fetched)
{
	/// <summary>
	/// Html is init-only and nullable, so a payload without an html key leaves it null while
	/// Fetched still binds.
	/// </summary>
	[JsonPropertyName("html")] public string? Html { get; init; }
}
