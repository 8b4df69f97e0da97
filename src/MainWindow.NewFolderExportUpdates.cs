/*
 * Three commands on the main window: making a mailbox, exporting the profile to a file, and
 * checking for updates. Each returns at once while dialogOpen is set, so none opens over another
 * dialog. Slow mail-core calls run on Task.Run so the UI thread stays free, and outcomes reach the
 * user through Say, Announce, Problem or Report.
 */
using System.Runtime.CompilerServices;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;

using Windows.System;

using WinRT.Interop;

using FileOpenPicker = Windows.Storage.Pickers.FileOpenPicker;
using FileSavePicker = Windows.Storage.Pickers.FileSavePicker;
using PickerLocationId = Windows.Storage.Pickers.PickerLocationId;
using StorageFile = Windows.Storage.StorageFile;
using StorageFolder = Windows.Storage.StorageFolder;

using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    private async Task AskNewFolderAsync(string? parent)
    {
        // A local copy of the account, so the later awaits and the background lambda all use the
        // same account even if the field changes meanwhile.
        var owner = account;
        if (owner is null || dialogOpen) return;
        var nameBox = new TextBox { Header = "Name", PlaceholderText = "Invoices" };
        var parentBox = new ComboBox { Header = "Inside", HorizontalAlignment = HorizontalAlignment.Stretch };
        // An empty Tag marks the top level; every other item carries its folder's path in Tag.
        parentBox.Items.Add(new ComboBoxItem { Content = "Top level", Tag = string.Empty });
        foreach (var record in folders.Where(entry => entry.Selectable))
            parentBox.Items.Add(new ComboBoxItem { Content = FolderTree.Label(record), Tag = record.Path });
        parentBox.SelectedIndex = 0;
        // With a null or empty parent, or a parent path that matches no selectable folder, the
        // selection stays on Top level.
        if (parent is { Length: > 0 })
            for (var index = 0; index < parentBox.Items.Count; index++)
                if (parentBox.Items[index] is ComboBoxItem entry && entry.Tag as string == parent)
                {
                    parentBox.SelectedIndex = index;
                    break;
                }
        var content = new StackPanel { Spacing = 12, Width = 360 };
        content.Children.Add(nameBox);
        content.Children.Add(parentBox);
        content.Children.Add(new TextBlock
        {
            Text = "Write the name as you would say it. Nail spells it the way your server spells mailbox paths.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = .75
        });
        if (await ShowDialogAsync(Dialog("New mailbox", content, "Create")) != ContentDialogResult.Primary)
            return;
        var typed = nameBox.Text.Trim();
        // A name that is empty or only whitespace ends the command quietly, even after Create was
        // pressed.
        if (typed.Length == 0)
            return;
        // This is an empty string for Top level and a folder path otherwise, and it is passed as
        // the parent to MailboxCreate.
        var under = (parentBox.SelectedItem as ComboBoxItem)?.Tag as string;
        Say("Making the mailbox…");
        try
        {
            var created = await Task.Run(() => MailCore.MailboxCreate(owner.Id, typed, under));
            // Clears the progress text before the reload, so it is not left showing after success
            // or failure.
            Say(string.Empty);
            await ReloadFoldersAsync(owner);
            Announce($"{typed} created, and subscribed to. Your server calls it {created.Path}.");
        }
        catch (Exception exception)
        {
            Say(string.Empty);
            Report(exception);
        }
    }
    private async Task ExportProfileAsync()
    {
        if (dialogOpen) return;
        // This method sets and clears the flag itself around its own dialog, and the finally
        // clears it even if the dialog throws, so later commands are not locked out.
        dialogOpen = true;
        ProfileExportReport? report;
        try
        {
            report = await new ProfileExportDialog().ShowAsync(Content.XamlRoot);
        }
        finally
        {
            dialogOpen = false;
        }
        // A null report means the dialog was cancelled.
        if (report is null)
            return;
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        // In a desktop WinUI app the picker must be tied to the window handle before it is shown.
        InitializeWithWindow.Initialize(picker, Handle);
        picker.FileTypeChoices.Add(ProfileFile.Kind, [ProfileFile.Extension]);
        picker.SuggestedFileName = ProfileFile.SuggestedName();
        var file = await picker.PickSaveFileAsync();
        // A null file means the save picker was cancelled, so nothing is written.
        if (file is null)
            return;
        await Windows.Storage.FileIO.WriteBytesAsync(file, ProfileFile.Bytes(report.Data));
        Problem(InfoBarSeverity.Success, $"Exported to {file.Name}",
            report.SecretsIncluded
                ? $"{ProfileWords.Counted(report.Accounts, "account")} and {ProfileWords.Counted(report.Settings, "setting")}, with the saved passwords. Anyone with this file and the passphrase can read that mail: keep it somewhere safe, and delete it once the other computer has it."
                : $"{ProfileWords.Counted(report.Accounts, "account")} and {ProfileWords.Counted(report.Settings, "setting")}. It carries no passwords, so each account is signed in to again on the other computer.");
    }
    private async Task CheckForUpdatesAsync(bool silent)
    {
        if (dialogOpen) return;
        var package = UpdatePackage;
        UpdateOffer offer;
        try { offer = await Task.Run(() => MailCore.UpdateCheck(AppVersion, package)); }
        catch (Exception) when (silent) { return; }
        if (!offer.Available)
        {
            if (silent) return;
            var clear = Dialog("Updates", Prose(UpdateWords.UpToDate(offer)), string.Empty);
            clear.CloseButtonText = "Close";
            await ShowDialogAsync(clear);
            return;
        }
        // A silent check does not offer again the same latest version it already offered, but a
        // manual check always shows the dialog.
        if (silent && offeredUpdate == offer.Latest) return;
        offeredUpdate = offer.Latest;
        // This decides both the primary button's text and what pressing it does.
        var installable = UpdateWords.CanInstall(offer, package);
        var question = Dialog(UpdateWords.Headline(offer), Prose(UpdateWords.Detail(offer, package)),
            installable ? "Download and install" : "Open the download page");
        question.CloseButtonText = "Not now";
        question.DefaultButton = ContentDialogButton.Primary;
        if (await ShowDialogAsync(question) != ContentDialogResult.Primary)
            return;
        if (!installable)
        {
            await Launcher.LaunchUriAsync(new Uri(UpdateWords.DownloadPage));
            return;
        }
        await InstallUpdateAsync(offer.File);
    }
}
