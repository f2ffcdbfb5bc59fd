using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace SelneVio.Softphone.WinUI;

/// <summary>
/// Lays its visible children out in equal cells, as many to a row as fit the width, wrapping onto
/// further rows. Each cell is as large as the largest child; the cells of a row share out the width.
/// </summary>
public sealed partial class UniformWrapPanel : Panel
{
    private Size _cell;

    protected override Size MeasureOverride(Size availableSize)
    {
        _cell = new Size(0, 0);
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _cell.Width = Math.Max(_cell.Width, child.DesiredSize.Width);
            _cell.Height = Math.Max(_cell.Height, child.DesiredSize.Height);
        }
        var (columns, rows) = Layout(availableSize.Width);
        return new Size(columns * _cell.Width, rows * _cell.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (columns, _) = Layout(finalSize.Width);
        var width = columns == 0 ? 0 : finalSize.Width / columns;
        var index = 0;
        foreach (var child in Children)
        {
            // A collapsed child takes no cell, so the buttons after it close up.
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Arrange(new Rect(index % columns * width, index / columns * _cell.Height, width, _cell.Height));
            index++;
        }
        return finalSize;
    }

    /// <summary>How many cells go in a row of this width, and how many rows the visible children fill.</summary>
    private (int Columns, int Rows) Layout(double width)
    {
        var count = Children.Count(c => c.Visibility == Visibility.Visible);
        if (count == 0) return (0, 0);
        var columns = double.IsInfinity(width) || _cell.Width <= 0
            ? count
            : Math.Clamp((int)(width / _cell.Width), 1, count);
        return (columns, (count + columns - 1) / columns);
    }
}
