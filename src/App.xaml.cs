using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;

/// The platform entry, a normal windowed application | RequestedTheme is set before any window exists.
namespace Nail.WinUI;

public partial class App : Application
{
    static MainWindow window;
    public App()
    {
        InitializeComponent();
        MailCore.CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "nail", "mail.sqlite");
        // Made up front | on a first run the cache folder may not exist.
        Directory.CreateDirectory(Path.GetDirectoryName(MailCore.CachePath));
        // Set here only | the theme must be chosen before the first window exists. Any other
        // stored value, or a failed read, keeps the system theme.
        try { switch (MailCore.Setting("theme")) { case "dark": RequestedTheme = ApplicationTheme.Dark; break; case "light": RequestedTheme = ApplicationTheme.Light; break; } }
        catch { }
    }
    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        window = new MainWindow();
        window.Activate();
        Startup.Mark("window activated");
        /// A notice clicked on a cold start | the activation arrived with launch and the frame is final now
        try { Open(window, AppInstance.GetCurrent().GetActivatedEventArgs()); } catch { }
    }

    /// A notice clicked while the window is alive | brought forward and taken there
    internal static void Reactivated(AppActivationArguments activation)
    {
        // Read once | a notice before OnLaunched finds no window and is dropped.
        MainWindow shown = window; if (shown == null) return;
        // Queued to the window's thread | the UI is touched there, whatever thread called.
        shown.DispatcherQueue.TryEnqueue(() => { shown.BringForward(); Open(shown, activation); });
    }

    /// The kind checked before it is read | a launch with an unrelated kind carries no notice
    static void Open(MainWindow shown, AppActivationArguments activation)
    {
        if (activation.Kind == ExtendedActivationKind.AppNotification
            && activation.Data is AppNotificationActivatedEventArgs notice)
            shown.OpenFromNotice(notice.Arguments);
    }
}
