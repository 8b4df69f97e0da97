using System;
using Microsoft.UI.Xaml;

namespace Nail.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Takes the snoozed message behind the clicked row out of snooze.
    /// </summary>
    private async void UnsnoozeClick(object sender, RoutedEventArgs e)
    {
        // Clicks from elements whose data context is not a snoozed message are ignored.
        if ((sender as FrameworkElement)?.DataContext is not SnoozedMessage row)
        {
            return;
        }

        await Guarded(() => UnsnoozeAsync(row));
    }
}
