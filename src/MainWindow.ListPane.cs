/*
 * Names the three kinds of list the main pane can show.
 */
namespace Nail.WinUI;

public sealed partial class MainWindow
{
    private enum ListPane
    {
        Mail,
        Drafts,
        Snoozed,
    }
}
