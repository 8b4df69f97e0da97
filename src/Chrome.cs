using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Nail.WinUI;

internal static class Chrome
{
    // ...and these are the outline tints Windows itself uses for its settings
    // cards, mica backdrops and inputs. Reading the system resources rather than
    // hard-coding a grey is what makes an outline read the same as an outline
    // anywhere else in Windows.
    internal static Brush Line() =>
        Resource("ControlStrokeColorDefaultBrush", Color.FromArgb(0x50, 0x80, 0x80, 0x80));

    internal static Brush Field() =>
        Resource("ControlFillColorDefaultBrush", Color.FromArgb(0x14, 0x80, 0x80, 0x80));

    /// <summary>
    /// This is not a theme resource, so the red is the same in light and dark.
    /// </summary>
    internal static Brush Warning() => new SolidColorBrush(Color.FromArgb(255, 196, 43, 28));

    // Used mostly for text, and "faint" dimmed it enough to be unreadable.
    internal static Brush Quiet() =>
        Resource("TextFillColorSecondaryBrush", Color.FromArgb(0xA0, 0x80, 0x80, 0x80));

    internal static Brush Page() =>
        Resource("ApplicationPageBackgroundThemeBrush", Dark
            ? Color.FromArgb(255, 0x20, 0x20, 0x20)
            : Color.FromArgb(255, 0xF3, 0xF3, 0xF3));

    internal static void TitleBar(Microsoft.UI.Xaml.Window window)
    {
        // Any failure here is swallowed, and the title bar keeps whatever theme it had.
        try { window.AppWindow.TitleBar.PreferredTheme = Dark
            ? TitleBarTheme.Dark
            : TitleBarTheme.Light; }
        catch (System.Exception) { }
    }

    /// <summary>
    /// With no Application this reads as light, so the light fallbacks apply.
    /// </summary>
    private static bool Dark =>
        Microsoft.UI.Xaml.Application.Current?.RequestedTheme == ApplicationTheme.Dark;

    // Resource dictionaries are overlaid rather than replaced, so switching the
    // system accent later could leave a dialog behind the rest of the window.
    // Anything that was actually chosen is kept; only the follow-the-system case
    // needs to be repeated.
    internal static ElementTheme ThemeOf(XamlRoot? root) =>
        root?.Content is FrameworkElement element ? element.RequestedTheme : ElementTheme.Default;

    /// <summary>
    /// Application resources win so brushes follow the current theme. A missing key, a lookup that
    /// throws, or no running Application all end in a new brush of the fallback colour, created
    /// afresh on every call.
    /// </summary>
    private static Brush Resource(string key, Color fallback)
    {
        try
        {
            if (Microsoft.UI.Xaml.Application.Current?.Resources[key] is Brush shared) return shared;
        }
        catch (System.Exception) { }
        return new SolidColorBrush(fallback);
    }

    internal static IconElement Icon(Symbol symbol) => new SymbolIcon(symbol);

    // ...and anything the Segoe UI Symbol font has, because Symbol is not a closed
    // set. There is no clipboard, clock or tag entry in the enumeration at all.
    internal static IconElement Glyph(string character) => new FontIcon
    {
        Glyph = character,
        FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI"),
        // FontIcon does not measure the way SymbolIcon does, so without an explicit
        // size it takes the control's font size (14) rather than the glyph's own
        // 16px em - which is why the arrow and folder came out an eighth smaller.
        FontSize = 16,
    };

    internal static string Size(long bytes) => Sizes.Readable(bytes);
}
