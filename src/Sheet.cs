using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>
/// What the contacts and rules dialogs share: one dialog with a note and a progress bar, and
/// the way they open the editors. WinUI shows one ContentDialog at a time, so a button that
/// opens another leaves its work in next and hides this one, as the settings sheet does; the
/// work runs once it is hidden, and the dialog comes back when it is done. The keys and
/// address-book dialogs show their own dialog through it the same way.
/// </summary>
sealed class Sheet
{
    internal readonly InfoBar Note = new() { IsClosable = true, IsOpen = false };
    internal readonly ProgressBar Working = new() { IsIndeterminate = true, Visibility = Visibility.Collapsed };
    ContentDialog dialog = new() { CloseButtonText = "Done" };
    Func<Task>? next;

    internal XamlRoot Root => dialog.XamlRoot;

    /// <summary>Shows the dialog until it is closed with nothing left to do.</summary>
    internal async Task ShowAsync(XamlRoot root, string title, UIElement content)
    {
        dialog.XamlRoot = root;
        dialog.RequestedTheme = Chrome.ThemeOf(root);
        dialog.Title = title;
        dialog.Content = new ScrollViewer { Content = content, MaxHeight = 620 };
        // Rows carry their buttons beside them, which the default 548 squeezes, as in the settings sheet.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        await ShowAsync(dialog);
    }

    /// <summary>Shows a dialog of the caller's own the same way.</summary>
    internal async Task ShowAsync(ContentDialog shown)
    {
        dialog = shown;
        for (;;)
        {
            next = null;
            await dialog.ShowAsync();
            // Done, Escape, or a button that hid it with no work: the dialog is finished.
            if (next is not { } work) return;
            await work();
        }
    }

    /// <summary>Hides the dialog, runs the work, and shows the dialog again.</summary>
    internal void Then(Func<Task> work)
    {
        next = work;
        dialog.Hide();
    }

    /// <summary>Hides the dialog for good.</summary>
    internal void Close()
    {
        next = null;
        dialog.Hide();
    }

    /// <summary>Asks before something that cannot be undone; Enter keeps what is there.</summary>
    internal async Task<bool> ConfirmAsync(string title, string explanation, string yes)
    {
        var ask = new ContentDialog
        {
            XamlRoot = Root,
            RequestedTheme = Chrome.ThemeOf(Root),
            Title = title,
            Content = new TextBlock { Text = explanation, TextWrapping = TextWrapping.WrapWholeWords, MaxWidth = 460 },
            PrimaryButtonText = yes,
            CloseButtonText = "Keep",
            DefaultButton = ContentDialogButton.Close,
        };
        return await ask.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// One progress bar is shared, so whichever operation finishes first hides it.
    /// </summary>
    internal void Busy(bool active) => Working.Visibility = active ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>There is one note, so each call replaces whatever it showed before.</summary>
    internal void Say(InfoBarSeverity severity, string title, string message)
    {
        Note.Severity = severity;
        Note.Title = title;
        Note.Message = message;
        Note.IsOpen = true;
    }

    /// <summary>Makes one change off the UI thread and says how it went.</summary>
    internal async Task ChangeAsync(Action change, string done, string failed, string more = "")
    {
        try
        {
            await Task.Run(change);
            Say(InfoBarSeverity.Success, done, more);
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, failed, MainWindow.Describe(ex));
        }
    }

    internal static TextBlock Caption(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.WrapWholeWords, Opacity = 0.7, Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style };

    /// <summary>
    /// One row of a list: what it is, then its buttons at the end, with anything put before it
    /// (a contact's initials) in front.
    /// </summary>
    internal static FrameworkElement Row(FrameworkElement text, Panel actions, FrameworkElement? before = null)
    {
        Grid grid = new() { ColumnSpacing = 10, Padding = new Thickness(8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (before is not null)
            grid.Children.Add(before);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        return new Border { CornerRadius = new CornerRadius(4), Background = Chrome.Field(), Child = grid };
    }

    /// <summary>A row's button; the accessible name tells the rows' buttons apart.</summary>
    internal static Button Action(object content, string name, Action click)
    {
        var button = new Button { Content = content };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }
}
