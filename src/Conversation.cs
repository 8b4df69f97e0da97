using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Windows.UI.Text;

namespace Nail.WinUI;

public sealed class Conversation
{
    /// <summary>
    /// Stands in for a null keyword list in Same, so a null list and an empty one compare equal. It
    /// is shared, so it must never be added to.
    /// </summary>
    static readonly List<string> EmptyKeywords = [];

    /// <summary>
    /// Only FromThreads and Flat build these, and both always pass at least one message, which
    /// Latest relies on.
    /// </summary>
    Conversation(string id, List<MailItem> messages, int count)
    {
        Id = id;
        Messages = messages;
        Count = count;
    }

    public string Id { get; }

    /// Every message in the thread this window holds, oldest first.
    public List<MailItem> Messages { get; }

    /// The newest of them, which is what the collapsed thread shows.
    public MailItem Latest => Messages[^1];

    /// How many messages the whole thread holds. This is at least as many
    /// as are here: a thread can be older than the window that was asked
    /// for, and some of it may live only in the Archive.
    public int Count { get; }

    /// <summary>
    /// Each mark is set when any message in the thread has it, not just the newest.
    /// </summary>
    public bool HasUnread => Messages.Exists(m => !m.Seen);
    public bool IsStarred => Messages.Exists(m => m.Starred);
    public bool HasAttachments => Messages.Exists(m => m.HasAttachments);

    /// The account labels of the messages, each once.
    public string AccountLabel
    {
        get
        {
            List<string> labels = [];
            foreach (MailItem message in Messages)
            {
                string label = message.AccountLabel;

                // Labels keep the order of their first appearance. Empty labels are left out, so a
                // thread with none gives an empty string.
                if (label.Length > 0 && !labels.Contains(label))
                    labels.Add(label);
            }

            return string.Join(" · ", labels);
        }
    }

    // The rest forward to the newest message, so a collapsed thread reads
    // as that message until it is opened.
    public string Sender => Latest.Sender;
    public string SenderEmail => Latest.SenderEmail;
    public string Subject => Latest.Subject;
    public string Preview => Latest.Preview;

    public string AccessibleName
    {
        get
        {
            // A subject or sender of only spaces counts as missing, so the spoken name never
            // starts with a blank.
            string subject = Subject.Trim().Length > 0 ? Subject : "No subject";
            string who = Sender.Trim().Length > 0 ? Sender : SenderEmail;

            return (HasUnread ? "Unread. " : string.Empty) + who + ". " + subject;
        }
    }

    public override string ToString() => AccessibleName;

    public string Time
    {
        get
        {
            DateTime local = MailItem.Moment(Latest.Timestamp).LocalDateTime;
            DateTime now = DateTime.Now;

            // Today shows the time of day, the past six days show the weekday, and anything older
            // shows the date, with the year only when it is not this year.
            if (local.Date == now.Date)
                return local.ToString("t", CultureInfo.CurrentCulture);

            TimeSpan age = now - local;

            // A message dated in the future has a negative age, so it skips the weekday and shows
            // a date.
            if (age > TimeSpan.Zero && age < TimeSpan.FromDays(6))
                return local.ToString("ddd", CultureInfo.CurrentCulture);

            if (local.Year != now.Year)
                return local.ToString("d MMM yyyy", CultureInfo.CurrentCulture);

            return local.ToString("d MMM", CultureInfo.CurrentCulture);
        }
    }

    /// One conversation per thread, made of those of its messages that the
    /// window holds, oldest first. A thread none of whose messages are
    /// held is left out.
    ///
    /// Messages are matched by account, folder and number, so two accounts
    /// or two folders with the same number do not collide.
    public static List<Conversation> FromThreads(
        IReadOnlyList<ThreadRecord> threads,
        IReadOnlyList<MailItem> window)
    {
        // If the window holds the same place twice, the later message wins.
        Dictionary<(string AccountId, string Folder, uint Uid), MailItem> found = [];

        foreach (MailItem message in window)
            found[Place(message)] = message;

        List<Conversation> conversations = [];

        foreach (ThreadRecord thread in threads)
        {
            List<MailItem> held = [];

            foreach ((string account, string folder, uint uid) in Wanted(thread))
            {
                if (found.TryGetValue((account, folder, uid), out MailItem? message))
                    held.Add(message);
            }

            if (held.Count == 0)
                continue;

            // List.Sort is not stable, so equal timestamps are ordered by number. This keeps the
            // order the same from poll to poll, which Unchanged needs because it compares by
            // position.
            held.Sort((left, right) =>
            {
                if (left.Timestamp != right.Timestamp)
                    return left.Timestamp.CompareTo(right.Timestamp);

                return left.Uid.CompareTo(right.Uid);
            });

            // Count is never below the number held, even if the thread reports fewer.
            conversations.Add(new Conversation(
                thread.ThreadId,
                held,
                Math.Max(thread.MessageCount, held.Count)));
        }

        return conversations;
    }

