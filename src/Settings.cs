using System.Text.Json;

namespace Nail.WinUI;

/// <summary>
/// Preferences: the theme, the mark-as-read delay, how often to check for mail, how many messages a
/// folder keeps, threading, read receipts and the snooze folder. They survive relaunch.
/// </summary>
// The preferences window reads them and writes through the core's settings methods.
internal sealed class Settings
{
    internal string Theme { get; private set; } = "system";
    internal string MarkReadDelay { get; private set; } = "afterTwoSeconds";
    internal string SyncInterval { get; private set; } = "fiveMinutes";
    internal uint MessageLimit { get; private set; } = 300;
    internal bool Threading { get; private set; } = true;
    internal string ReadReceipts { get; private set; } = MailCore.ReceiptsAsk;

    /// <summary>Which folder Nail/Snooze moves a message into.</summary>
    internal const string DefaultSnoozeFolder = "Nail/Snoozed";

    /// <summary>
    /// Whether <paramref name="folder"/> is where the snooze action takes messages: a folder messages
    /// were snoozed into, or the one the setting spells out, its "/" read as the folder's own
    /// separator — "Follow Up/Snoozed" is the folder below Follow Up even where the server uses ".".
    /// </summary>
    internal static bool IsSnoozeFolder(FolderRecord folder, string setting, IEnumerable<string> snoozedIn)
    {
        // Where messages actually were put.
        foreach (string path in snoozedIn)
            if (path == folder.Path)
                return true;

        // The account's own separator between a folder and its subfolders (IMAP's "." or "/").
        string? delimiter = folder.Delimiter;
        // An empty delimiter or an empty setting never matches. With delimiter ".", the setting
        // "Follow Up/Snoozed" matches only the path "Follow Up.Snoozed".
        return delimiter is { Length: > 0 } && setting.Length > 0 && folder.Path == setting.Replace("/", delimiter);
    }

    /// <summary>
    /// Each Id is the stored value the code compares against. Label is what the user sees.
    /// </summary>
    internal static readonly IReadOnlyList<(string Id, string Label)> Themes =
    [
        ("system", "Match system"),
        ("light", "Light"),
        ("dark", "Dark"),
    ];

    internal static readonly IReadOnlyList<(string Id, string Label)> MarkReadDelays =
    [
        ("instant", "Immediately"),
        ("afterTwoSeconds", "After 2 seconds"),
        ("afterFiveSeconds", "After 5 seconds"),
        ("never", "Never"),
    ];

    internal static readonly IReadOnlyList<(string Id, string Label)> SyncIntervals =
    [
        ("oneMinute", "Every minute"),
        ("fiveMinutes", "Every 5 minutes"),
        ("fifteenMinutes", "Every 15 minutes"),
        ("thirtyMinutes", "Every 30 minutes"),
        ("manual", "Only when I ask"),
    ];

    internal static readonly IReadOnlyList<(string Id, string Label)> ReadReceiptChoices =
    [
        (MailCore.ReceiptsAsk, "Ask me each time"),
        (MailCore.ReceiptsAlways, "Always send one"),
        (MailCore.ReceiptsNever, "Never send one"),
    ];

    internal static readonly IReadOnlyList<(string Id, string Label)> MessageLimits =
    [
        ("100", "100"),
        ("300", "300"),
        ("1000", "1000"),
        ("5000", "5000"),
    ];

    // How long a message must stay open before it is marked read: zero for "instant", null for
    // "never".
    internal TimeSpan? MarkReadAfter => MarkReadDelay switch
    {
        "instant" => TimeSpan.Zero,
        "afterTwoSeconds" => TimeSpan.FromSeconds(2),
        "afterFiveSeconds" => TimeSpan.FromSeconds(5),
        _ => null,
    };

    // How often to check for mail: every minute, five, fifteen or thirty. Null means only when asked.
    internal TimeSpan? SyncEvery => SyncInterval switch
    {
        "oneMinute" => TimeSpan.FromMinutes(1),
        "fiveMinutes" => TimeSpan.FromMinutes(5),
        "fifteenMinutes" => TimeSpan.FromMinutes(15),
        "thirtyMinutes" => TimeSpan.FromMinutes(30),
        _ => null,
    };

