using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace Nail.WinUI;

/// <summary>
/// The Windows notices Nail raises: new mail and snoozed mail coming back. A notice for new mail
/// carries its account and mailbox ("account", "folder"), so clicking it opens that mailbox.
/// </summary>
internal static class Notices
{
    private static bool started;

    /// <summary>Takes notices clicked while Nail runs to <paramref name="opened"/>, with the
    /// notice's arguments. A launch by a click arrives through the app's activation instead.</summary>
    internal static void Start(Action<IDictionary<string, string>> opened)
    {
        // Without notices (no Windows App SDK runtime for them) Nail runs on quietly.
        try
        {
            AppNotificationManager.Default.NotificationInvoked += (_, args) => opened(args.Arguments);
            AppNotificationManager.Default.Register();
            started = true;
        }
        catch (Exception) { }
    }

    internal static void Show(string title, string text, string account = null, string folder = null)
    {
        if (!started)
            return;
        var builder = new AppNotificationBuilder();
        if (account != null)
            builder.AddArgument("account", account).AddArgument("folder", folder);
        try { AppNotificationManager.Default.Show(builder.AddText(title).AddText(text).BuildNotification()); }
        catch (Exception) { }
    }

    internal static void Stop()
    {
        if (!started)
            return;
        started = false;
        try { AppNotificationManager.Default.Unregister(); }
        catch (Exception) { }
    }
}
