using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using StorageFolder = Windows.Storage.StorageFolder;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Lays the given page out in a hidden web view the size of a letter page, with
    /// scripts turned off, and opens the system's print dialog on it.
    /// </summary>
    private async Task PrintDocumentAsync(string html)
    {
        // A hidden view the size of the print page. The wait for it to load is
        // bounded, so a page that never finishes does not hold the print up forever.
        WebView2 view = printView ?? new WebView2 { Width = 816, Height = 1056 };
        // The view is made once and kept in PrintHost, so every later print reuses it and its
        // handler.
        if (printView is null)
        {
            PrintHost.Children.Add(view);
            printView = view;
            // Added once, when the view is made, so a second print cannot
            // subscribe twice; the wait below confirms against the very
            // navigation it asked for rather than settling for the first.
            view.NavigationCompleted += PrintPageLoaded;
        }

        await view.EnsureCoreWebView2Async();
        if (view.CoreWebView2 is not { } core)
        {
            throw new MailCoreException("invalid", "This PC has no web view to print with.");
        }
        // Set before each navigation, so the page's own scripts never run, and it can neither post
        // messages to the app nor reach host objects.
        core.Settings.IsScriptEnabled = false;
        core.Settings.IsWebMessageEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;

        var loaded = new TaskCompletionSource<bool>();
        // A fresh source for each print. PrintPageLoaded completes whichever one is stored here.
        printLoaded = loaded;
        view.NavigateToString(html);
        // WhenAny returns whichever finishes first. The timeout does not stop the navigation
        // itself.
        Task first = await Task.WhenAny(loaded.Task, Task.Delay(PrintTimeout));
        // Otherwise a page that kept navigating after one timeout would still be
        // completing the old navigation, and a later print would confirm against
        // the wrong one.
        printLoaded = null;
        if (first != loaded.Task)
        {
            throw new MailCoreException("invalid", "The page took too long to lay out.");
        }

        // The system's own print dialog, with its printer list.
        core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
    }

    /// <summary>
    /// Writes the selected messages out as a file: a single message as .eml, a selection of
    /// more than one as .mbox.
    /// </summary>
    private async Task SaveMailAsync(IReadOnlyList<MailItem> chosen)
    {
        // Every message saved together comes from the one mailbox they share.
        if (chosen.Count == 0 || chosen.Any(item => (item.AccountId, item.Folder) != (chosen[0].AccountId, chosen[0].Folder))
            || HomeOf(chosen[0]) is not (var owner, var mailbox))
        {
            Warn("Select a message first.");
            return;
        }

        var uids = chosen.Select(item => item.Uid).ToList();
        // One message gives .eml; two or more are written together as one .mbox.
        string format = uids.Count == 1 ? MailCore.EmlFormat : MailCore.MboxFormat;

        Say(uids.Count == 1 ? "Preparing the message…" : $"Preparing {uids.Count} messages…");
        ExportedMail exported;
        try
        {
            // Runs off the UI thread. The finally clears the status line even when the export
            // throws, and the error still reaches the caller.
            exported = await Task.Run(() => MailCore.Export(owner.Id, mailbox.Path, uids, format));
        }
        finally
        {
            Say(string.Empty);
        }

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // A desktop app's picker needs the window handle, or it cannot open.
        InitializeWithWindow.Initialize(picker, Handle);

        string extension = Path.GetExtension(exported.Filename);
        // If the Core's filename has no extension, the format's own is offered instead.
        if (string.IsNullOrEmpty(extension))
        {
            extension = format == MailCore.EmlFormat ? ".eml" : ".mbox";
        }
        picker.FileTypeChoices.Add(format == MailCore.EmlFormat ? "Email message" : "Mailbox file", new List<string> { extension });
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(exported.Filename);

        var file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            return; // They cancelled; nothing was written and nothing needs saying.
        }

        await FileIO.WriteBytesAsync(file, Convert.FromBase64String(exported.DataBase64));
        // Uses the count the Core reports, not the number of messages asked for.
        Announce(exported.Count == 1 ? $"Saved {file.Name}." : $"Saved {exported.Count} messages to {file.Name}.");
    }
}