    // The most recent write — kept so they land in the order made, without holding up the screen.
    private Task writing = Task.CompletedTask;

    // Loads the saved set into these fields, ignoring anything that no longer makes sense.
    internal async Task LoadAsync()
    {
        Dictionary<string, string> settings;
        try
        {
            // This read runs off the UI thread. If it throws, every preference keeps its default.
            settings = await Task.Run(MailCore.Settings);
        }
        catch (Exception)
        {
            return;
        }

        // A theme, delay or interval that is none of the choices offered keeps its default.
        if (settings.TryGetValue("theme", out string? theme) && Themes.Any(choice => choice.Id == theme))
            Theme = theme;
        if (settings.TryGetValue("mark_read_delay", out string? delay) && MarkReadDelays.Any(choice => choice.Id == delay))
            MarkReadDelay = delay;
        if (settings.TryGetValue("sync_interval", out string? interval) && SyncIntervals.Any(choice => choice.Id == interval))
            SyncInterval = interval;
        // A zero or unparseable limit keeps the current value, which is 300 unless loaded.
        if (settings.TryGetValue("message_limit", out string? limit) && uint.TryParse(limit, out uint amount) && amount > 0)
            MessageLimit = amount;
        // A blank or whitespace-only folder keeps Nail/Snoozed.
        if (settings.TryGetValue("snooze_folder", out string? snooze) && snooze.Trim().Length > 0)
            SnoozeFolder = snooze;
        // Any stored value other than "on", including an empty one, turns threading off.
        if (settings.TryGetValue("threading", out string? threading))
            Threading = threading == "on";
        // Unknown values fall back to "ask" rather than being kept.
        if (settings.TryGetValue(MailCore.ReadReceiptsKey, out string? receipts))
            ReadReceipts = receipts switch
            {
                MailCore.ReceiptsAlways => MailCore.ReceiptsAlways,
                MailCore.ReceiptsNever => MailCore.ReceiptsNever,
                _ => MailCore.ReceiptsAsk,
            };
    }

    internal async Task SaveAsync(
        string theme, string markReadDelay, string syncInterval, uint messageLimit, bool threading,
        string readReceipts)
    {
        // Only what changed is written.
        List<(string Key, string Value)> changed = [];
        // These comparisons use the values in effect before this call, so the fields must not be
        // updated above this list.
        if (Theme != theme)
            changed.Add(("theme", theme));
        if (MarkReadDelay != markReadDelay)
            changed.Add(("mark_read_delay", markReadDelay));
        if (SyncInterval != syncInterval)
            changed.Add(("sync_interval", syncInterval));
        if (MessageLimit != messageLimit)
            changed.Add(("message_limit", messageLimit.ToString()));
        if (Threading != threading)
            changed.Add(("threading", threading ? "on" : "off"));
        if (ReadReceipts != readReceipts)
            changed.Add((MailCore.ReadReceiptsKey, readReceipts));

        // In effect in the running instance from the moment OK is pressed.
        Theme = theme;
        MarkReadDelay = markReadDelay;
        SyncInterval = syncInterval;
        MessageLimit = messageLimit;
        Threading = threading;
        ReadReceipts = readReceipts;

        // When nothing changed, no write is queued and the previous write is not awaited.
        if (changed.Count == 0)
            return;

        // Written in the background, after any write before it: two writes must not reorder
        // themselves.
        Task before = writing;
        Task done = Task.Run(async () =>
        {
            // A failed earlier write is ignored here so this one still runs. Its exception already
            // reached its own caller.
            try { await before; } catch (Exception) { }
            // Keys are written one at a time. An exception from SetSetting skips the remaining
            // keys and surfaces through the await below.
            foreach ((string key, string value) in changed)
                MailCore.SetSetting(key, value);
        });
        // Replaced before awaiting, so a SaveAsync started meanwhile queues behind this write.
        writing = done;
        await done;
    }

    /// <summary>The snooze destination as the setting spells it ("/"-separated), or the default
    /// Nail/Snoozed where this user never changed it.</summary>
    internal string SnoozeFolder { get; private set; } = DefaultSnoozeFolder;
}
