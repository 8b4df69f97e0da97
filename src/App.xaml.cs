using System;
using System.IO;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;

/// The platform entry, a normal windowed application | RequestedTheme is set before any window exists.
namespace Nail.WinUI;

public partial class App : Application, IXamlMetadataProvider
{
    static MainWindow window;
    /// The types the WinUI controls describe | a code-only app has no generated provider of its own;
    /// made on first use, once the application exists
    XamlControlsXamlMetaDataProvider controls;

    /// One instance at a time | a second start hands its activation to the first and ends.
    [STAThread]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        AppInstance running = AppInstance.FindOrRegisterForKey("nail");
        if (!running.IsCurrent)
        {
            AppActivationArguments activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Awaited on a pool thread | the STA thread only waits for the hand-over.
            Task.Run(() => running.RedirectActivationToAsync(activation).AsTask()).Wait();
            return;
        }
        running.Activated += (_, activation) => Reactivated(activation);
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    /// The WinUI control styles | what App.xaml would have merged; the code reads them as application resources
    void InitializeComponent() => Resources.MergedDictionaries.Add(new XamlControlsResources());

    public IXamlType GetXamlType(Type type) => (controls ??= new()).GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => (controls ??= new()).GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => (controls ??= new()).GetXmlnsDefinitions();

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
