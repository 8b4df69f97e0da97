/*
 * Saves an attachment fetched from the Core to a file the person picks, and keeps the current
 * search filter as a named saved search. Both do their Core call on a background thread and parent
 * their picker or dialog on this window. Keeping a search goes through the shared
 * one-dialog-at-a-time helper, and only after the Core accepts it is the sidebar reloaded and the
 * folder list shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Fetches an attachment from the Core and saves it where the person picks,
    /// starting in Downloads.
    /// </summary>
    internal async Task SaveAttachmentAsync(AccountRecord selectedAccount, FolderRecord selectedFolder, uint uid, AttachmentInfo attachment)
    {
        // Runs off the UI thread, and any exception is left to the caller before a picker ever
        // opens.
        AttachmentData data = await Task.Run(() => MailCore.Attachment(selectedAccount.Id, selectedFolder.Path, uid, attachment.PartId));

        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.Downloads };
        // A desktop picker has to be tied to the window's handle before it can be shown.
        InitializeWithWindow.Initialize(picker, Handle);

        string extension = Path.GetExtension(attachment.Filename);
        // For "report.pdf" the choice is labelled "PDF" with ".pdf"; a name with no extension gets
        // "File" with ".".
        picker.FileTypeChoices.Add(
            string.IsNullOrEmpty(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant(),
            new List<string> { string.IsNullOrEmpty(extension) ? "." : extension });
        picker.SuggestedFileName = Path.GetFileNameWithoutExtension(attachment.Filename);

        StorageFile? file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            // Cancelled, so nothing is written.
            return;
        }

        // The Core hands the bytes over as Base64, decoded here before writing.
        await FileIO.WriteBytesAsync(file, Convert.FromBase64String(data.DataBase64));
        Say("Saved " + file.Name);
    }

    /// <summary>
    /// Keeps the current search in the sidebar under a name the person chooses.
    /// </summary>
    private async Task SaveSearchAsync()
    {
        // An empty filter has nothing to keep.
        if (filter.Length == 0)
        {
            Warn("Type a search first, then it can be kept.");
            return;
        }

        var name = new TextBox { Header = "Name", Text = filter };
        ContentDialog ask = new()
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
            Title = "Keep this search",
        };
        ask.Content = new StackPanel
        {
            Spacing = 10,
            MinWidth = 380,
            Children =
            {
                new TextBlock
                {
                    Text = "It will sit in the sidebar and run “" + filter + "” over " + Find.ScopeLabel(searchScope).ToLowerInvariant() + ".",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.8,
                },
                name,
            },
        };
        ask.PrimaryButtonText = "Keep it";
        ask.CloseButtonText = "Cancel";
        ask.DefaultButton = ContentDialogButton.Primary;

        // Cancel, or another dialog already being open (which answers None), ends here with
        // nothing saved.
        if (await ShowDialogAsync(ask) != ContentDialogResult.Primary)
        {
            return;
        }

        // Only the account part of the narrowed scope is kept; an open saved search's account
        // comes before the selected account.
        string? accountId = Find.Narrow(searchScope, openSearch?.AccountId ?? account?.Id, folder?.Path).Item1;
        var wanted = new SavedSearch(name.Text.Trim(), filter)
        {
            Scope = searchScope,
            AccountId = accountId,
            // Kept again from inside a saved search, its mailboxes go with it.
            Folders = searchScope == Find.ThisFolder && folder is { } current
                ? new List<string> { current.Path }
                : searchScope == Find.ThisFolder && openSearch is { } saved ? saved.Folders : new List<string>(),
        };

        try
        {
            await Task.Run(() => MailCore.SearchSave(wanted));
        }
        catch (MailCoreException error)
        {
            // Core refusals are explained against the filter; anything else goes to the general
            // report.
            Problem(InfoBarSeverity.Error, "That search was not kept", Find.Explain(filter, error.Message).Item1);
            return;
        }
        catch (Exception error)
        {
            Report(error);
            return;
        }

        // Reloaded so the kept search appears in the sidebar.
        await LoadSidebarExtrasAsync();
        ShowFolders();
    }
}
