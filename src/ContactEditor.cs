using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

// One dialog for creating or revising a contact: names, organisation, the addresses
// and numbers a contact is reached on, and which groups they belong to. The first
// address is the primary one, and that is simply the order of the lines. A contact
// that came down from a server shows a note that changes go up on the next sync of
// that address book.
internal sealed class ContactEditor
{
    private readonly ContactRecord existing;
    private readonly IReadOnlyList<ContactGroupRecord> groups;
    private readonly TextBox name = new() { Header = "Name" };
    private readonly TextBox organisation = new() { Header = "Organisation" };
    private readonly TextBox title = new() { Header = "Title" };
    private readonly TextBox emails = new() { Header = "Email addresses, one per line", AcceptsReturn = true, Height = 84 };
    private readonly TextBox phones = new() { Header = "Telephone numbers, one per line", AcceptsReturn = true, Height = 64 };
    private readonly TextBox notes = new() { Header = "Notes", AcceptsReturn = true, Height = 72, TextWrapping = TextWrapping.Wrap };
    private readonly InfoBar serverNote = new()
    {
        Severity = InfoBarSeverity.Informational,
        IsClosable = false,
        IsOpen = false,
        Title = "This contact came from a server",
        Message = "Changes go up on the next sync of that address book.",
    };

    internal ContactEditor(ContactRecord contact, IReadOnlyList<ContactGroupRecord> groups)
    {
        // A null contact starts a fresh record, whose empty Id gives the "New contact" title.
        existing = contact ?? new ContactRecord();
        this.groups = groups;
    }

    // The edited contact, or null when the person cancelled.
    internal async Task<ContactRecord> ShowAsync(XamlRoot root)
    {
        name.Text = existing.DisplayName;
        organisation.Text = existing.Organisation ?? string.Empty;
        title.Text = existing.Title ?? string.Empty;
        // Joined with '\n' so that Lines splits it back the same way.
        emails.Text = string.Join("\n", existing.Emails.Select(entry => entry.Address));
        phones.Text = string.Join("\n", existing.Phones.Select(entry => entry.Number));
        notes.Text = existing.Notes ?? string.Empty;
        serverNote.IsOpen = existing.FromServer;

        var membership = new ListView { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 140 };
        foreach (var offered in groups)
        {
            // Tag carries the group id that is read back on save; a missing or empty tag is
            // dropped there.
            var item = new ListViewItem { Content = offered.Title, Tag = offered.Id };
            membership.Items.Add(item);
            if (existing.Groups.Contains(offered.Id))
            {
                // The item is already in Items when it is selected.
                membership.SelectedItems.Add(item);
            }
        }

        var fields = new StackPanel { Spacing = 10, MinWidth = 460 };
        fields.Children.Add(serverNote);
        fields.Children.Add(name);
        fields.Children.Add(organisation);
        fields.Children.Add(title);
        fields.Children.Add(emails);
        fields.Children.Add(phones);
        fields.Children.Add(notes);
        if (groups.Count > 0)
        {
            fields.Children.Add(new TextBlock { Text = "Groups", Opacity = 0.7 });
            fields.Children.Add(membership);
        }

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = existing.Id.Length == 0 ? "New contact" : existing.Who,
            Content = new ScrollViewer { Content = fields, MaxHeight = 560 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel or any other close returns null and nothing is copied back.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // Blank lines are dropped before numbering, so the primary address is the first non-blank
        // line, not necessarily the first line typed.
        var addresses = Lines(emails.Text);
        // The with-copy keeps Id, FromServer and every other field the form does not show; only
        // the listed properties are replaced. An address or number that was already there keeps
        // its label (and an address its key flag), which the form does not show.
        return existing with
        {
            DisplayName = name.Text.Trim(),
            Organisation = Empty(organisation.Text),
            Title = Empty(title.Text),
            Notes = Empty(notes.Text),
            Emails = addresses.Select((address, at) => (existing.Emails.FirstOrDefault(entry =>
                string.Equals(entry.Address, address, StringComparison.OrdinalIgnoreCase)) ?? new ContactEmail(address))
                with { Address = address, Primary = at == 0 }).ToList(),
            Phones = Lines(phones.Text).Select(number => existing.Phones.FirstOrDefault(entry => entry.Number == number)
                ?? new ContactPhone(number)).ToList(),
            Groups = membership.SelectedItems.OfType<ListViewItem>()
                .Select(item => item.Tag as string ?? string.Empty).Where(id => id.Length > 0).ToList(),
        };
    }

    /// <summary>
    /// Splits on '\r' and '\n' (a WinUI text box ends its lines with '\r'), trims each piece and
    /// discards empty ones, so stray spaces and blank lines never become addresses or numbers.
    /// </summary>
    private static List<string> Lines(string text) => text.Split('\r', '\n')
        .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

    /// <summary>
    /// Whitespace-only input is stored as null rather than an empty string.
    /// </summary>
    private static string Empty(string text) => text.Trim().Length == 0 ? null : text.Trim();
}
