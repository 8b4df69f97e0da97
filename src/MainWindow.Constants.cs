/*
 * Holds fixed configuration for the main window: an ordered list of settings panes, each a name
 * with an icon glyph, and a set of read-only time intervals.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each tuple is (name, glyph) with unnamed elements, so code reading it uses Item1 and Item2
    /// or deconstruction.
    /// </summary>
    static readonly (string, string)[] SettingsPanes =
    [
        ("Accounts", "\uE77B"),
        ("Reading", "\uE8A5"),
        ("Writing", "\uE70F"),
        ("Rules", "\uE71C"),
        ("Security", "\uE72E"),
        ("Advanced", "\uE713"),
    ];

    static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This is the only sub-second interval here, at 300 milliseconds; the others are whole seconds
    /// from 1 to 30.
    /// </summary>
    static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(300);
    static readonly TimeSpan UndoWindow = TimeSpan.FromSeconds(5);
    static readonly TimeSpan WatchRetry = TimeSpan.FromSeconds(30);
    static readonly TimeSpan WatchSettle = TimeSpan.FromSeconds(1);
    static readonly TimeSpan OutboxTick = TimeSpan.FromSeconds(1);
    static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(20);
}
