using System;
using System.Globalization;

namespace Nail.WinUI;

/// <summary>Turns the times a meeting invitation carries into words a person may read without a converter.</summary>
internal static class MeetingWords
{
    /// <summary>The moment in the reader's own zone; empty when the invitation gives no readable time.</summary>
    internal static string Moment(InvitationRecord invitation) => Moment(invitation, TimeZoneInfo.Local);

    /// <summary>The moment in a named zone.</summary>
    internal static string Moment(InvitationRecord invitation, TimeZoneInfo here)
    {
        if (invitation.AllDay)
        {
            // An all-day end date is the day after the meeting's last day, so it is read back to the last day on
            // which the meeting happens.
            DateTime? firstDay = invitation.StartsAt is { } startDay
                ? DateTimeOffset.FromUnixTimeSeconds(startDay).UtcDateTime.Date : null;
            if (firstDay is not { } first) return Readable(invitation.StartsAtText) ?? string.Empty;

            // Dates are taken in UTC so the reader's zone cannot move the day. For example, a
            // start of 3 Mar and an end of 6 Mar read as 3 Mar to 5 Mar.
            DateTime last = invitation.EndsAt is { } endDay
                ? DateTimeOffset.FromUnixTimeSeconds(endDay).UtcDateTime.Date.AddDays(-1) : first;
            // With no end, or an end one day after the start, last equals first and one day is
            // shown.
            return last > first
                ? $"{Day(first)} to {Day(last)} · all day"
                : $"{Day(first)} · all day";
        }
        if (invitation.Floating)
        {
            // The written text is preferred; failing that, StartsAt is read as UTC so the
            // organiser's wall-clock time is not shifted.
            return (Readable(invitation.StartsAtText)
                    ?? (invitation.StartsAt is { } written
                        ? Stamp(DateTimeOffset.FromUnixTimeSeconds(written).UtcDateTime) : null)) is { } shown
                ? $"{shown} — the invitation gives no time zone, so this is the time as the organiser wrote it"
                : string.Empty;
        }
        if (invitation.StartsAt is not { } seconds) return Readable(invitation.StartsAtText) ?? string.Empty;

        DateTime local = TimeZoneInfo.ConvertTime(MailItem.Moment(seconds), here).DateTime;
        string words = Stamp(local);
        if (invitation.EndsAt is { } end)
        {
            // An end on the same day is shown as a time only.
            DateTime finished = TimeZoneInfo.ConvertTime(MailItem.Moment(end), here).DateTime;
            words += finished.Date == local.Date
                ? $" – {finished.ToString("HH:mm", CultureInfo.CurrentCulture)}"
                : $" – {Stamp(finished)}";
        }
        words += $" ({(here.IsDaylightSavingTime(MailItem.Moment(seconds)) ? here.DaylightName : here.StandardName)})";
        if (invitation.Timezone is { Length: > 0 } zone) words += $" · organiser's time zone: {zone}";
        return words;
    }

    /// <summary>The forms the file format writes a date and a time in, tried in this order.</summary>
    private static readonly string[] Shapes = ["yyyyMMdd'T'HHmmss'Z'", "yyyyMMdd'T'HHmm'Z'", "yyyyMMdd'T'HHmmss",
        "yyyyMMdd'T'HHmm", "yyyyMMdd"];

    internal static string? Readable(string? written)
    {
        // Eight characters is the shortest form in Shapes, so anything shorter gives null and
        // callers fall back to an empty string.
        if (written is null or { Length: < 8 }) return null;

        foreach (string shape in Shapes)
        {
            if (!DateTime.TryParseExact(written, shape, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime when)) continue;

            // A trailing Z form is labelled UTC and not converted to the reader's zone.
            return shape == "yyyyMMdd" ? Day(when)
                : !shape.EndsWith("'Z'", StringComparison.Ordinal) ? Stamp(when) : $"{Stamp(when)} UTC";
        }
        // Text that fits no form is returned as written rather than null, so the reader still sees
        // something.
        return written;
    }

    private static string Day(DateTime when) => when.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);

    private static string Stamp(DateTime when) => when.ToString("ddd d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);

    /// <summary>A meeting summary cut down to letters, digits and single dashes, at most 40 characters long.</summary>
    internal static string Safe(string summary)
    {
        var kept = new System.Collections.Generic.List<char>();
        foreach (char c in summary)
        {
            if (char.IsLetterOrDigit(c)) kept.Add(c);
            else if (kept.Count > 0 && kept[^1] != '-') kept.Add('-');

            if (kept.Count >= 40) break;
        }
        string slug = new(kept.ToArray());
        // Dashes are never added first, but one may trail. For example, "Budget review!" becomes
        // "Budget-review". Input with no letters or digits becomes "invitation".
        return (slug = slug.Trim('-')).Length > 0 ? slug : "invitation";
    }
}
