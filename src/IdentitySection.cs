/*
 * Builds the settings panel where one account's sending addresses are listed, added, edited and
 * removed. The constructor wraps a fixed page in an expander. LoadAsync fetches the whole list off
 * the UI thread and rebuilds the shared rows panel from it. Each successful add, save or remove
 * calls LoadAsync again, so the view is redrawn from the stored list after every change. Each row
 * carries its own hidden editor, and the add button appends a blank editor to the same panel.
 * Outcomes are reported through the announce callback, except save failures, which appear inside
 * the editor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Nail.WinUI;

/// <summary>The addresses one account writes as.
///
/// <para>What the sender is chosen from at compose time. An address here
/// goes out through THIS account's own server, so it has to be one that
/// server is willing to send as.</para></summary>
sealed class IdentitySection
{
    readonly AccountRecord account;
    /// <summary>
    /// Receives short status lines such as "x removed" or a described failure.
    /// </summary>
    readonly Action<string> announce;
    /// <summary>
    /// Shared by row cards and blank add editors alike. LoadAsync clears it wholesale, so anything
    /// placed here lasts only until the next reload.
    /// </summary>
    readonly StackPanel rows = new() { Spacing = 6 };
    readonly Expander frame;

    internal FrameworkElement View => frame;

    internal IdentitySection(AccountRecord account, Action<string> announce)
    {
        this.account = account;
        this.announce = announce;
        // The page is built once here, but its rows stay empty until the caller runs LoadAsync.
        frame = new Expander
        {
            Header = "Addresses you send from",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Page()
        };
    }

    StackPanel Page()
    {
        var page = new StackPanel { Spacing = 10 };
        page.Children.Add(new TextBlock
        {
            Text = "Every address here goes out through this account's "
                + "own server, so it has to be one that server is willing "
                + "to send as — an alias, in other words. Which address a "
                + "message is from is picked at the top of the compose "
                + "window.",
            TextWrapping = TextWrapping.WrapWholeWords,
            Opacity = 0.75
        });
        page.Children.Add(rows);

        var add = new Button { Content = "Add an address" };
        add.Click += (_, _) =>
        {
            // Each click appends another blank editor. An editor that is never saved is dropped by
            // the next reload, since LoadAsync clears the rows.
            rows.Children.Add(Editor(existing: null));
        };
        page.Children.Add(add);
        return page;
    }

    /// <summary>Reads the whole list of addresses at once and rebuilds
    /// the rows from it.</summary>
    internal async Task LoadAsync()
    {
        List<IdentityRecord> all;
        // Task.Run keeps the MailCore read off the UI thread. The await then resumes where the
        // rows can be touched.
        try { all = await Task.Run(() => MailCore.IdentityList(account.Id)); }
        catch (Exception)
        {
            // On a failed read, the old rows and any open editors are replaced by a single
            // message.
            rows.Children.Clear();
            rows.Children.Add(new TextBlock
            {
                Text = "The addresses for this account could not be read.",
                TextWrapping = TextWrapping.WrapWholeWords,
                Opacity = 0.75
            });
            return;
        }
        rows.Children.Clear();
        // The count is passed in so each row can decide whether to offer Remove.
        foreach (var one in all) rows.Children.Add(Row(one, all.Count));
    }

    FrameworkElement Row(IdentityRecord one, int total)
    {
        var editor = Editor(one);
        // Starts hidden; the Edit button toggles it in place instead of opening a separate view.
        editor.Visibility = Visibility.Collapsed;

        var who = new StackPanel();
        who.Children.Add(new TextBlock { Text = one.Display,
            TextTrimming = TextTrimming.CharacterEllipsis });
        who.Children.Add(new TextBlock
        {
            Text = Describe(one), FontSize = 11, Opacity = 0.7,
            TextWrapping = TextWrapping.WrapWholeWords
        });

        var edit = new Button { Content = "Edit" };
        edit.Click += (_, _) => editor.Visibility = editor.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;

        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(edit, 1);
        line.Children.Add(who);
        line.Children.Add(edit);

        // Remove appears only when there are at least two addresses, so the last remaining one
        // cannot be removed from here.
        if (total > 1)
        {
            var remove = new Button { Content = "Remove" };
            var asked = false;
            Grid.SetColumn(remove, 2);
            remove.Click += async (_, _) =>
            {
                // Two-click confirmation. The first click only relabels the button and sets the
                // per-row flag. The second click does the removal.
                if (!asked) { asked = true; remove.Content = "Really remove?"; return; }
                remove.IsEnabled = false;
                try
                {
                    _ = await Task.Run(() =>
                        MailCore.IdentityRemove(account.Id, one.Id ?? string.Empty));
                    announce(one.Email + " removed");
                    // On success the reload replaces this whole row, so the button is not
                    // re-enabled here.
                    await LoadAsync();
                }
                catch (Exception failure)
                {
                    // Failure restores the first-click state, so the user has to confirm again.
                    remove.IsEnabled = true;
                    remove.Content = "Remove";
                    asked = false;
                    announce(MainWindow.Describe(failure));
                }
            };
            line.Children.Add(remove);
        }

        var card = new StackPanel { Spacing = 6 };
        card.Children.Add(line);
        card.Children.Add(editor);
        return new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Chrome.Line(),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
            Child = card
        };
    }

    static string Describe(IdentityRecord one)
    {
        var parts = new List<string>();
        if (one.IsDefault) parts.Add("Used by default");
        if (!string.IsNullOrWhiteSpace(one.ReplyTo))
            parts.Add("Replies go to " + one.ReplyTo);
        if (!string.IsNullOrWhiteSpace(one.SignatureHtml))
            parts.Add("Signature in text and HTML");
        else if (!string.IsNullOrWhiteSpace(one.SignatureText))
            parts.Add("Has a signature");
        // Example: a default address with a reply-to of b@x gives "Used by default · Replies go to
        // b@x". With nothing set, the address itself is shown. An HTML signature takes the label
        // over a plain one.
        return parts.Count == 0 ? one.Email : string.Join(" · ", parts);
    }

    FrameworkElement Editor(IdentityRecord? existing)
    {
        var email = new TextBox
        {
            Header = "Address", Text = existing?.Email ?? string.Empty,
            PlaceholderText = "you@example.com"
        };
        var name = new TextBox
        {
            Header = "Name shown in front of it",
            Text = existing?.DisplayName ?? account.Name
        };
        var replyTo = new TextBox
        {
            Header = "Replies go to (leave empty for the address above)",
            Text = existing?.ReplyTo ?? string.Empty
        };
        var text = new TextBox
        {
            Header = "Signature", Text = existing?.SignatureText ?? string.Empty,
            AcceptsReturn = true, TextWrapping = TextWrapping.WrapWholeWords,
            MinHeight = 72
        };
        var markup = new TextBox
        {
            Header = "Signature in HTML (optional)",
            Text = existing?.SignatureHtml ?? string.Empty,
            AcceptsReturn = true, TextWrapping = TextWrapping.WrapWholeWords,
            MinHeight = 60, IsSpellCheckEnabled = false
        };
        // Disabled for the current default, so it cannot be unticked here. A default is only
        // gained, never dropped, through this form.
        var byDefault = new CheckBox
        {
            Content = "Use this address by default",
            IsChecked = (existing?.IsDefault) ?? false,
            IsEnabled = existing?.IsDefault != true
        };
        var said = new TextBlock
        {
            TextWrapping = TextWrapping.WrapWholeWords, Opacity = 0.75,
            Visibility = Visibility.Collapsed
        };
        var save = new Button
        {
            Content = existing == null ? "Add" : "Save",
            Style = Application.Current.Resources["AccentButtonStyle"] as Style
        };
        save.Click += async (_, _) =>
        {
            // Trimmed before validation, and the trimmed form is the address that is stored and
            // announced.
            var address = email.Text.Trim();
            if (!RecipientField.Valid(address))
            {
                said.Text = "That is not an email address.";
                said.Visibility = Visibility.Visible;
                return;
            }
            // For a new address, Id stays null. Optional fields that are blank become null through
            // Empty rather than empty strings.
            var wanted = new IdentityRecord(address)
            {
                Id = existing?.Id,
                DisplayName = name.Text.Trim(),
                ReplyTo = Empty(replyTo.Text),
                SignatureText = Empty(text.Text),
                SignatureHtml = Empty(markup.Text),
                IsDefault = (existing?.IsDefault ?? false) || byDefault.IsChecked == true
            };
            // Disabled while the call runs to prevent a second submission. The finally re-enables
            // it even when the save failed.
            save.IsEnabled = false;
            try
            {
                if (existing == null)
                {
                    _ = await Task.Run(() => MailCore.IdentityAdd(account.Id, wanted));
                    announce(address + " added");
                }
                else
                {
                    _ = await Task.Run(() => MailCore.IdentityUpdate(account.Id, wanted));
                    announce(address + " saved");
                }
                // The reload rebuilds every row, which also discards this editor, including a
                // blank add editor that just succeeded.
                await LoadAsync();
            }
            catch (Exception failure)
            {
                // The error stays inside this editor so the typed values survive for another
                // attempt.
                said.Text = MainWindow.Describe(failure);
                said.Visibility = Visibility.Visible;
            }
            finally { save.IsEnabled = true; }
        };

        return new StackPanel
        {
            Spacing = 8, Margin = new Thickness(0, 6, 0, 0), Children =
            {
                email, name, replyTo, text, markup, byDefault, save, said,
                new TextBlock
                {
                    Text = "The plain signature is written under the "
                        + "“-- ” line every mail client knows to fold away, "
                        + "above the quoted reply rather than below it. "
                        + "An address that sets either signature owns both "
                        + "halves: with only the plain one the HTML half "
                        + "gets it escaped, with only the HTML one the "
                        + "plain half gets it flattened.",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    FontSize = 11, Opacity = 0.65
                }
            }
        };
    }

    /// <summary>
    /// Trims the value and turns anything left empty into null. For example, "  " gives null and "
    /// a " gives "a".
    /// </summary>
    static string? Empty(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
