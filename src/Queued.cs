/*
 * Queue result whose not-before Unix time yields a shrinking undo window.
 */
using System;
using System.Text.Json.Serialization;
namespace Nail.WinUI;
internal record Queued(
	[property: JsonPropertyName("queued")] bool IsQueued,
	[property: JsonPropertyName("id")] long Id,
	[property: JsonPropertyName("not_before")] long NotBefore) {
	public TimeSpan UndoWindow {
		get {
			// NotBefore 1000 and now 990 give 10 seconds; any later time clamps to zero.
			long remaining = NotBefore - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			if (remaining <= 0) return TimeSpan.Zero;
			return TimeSpan.FromSeconds(remaining);
		}
	}
}
