/*
 * The window's partial class imports mail from a Maildir folder or an .eml or .mbox file into a
 * mailbox, imports a profile file, downloads and installs an update, and opens links outside the
 * app. The import and install paths each pick or fetch a file and show a dialog, using the shared
 * dialogOpen flag to avoid stacking dialogs. They then hand the work on: mail goes to
 * RunImportAsync, a profile goes to ReloadAfterImportAsync and ReportImportAsync, and an update
 * goes to a cmd.exe command. Each picker is tied to the window handle before it is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.System;
using Windows.Graphics;

namespace Nail.WinUI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Does nothing unless an account is selected. The format decides whether a folder or a
        /// single file is picked.
        /// </summary>
        async Task MenuImport(string format)
        {
            if (account is not AccountRecord owner) return;

            string path;
            if (format == MailCore.MaildirFormat)
            {
                var folderPicker = new Windows.Storage.Pickers.FolderPicker
                {
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
                };
                // A picker in a desktop WinUI app needs its owner window set before it is shown.
                InitializeWithWindow.Initialize(folderPicker, Handle);
                // The folder picker needs at least one filter entry, and "*" places no limit on
                // which folders appear.
                folderPicker.FileTypeFilter.Add("*");
                var pickedFolder = await folderPicker.PickSingleFolderAsync();
                if (pickedFolder is null) return;
                path = pickedFolder.Path;
            }
            else
            {
                var filePicker = new Windows.Storage.Pickers.FileOpenPicker
                {
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                    ViewMode = Windows.Storage.Pickers.PickerViewMode.List
                };
                InitializeWithWindow.Initialize(filePicker, Handle);
                // The format's own extension comes first, then "*", so a file with any extension
                // can still be chosen.
                filePicker.FileTypeFilter.Add(format == MailCore.EmlFormat ? ".eml" : ".mbox");
                filePicker.FileTypeFilter.Add("*");
                var file = await filePicker.PickSingleFileAsync();
                if (file is null) return;
                path = file.Path;
            }

            // Returns quietly when a dialog is already showing, even though the user has already
            // picked a path.
            if (dialogOpen) return;

            // Only the mailboxes that can hold a message: the account root
            // and the section folders are not.
            var intoBox = new ComboBox { Header = "Into which mailbox", HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var entry in folders.Where(entry => entry.Selectable))
                intoBox.Items.Add(new ComboBoxItem
                {
                    Content = FolderTree.Label(entry),
                    Tag = entry.Path
                });
            if (intoBox.Items.Count == 0)
            {
                Warn("This account has no mailbox to import into yet.");
                return;
            }

            var selectable = folders.FindAll(entry => entry.Selectable);
            // The combo items were added in the same order as the selectable list, so indexes
            // match. For example, with selectable [Archive, Inbox] the Inbox is index 1. With no
            // Inbox, FindIndex gives -1, and Math.Max turns that into 0, the first item.
            intoBox.SelectedIndex = Math.Max(0, selectable.FindIndex(entry => entry.Role == "Inbox"));

            var upload = new CheckBox
            {
                Content = "Put the messages on the server as well",
                IsChecked = false
            };

            var body = new TextBlock
            {
                Text = "Left off, the mail is read onto this PC only — which is what an old archive usually wants. Turned on, every message is uploaded to your server with its flags and its arrival date, and appears on every device.",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap
            };

            var content = new StackPanel { Spacing = 12, Width = 420 };
            content.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold
            });
            content.Children.Add(intoBox);
            content.Children.Add(upload);
            content.Children.Add(body);

            if (await ShowDialogAsync(Dialog("Import mail", content, "Import")) !=
                ContentDialogResult.Primary) return;

            // The Tag holds the folder path set when the items were built. A missing selection
            // gives null and ends the import.
            var target = (intoBox.SelectedItem as ComboBoxItem)?.Tag as string;
            if (string.IsNullOrEmpty(target)) return;

            // IsChecked is a nullable bool, so only an explicit true uploads.
            await RunImportAsync(owner, target, format, path, upload.IsChecked == true);
        }

        async Task ImportProfileAsync()
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                ViewMode = Windows.Storage.Pickers.PickerViewMode.List
            };
            InitializeWithWindow.Initialize(picker, Handle);
            picker.FileTypeFilter.Add(ProfileFile.Extension);
            picker.FileTypeFilter.Add("*");

            var file = await picker.PickSingleFileAsync();
            if (file is null) return;

            var properties = await file.GetBasicPropertiesAsync();
            // The size comes from the file properties, so an oversized file is refused before any
            // of it is read into memory.
            if (properties.Size > LargestProfile)
            {
                Warn(file.Name + " is too big to be a Nail profile.");
                return;
            }

            var buffer = await FileIO.ReadBufferAsync(file);
            CryptographicBuffer.CopyToByteArray(buffer, out byte[] bytes);
            // An empty payload is reported as an empty file, and no dialog is shown.
            var payload = ProfileFile.Payload(bytes);
            if (payload.Length == 0)
            {
                Warn(file.Name + " is empty.");
                return;
            }

            if (dialogOpen) return;

            // A copy of the account list from before the import, so the report can compare against
            // it after the reload.
            var before = new List<AccountRecord>(accounts);
            var dialog = new ProfileImportDialog(payload, file.Name, before);
            // The flag is cleared in finally, so an exception from the dialog cannot leave it set
            // and block every later dialogOpen check.
            dialogOpen = true;
            ProfileImportReport report;
            try
            {
                report = await dialog.ShowAsync(Content.XamlRoot);
            }
            finally
            {
                dialogOpen = false;
            }
            // A null report means no import happened, so nothing is reloaded or reported.
            if (report is null) return;

            await ReloadAfterImportAsync();
            await ReportImportAsync(report, dialog.Manifest, before, dialog.RestoredSecrets);
        }

        /// <summary>
        /// Shows an indeterminate progress dialog while the download runs off the UI thread. It
        /// then starts cmd.exe with the install command and exits the app.
        /// </summary>
        async Task InstallUpdateAsync(UpdateFile file)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
                Title = "Downloading the update"
            };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(Prose(file.Name + ", " + UpdateWords.Megabytes(file.Size) + ". Nail closes and starts again when it is installed."));
            panel.Children.Add(new ProgressBar { IsIndeterminate = true });
            dialog.Content = panel;

            dialogOpen = true;
            // The show task is kept but not awaited yet, so the download can run while the dialog
            // is visible. It is awaited after Hide.
            var shown = dialog.ShowAsync();
            string downloaded;
            try
            {
                var directory = Path.Combine(Path.GetTempPath(), "Nail-update");
                // Task.Run keeps the blocking download off the UI thread. Only the Path of the
                // result is used.
                downloaded = (await Task.Run(() => MailCore.UpdateDownload(file, directory))).Path;
            }
            finally
            {
                // Done in finally, so the dialog closes and the flag clears even if the download
                // throws. That exception still propagates, and nothing is installed. Exceptions
                // from the show task are swallowed, so they do not replace it.
                dialog.Hide();
                try
                {
                    await shown;
                }
                catch (Exception)
                {
                }
                dialogOpen = false;
            }

            // ProcessPath can be null, and without it the command has no target to install over.
            var installed = Environment.ProcessPath
                ?? throw new InvalidOperationException("Nail could not work out where it is installed.");
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = UpdateWords.InstallCommand(downloaded, installed),
                CreateNoWindow = true,
                UseShellExecute = false
            });
            // Exits straight after starting the hidden command, matching the dialog text that Nail
            // closes and starts again.
            Application.Current.Exit();
        }

        /// <summary>
        /// Only absolute http, https and mailto URIs reach the launcher, and anything else is
        /// dropped silently. Launcher exceptions are swallowed, since an exception leaving an async
        /// void method cannot be caught by the caller.
        /// </summary>
        internal static async void OpenExternally(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)) return;
            if (target.Scheme != Uri.UriSchemeHttp &&
                target.Scheme != Uri.UriSchemeHttps &&
                target.Scheme != Uri.UriSchemeMailto) return;

            try
            {
                await Launcher.LaunchUriAsync(target);
            }
            catch (Exception)
            {
            }
        }
    }
}