    static (string AccountId, string Folder, uint Uid) Place(MailItem message) =>
        (message.AccountId, message.Folder, message.Uid);

    static IEnumerable<(string? AccountId, string? Folder, uint Uid)> Wanted(ThreadRecord thread)
    {
        // An empty place list is how an old core speaks: the bare ids still
        // are everything there is worth asking for.
        if (thread.Places.Count == 0)
        {
            foreach (uint uid in thread.Uids)
            {
                yield return (null, null, uid);
            }

            yield break;
        }

        foreach (ThreadLocation place in thread.Places)
        {
            foreach (uint uid in place.Uids)
            {
                yield return (place.AccountId, place.Folder, uid);
            }
        }
    }

    /// The conversations of a flat message list, one to a message, newest
    /// first.
    public static List<Conversation> Flat(IEnumerable<MailItem> messages) =>
        messages
            .OrderByDescending(message => message.Timestamp)
            .ThenByDescending(message => message.Uid)
            .Select(message => new Conversation(
                Identify(message),
                [message],
                count: 1))
            .ToList();

    // Which account a message is in, a folder within it, and its number, so
    // two accounts' messages do not collide in the ListView's cache.
    static string Identify(MailItem message)
    {
        // The invariant culture keeps the id the same whatever the user's culture is.
        string uid = message.Uid.ToString(CultureInfo.InvariantCulture);

        // For example, account "a", folder "INBOX" and number 42 give "a/INBOX/42". A message with
        // no account gives just "42".
        return string.IsNullOrEmpty(message.AccountId)
            ? uid
            : $"{message.AccountId}/{message.Folder}/{uid}";
    }

    /// Changes the visible list to match `fresh`, in place.
    ///
    /// Rebuilding the collection instead would make the ListView rebuild
    /// every row, not just the changed ones, which visibly re-flows the
    /// list. Comparing first makes a poll that found nothing new cheap.
    public static void Patch(IList<Conversation> shown, IReadOnlyList<Conversation> fresh)
    {
        // Rows are matched by position, not by Id. One new thread at the top therefore shifts, and
        // replaces, every row below it.
        for (int i = 0; i < fresh.Count; i++)
        {
            if (i >= shown.Count)
            {
                shown.Add(fresh[i]);
            }
            else if (!Unchanged(shown[i], fresh[i]))
            {
                shown[i] = fresh[i];
            }
        }

        // Surplus rows are removed from the end so the rows kept do not move.
        while (shown.Count > fresh.Count)
            shown.RemoveAt(shown.Count - 1);
    }

    /// Whether two conversations would draw identically.
    ///
    /// Compares the conversation and each of its messages whole: two
    /// conversations that differ anywhere are replaced, and two equal in
    /// all of it are indistinguishable on screen.
    internal static bool Unchanged(Conversation shown, Conversation fresh)
    {
        // The cheap checks come first, so the per-message comparison runs only when they agree.
        if (shown.Id != fresh.Id
            || shown.Count != fresh.Count
            || shown.Messages.Count != fresh.Messages.Count)
            return false;

        for (int i = 0; i < shown.Messages.Count; i++)
        {
            // Messages are compared in order, which holds because both sides were sorted the same
            // way.
            if (!Same(shown.Messages[i], fresh.Messages[i]))
                return false;
        }

        return true;
    }

    // Two messages are the same when they are record-equal once their
    // keyword collections — record fields compared by reference, so
    // structurally identical but distinct lists would read as different —
    // are set aside and compared as sequences. Every other field is a
    // value or a string, which record equality already compares by value.
    static bool Same(MailItem shown, MailItem fresh) =>
        (shown with { Keywords = null })
        == (fresh with { Keywords = null })
        && (shown.Keywords ?? EmptyKeywords)
            .SequenceEqual(fresh.Keywords ?? EmptyKeywords);

    // Styling ------------------------------------------------------------

    /// Unread mail is drawn heavier, without relying on colour alone.
    public FontWeight Weight => HasUnread ? FontWeights.SemiBold : FontWeights.Normal;

    /// A count badge, or nothing for a thread of one.
    public string CountLabel => Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// A thread of one shows no badge, even though CountLabel still reads "1".
    /// </summary>
    public Visibility CountVisibility =>
        Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility UnreadVisibility =>
        HasUnread ? Visibility.Visible : Visibility.Collapsed;

    public Visibility StarVisibility =>
        IsStarred ? Visibility.Visible : Visibility.Collapsed;

    public Visibility AttachmentVisibility =>
        HasAttachments ? Visibility.Visible : Visibility.Collapsed;

    /// The address gets its own line only when the display name hides it.
    public Visibility SenderEmailVisibility =>
        Sender.Length > 0 && Sender != SenderEmail
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility AccountVisibility =>
        AccountLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
