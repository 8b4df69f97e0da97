namespace Nail.WinUI;

static class Filtering
{
    // The shown batch narrowed to one label and/or to unread messages only, preserving
    // order.
    internal static List<MailItem> Apply(IEnumerable<MailItem> shown, string? labelFilter, bool unreadOnly)
    {
        IEnumerable<MailItem> filtered = shown;
        // Null and empty labels both leave the label unnarrowed.
        if (!string.IsNullOrEmpty(labelFilter))
        {
            filtered = filtered.Where(message => message.Labels.Contains(labelFilter));
        }

        if (unreadOnly)
            filtered = filtered.Where(message => !message.Seen);
        // Both filters are lazy until this single pass.
        return filtered.ToList();
    }

    // Whether any client-side narrowing is on.
    internal static bool IsFiltered(string? labelFilter, bool unreadOnly) =>
        !string.IsNullOrEmpty(labelFilter) || unreadOnly;
}
