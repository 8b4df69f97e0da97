using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Nail.WinUI;

/// <summary>
/// Lays its children left to right and starts a new row where the next one does not fit, the
/// way words wrap. Collapsed children take no place and no gap.
/// </summary>
internal sealed class FlowPanel : Panel
{
    /// <summary>The space between two children in a row, and between two rows.</summary>
    internal double Gap { get; set; } = 4;

    /// <summary>Gives the last child the rest of its row, as a text entry after chips wants.</summary>
    internal bool StretchLast { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Lay(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Lay(finalSize.Width, true);
        return finalSize;
    }

    private Size Lay(double width, bool arrange)
    {
        var placed = new List<(UIElement Child, double X, int Row)>();
        var rows = new List<double>();
        double x = 0, widest = 0;
        foreach (var child in Children.Where(child => child.Visibility == Visibility.Visible))
        {
            var size = child.DesiredSize;
            if (rows.Count == 0 || (x > 0 && x + size.Width > width))
            {
                rows.Add(0);
                x = 0;
            }
            placed.Add((child, x, rows.Count - 1));
            rows[^1] = Math.Max(rows[^1], size.Height);
            x += size.Width;
            widest = Math.Max(widest, x);
            x += Gap;
        }

        if (arrange)
        {
            var tops = new double[rows.Count];
            for (var row = 1; row < rows.Count; row++)
                tops[row] = tops[row - 1] + rows[row - 1] + Gap;
            foreach (var (child, left, row) in placed)
            {
                var wide = StretchLast && child == placed[^1].Child ? Math.Max(child.DesiredSize.Width, width - left) : child.DesiredSize.Width;
                child.Arrange(new Rect(left, tops[row], wide, rows[row]));
            }
        }

        var height = rows.Sum() + Math.Max(0, rows.Count - 1) * Gap;
        return new Size(StretchLast && double.IsFinite(width) ? width : widest, height);
    }
}
