using System;
using System.Text.Json.Nodes;

namespace Nail.WinUI;

/// <summary>
/// The words Nail Cloud is spoken in across the settings pages - Account's link card
/// and Sync's - kept in one place because they are about what people must be able to
/// trust.
/// </summary>
internal static class CloudWords
{
    // These are the exact strings the server reports. Worth having names for because
    // they are what decides everything.
    internal const string SignedOut = "signed_out";
    internal const string Active = "active";
    internal const string SubscriptionRequired = "subscription_required";
    internal const string Suspended = "suspended";
    internal const string Unreachable = "unreachable";

    /// <summary>
    /// A null status reads as signed out. Active, signed_out and any unknown state all fall through
    /// to the sync switch.
    /// </summary>
    internal static string Summary(CloudStatus status) =>
        status is null || !status.SignedIn
            ? "Keeps your accounts and settings the same on every device. Not signed in."
            : $"Signed in as {status.Email}." + status.State switch
            {
                SubscriptionRequired => " There is no active subscription, so nothing is syncing.",
                Suspended => " This account has been suspended by whoever runs the service.",
                Unreachable => " Nail Cloud cannot be reached right now.",
                _ => status.Sync.Enabled ? " Sync is on." : " Sync is off on this PC.",
            };

    // What to say when sync is stopped, and what to say when it is merely not on.
    // Sync's page reported a paused account as "Sync is off" because it only looked
    // at whether sync was enabled.
    internal static string Trouble(CloudStatus status) => status.State switch
    {
        SubscriptionRequired => "This account has no active subscription, so nothing is syncing. "
            + "Nothing has been deleted; it all works again as soon as the account is active.",
        Suspended => "This account has been suspended by whoever runs this Nail Cloud.",
        Unreachable => "Nail Cloud cannot be reached right now. Your mail is unaffected, and sync will catch up when it is back.",
        _ => null,
    };

    internal static string Told(CloudSyncReport report)
    {
        // Both flags are tested together first; checking either alone first would report a merge
        // as a one-way change.
        if (report.Pulled && report.Pushed) return "Your devices had both changed; they have been merged.";
        if (report.Pulled) return "This PC now has the changes from your other devices.";
        if (report.Pushed) return "Your other devices will pick up what changed here.";
        return "Everything is already in step.";
    }

    internal static string Ago(long? seconds, DateTimeOffset now)
    {
        if (seconds is null) return "never";
        // Timestamps ahead of now clamp to zero and read as just now. Math.Round rounds halves to
        // even: 90s is 1.5 and shows 2 minutes, 9000s is 2.5 and shows 2 hours, and 129600s (36
        // hours) is the first value shown in days, as 2.
        var ago = Math.Max(0L, now.ToUnixTimeSeconds() - seconds.Value);
        return ago < 90 ? "just now"
            : ago < 3600 ? $"{Math.Round(ago / 60.0)} minutes ago"
            : ago < 129600 ? $"{Math.Round(ago / 3600.0)} hours ago"
            : $"{Math.Round(ago / 86400.0)} days ago";
    }

    /// <summary>
    /// Schemes are removed wherever they appear and in any case; a path or port is kept.
    /// </summary>
    internal static string Host(string url) =>
        url.Replace("https://", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is said to people who may never have configured a server, and the raw
    /// send error they used to see (with its curly quotes) meant nothing to them and
    /// repeated the same sentence twice.
    /// </summary>
    internal static string Explain(Exception error)
    {
        // Sends and bootstrap are async, so an AggregateException is what a caller
        // ends up with once a task has been waited on.
        var message = error is AggregateException aggregate && aggregate.InnerException is { } inner
            ? inner.Message
            : error.Message;
        // Only the first matching prefix is removed, and the match is case-sensitive.
        foreach (var prefix in new[] { "sign-in failed: ", "network: ", "invalid input: " })
        {
            if (message.StartsWith(prefix, StringComparison.Ordinal))
            {
                message = message[prefix.Length..];
                break;
            }
        }
        // An empty message, including one emptied by a stripped prefix, falls back to a generic
        // sentence.
        return message.Length == 0 ? "That did not work."
            : char.ToUpperInvariant(message[0]) + message[1..];
    }
}
