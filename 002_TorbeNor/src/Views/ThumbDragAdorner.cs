using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TorbeNor.Views;

/// <summary>
/// The line across the page thumbnails that shows where the pages being dragged will go; it takes
/// no pointer, so the drop still reaches the list under it.
/// </summary>
public sealed class ThumbDragAdorner : Adorner
{
    private static readonly Pen Line = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB)), 3));
    private double? _y;

    public ThumbDragAdorner(UIElement list) : base(list) => IsHitTestVisible = false;

    private static Pen Frozen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>Shows the line at <paramref name="y"/> (the list's own units), or hides it for null.</summary>
    public void Show(double? y)
    {
        if (_y == y) return;
        _y = y;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_y is not { } y) return;
        double width = AdornedElement.RenderSize.Width;
        dc.DrawLine(Line, new Point(8, y), new Point(width - 8, y));
        dc.DrawEllipse(Line.Brush, null, new Point(8, y), 4, 4);
        dc.DrawEllipse(Line.Brush, null, new Point(width - 8, y), 4, 4);
    }
}
