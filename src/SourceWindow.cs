/*
 * Shows a message's raw source in its own window. The constructor builds every control, fills the
 * text box from the given source and lays them out in a three-row grid. A Copy button puts the
 * source on the clipboard, and a size label sits beside it. When the source is marked truncated,
 * an info bar appears whose Save… button runs the caller's save callback. The caller's theme is
 * applied to the content, and the window icon and a 900×720 size are set last.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT.Interop;

namespace Nail.WinUI;

/// <summary>
/// View source: a message as it came off the wire — headers, MIME and all — in a window of its own
/// with a button that gets it onto the clipboard.
/// </summary>
internal sealed class SourceWindow : Window
{
    private readonly TextBox text;
    private readonly InfoBar cut;

    /// <param name="subject">The message's subject, for the title.</param>
    /// <param name="source">The message's raw source and its size.</param>
    internal SourceWindow(string subject, MessageSource source, ElementTheme theme, Action save)
    {
        Title = subject.Trim().Length == 0 ? "Message source" : $"Source — {subject}";
        text = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"), FontSize = 12,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent),
            IsSpellCheckEnabled = false,
        };
        // The bar is open but collapsed, so its Auto-height row takes no space unless the source
        // is truncated.
        cut = new InfoBar { IsOpen = true, IsClosable = false, Severity = InfoBarSeverity.Informational, Visibility = Visibility.Collapsed };

        text.Text = source.Source;

        Button copy = new() { Content = "Copy" };
        // Copies the same string the text box shows. The label stays "Copied" for as long as the
        // window is open.
        copy.Click += (_, _) =>
        {
            DataPackage data = new();
            data.SetText(source.Source);
            Clipboard.SetContent(data);
            copy.Content = "Copied";
        };

        // This panel is never given a row, so the grid places it in row 0 by default.
        StackPanel head = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Padding = new Thickness(16, 12, 16, 8), Children =
            {
                copy,
                new TextBlock { Text = Chrome.Size(source.Bytes), VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 },
            },
        };

        if (source.Truncated)
        {
            cut.Visibility = Visibility.Visible;
            cut.Title = "Showing the first 2 MB";
            cut.Message = $"This message is {Chrome.Size(source.Bytes)}. Saving it writes the whole thing.";
            // The window writes nothing itself. Clicking Save… only calls the save action passed
            // to the constructor.
            Button whole = new() { Content = "Save…" };
            whole.Click += (_, _) => save();
            cut.ActionButton = whole;
        }

        ScrollViewer.SetHorizontalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        // Long header lines scroll sideways rather than wrap.
        ScrollViewer.SetHorizontalScrollMode(text, ScrollMode.Enabled);
        text.Margin = new Thickness(16, 4, 16, 16);

        // Row 0 holds the button bar, row 1 the info bar, and row 2 the text, which fills the
        // remaining height.
        Grid layout = new()
        {
            Background = Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] as Brush,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
        };
        Grid.SetRow(cut, 1);
        Grid.SetRow(text, 2);
        layout.Children.Add(head);
        layout.Children.Add(cut);
        layout.Children.Add(text);
        // Setting the theme on the root element makes the caller's theme apply to every control in
        // the window.
        layout.RequestedTheme = theme;
        Content = layout;

        Chrome.TitleBar(this);
        // Any failure setting the icon or size is ignored. The window still opens, with the
        // default icon and size.
        try
        {
            AppWindow.SetIcon("Assets\\nail.ico");
            AppWindow.Resize(new SizeInt32(900, 720));
        }
        catch (Exception)
        {
        }
    }
}
