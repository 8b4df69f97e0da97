using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// The contacts: found by a search, added, edited through ContactEditor, written to and
/// deleted; the groups they go in; and the CardDAV address books they come down from.
sealed class ContactsDialog
{
    readonly MainWindow owner;
    readonly Sheet sheet = new();
    readonly TextBox search = new() { PlaceholderText = "Search by name, address or organisation", HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly TextBlock counted = Sheet.Caption(string.Empty);
    readonly StackPanel rows = new() { Spacing = 4 };
    readonly Button more = new() { Content = "Show more", Visibility = Visibility.Collapsed };
    readonly StackPanel groupRows = new() { Spacing = 4 };
    readonly TextBox newGroup = new() { PlaceholderText = "Name of a new group", MinWidth = 240 };
    List<ContactRecord> contacts = [];
    List<ContactGroupRecord> groups = [];
    int total;
    /// <summary>
    /// Counts the reads of the list, so a slow answer to an older search never replaces a newer
    /// one.
    /// </summary>
    int asked;

    internal ContactsDialog(MainWindow owner) => this.owner = owner;

    internal async Task ShowAsync(XamlRoot xamlRoot)
    {
        search.TextChanged += (_, _) => _ = LoadAsync(false);
        more.Click += (_, _) => _ = LoadAsync(true);
        Button add = Sheet.Action("New contact…", "Add a contact", () => sheet.Then(() => EditAsync(null)));
        Button books = Sheet.Action("Address books…", "CardDAV address books", () => sheet.Then(BooksAsync));
        Button addGroup = Sheet.Action("Add group", "Add a group", () => _ = AddGroupAsync());

        Grid bar = new() { ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(search);
        Grid.SetColumn(add, 1);
        bar.Children.Add(add);
        Grid.SetColumn(books, 2);
        bar.Children.Add(books);

        StackPanel adding = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        adding.Children.Add(newGroup);
        adding.Children.Add(addGroup);

        StackPanel content = new() { Spacing = 10, MinWidth = 540 };
        content.Children.Add(bar);
        content.Children.Add(sheet.Note);
        content.Children.Add(sheet.Working);
        content.Children.Add(counted);
        content.Children.Add(rows);
        content.Children.Add(more);
        content.Children.Add(new TextBlock { Text = "Groups", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        content.Children.Add(groupRows);
        content.Children.Add(adding);

        // The groups come first: the editor offers them, and the rows are drawn with the list.
        await LoadGroupsAsync();
        await LoadAsync(false);
        await sheet.ShowAsync(xamlRoot, "Contacts", content);
    }

    /// <summary>
    /// The first page for what is in the search box, or with further the page after the rows
    /// already shown.
    /// </summary>
    async Task LoadAsync(bool further)
    {
        int mine = ++asked;
        string query = search.Text.Trim();
        uint offset = further ? (uint)contacts.Count : 0;
        sheet.Busy(true);
        try
        {
            ContactPage page = await Task.Run(() => MailCore.ContactList(query, Book.PageSize, offset));
            if (mine != asked) return;
            contacts = further ? [.. contacts, .. page.Contacts] : page.Contacts;
            total = page.Total;
        }
        catch (Exception ex)
        {
            if (mine != asked) return;
            sheet.Say(InfoBarSeverity.Error, "Could not read your contacts", MainWindow.Describe(ex));
            contacts = [];
            total = 0;
        }
        finally
        {
            sheet.Busy(false);
        }
        Redraw();
    }

    void Redraw()
    {
        rows.Children.Clear();
        bool searching = search.Text.Trim().Length > 0;
        counted.Text = contacts.Count == 0
            ? searching ? $"Nobody matches “{search.Text.Trim()}”." : "No contacts yet. Add one here, or add the sender of a message you are reading."
            : searching ? $"{ProfileWords.Counted(total, "contact")} found" : ProfileWords.Counted(total, "contact");
        foreach (ContactRecord contact in contacts)
            rows.Children.Add(Row(contact));
        // Total is what the engine counted, so the button stays while rows are still to come.
        more.Visibility = contacts.Count < total ? Visibility.Visible : Visibility.Collapsed;
    }

    FrameworkElement Row(ContactRecord contact)
    {
        Border initials = new()
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Chrome.Line(),
            Child = new TextBlock { Text = contact.Initials, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        StackPanel text = new() { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = contact.Who, FontWeight = FontWeights.SemiBold });
        text.Children.Add(Sheet.Caption(contact.Subtitle));
        if (contact.SyncNote.Length > 0)
            text.Children.Add(Sheet.Caption(contact.SyncNote));

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (contact.PrimaryEmail is { Length: > 0 })
        {
            // Writing closes the contacts: the message opens in a window of its own.
            actions.Children.Add(Sheet.Action("Write", $"Write to {contact.Who}", () =>
            {
                owner.ComposeTo(contact);
                sheet.Close();
            }));
        }
        actions.Children.Add(Sheet.Action("Edit", $"Edit {contact.Who}", () => sheet.Then(() => EditAsync(contact))));
        actions.Children.Add(Sheet.Action("Delete", $"Delete {contact.Who}", () => sheet.Then(() => DeleteAsync(contact))));
        return Sheet.Row(text, actions, initials);
    }

    /// <summary>Adds a contact when contact is null, and otherwise edits the one stored now.</summary>
    async Task EditAsync(ContactRecord? contact)
    {
        ContactRecord? current = null;
        if (contact is not null)
        {
            try
            {
                current = await Task.Run(() => MailCore.ContactGet(contact.Id));
            }
            catch (Exception ex)
            {
                sheet.Say(InfoBarSeverity.Error, "Could not open that contact", MainWindow.Describe(ex));
                return;
            }
            // ContactGet answers null for a contact that went since the list was read.
            if (current is null)
            {
                sheet.Say(InfoBarSeverity.Warning, $"{contact.Who} is no longer in your contacts", string.Empty);
                await LoadAsync(false);
                return;
            }
        }

        ContactRecord edited = await new ContactEditor(current, groups).ShowAsync(sheet.Root);
        if (edited is null)
            return;
        try
        {
            // A contact from an address book is marked changed here, so the next sync takes this
            // version up; that is also how a contact changed on both sides is settled.
            ContactRecord saved = await Task.Run(() => current is null
                ? MailCore.ContactAdd(edited)
                : MailCore.ContactUpdate(edited.FromServer ? edited.Resolved() : edited));
            sheet.Say(InfoBarSeverity.Success, current is null ? $"{saved.Who} added" : $"{saved.Who} saved", string.Empty);
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "That contact could not be saved", MainWindow.Describe(ex));
        }
        // The groups are read again too, since the contact may have joined or left some.
        await LoadGroupsAsync();
        await LoadAsync(false);
    }

    async Task DeleteAsync(ContactRecord contact)
    {
        if (!await sheet.ConfirmAsync($"Delete {contact.Who}?",
                contact.FromServer
                    ? "The contact goes from this PC, and from its address book on the next sync."
                    : "The contact goes from this PC. This cannot be undone.",
                "Delete"))
            return;
        // False means it was already gone, which is what was asked for.
        await sheet.ChangeAsync(() => MailCore.ContactDelete(contact.Id), $"{contact.Who} deleted", "That contact could not be deleted");
        await LoadGroupsAsync();
        await LoadAsync(false);
    }

    async Task BooksAsync()
    {
        await new CardDavDialog(owner).ShowAsync(sheet.Root);
        // A sync or a removed book changes who is here.
        await LoadAsync(false);
    }

    async Task LoadGroupsAsync()
    {
        try
        {
            groups = await Task.Run(MailCore.ContactGroupList);
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "Could not read your groups", MainWindow.Describe(ex));
            groups = [];
        }
        groupRows.Children.Clear();
        if (groups.Count == 0)
            groupRows.Children.Add(Sheet.Caption("No groups yet. A group is written to as one recipient."));
        foreach (ContactGroupRecord group in groups)
            groupRows.Children.Add(GroupRow(group));
    }

    /// <summary>The group's name is edited in place, and Rename keeps what was typed.</summary>
    FrameworkElement GroupRow(ContactGroupRecord group)
    {
        TextBox name = new() { Text = group.Name, MinWidth = 220 };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(name, $"Name of the group {group.Title}");
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(name);
        row.Children.Add(new TextBlock { Text = group.Count, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, MinWidth = 70 });
        row.Children.Add(Sheet.Action("Rename", $"Rename {group.Title}", () => _ = RenameGroupAsync(group, name.Text.Trim())));
        row.Children.Add(Sheet.Action("Delete", $"Delete the group {group.Title}", () => sheet.Then(() => DeleteGroupAsync(group))));
        return row;
    }

    async Task AddGroupAsync()
    {
        string name = newGroup.Text.Trim();
        if (name.Length == 0)
        {
            sheet.Say(InfoBarSeverity.Warning, "Give the group a name first", string.Empty);
            return;
        }
        await SaveGroupAsync(() => MailCore.ContactGroupAdd(new ContactGroupRecord(name)), $"{name} added");
        newGroup.Text = string.Empty;
    }

    async Task RenameGroupAsync(ContactGroupRecord group, string name)
    {
        // An empty name, or the same one, changes nothing.
        if (name.Length == 0 || name == group.Name)
            return;
        await SaveGroupAsync(() => MailCore.ContactGroupUpdate(group with { Name = name }), $"{group.Title} is now {name}");
    }

    async Task DeleteGroupAsync(ContactGroupRecord group)
    {
        if (!await sheet.ConfirmAsync($"Delete the group {group.Title}?",
                "The group goes. The people in it stay in your contacts.", "Delete"))
            return;
        await SaveGroupAsync(() => MailCore.ContactGroupDelete(group.Id), $"{group.Title} deleted");
    }

    async Task SaveGroupAsync(Action change, string done)
    {
        await sheet.ChangeAsync(change, done, "That group could not be saved");
        await LoadGroupsAsync();
    }
}
