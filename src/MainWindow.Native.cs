using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace Nail.WinUI;

public sealed partial class MainWindow : Window
{
    /// The window's dots per inch; 96 is 100 %.
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint window);
}
