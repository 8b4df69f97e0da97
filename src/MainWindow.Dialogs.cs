using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shows one dialog at a time: while another is open, this one is not shown and
    /// the answer is None.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // A second dialog is dropped rather than queued, and its caller gets None.
        if (dialogOpen)
        {
            return ContentDialogResult.None;
        }

        dialogOpen = true;
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            // Cleared even if ShowAsync throws, so later dialogs are not blocked.
            dialogOpen = false;
        }
    }
}
