using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// A picture of a sheet with its four corners on it (<see cref="QuadGrips"/>): a press picks the
/// corner nearest it and drags it (inside the outline, the whole sheet), the arrows move the
/// picked one a pixel (ten with Shift), Esc lets go of it. Adjust pages and the book scan show it.
/// </summary>
internal sealed class QuadSheet : Canvas
{
    private readonly Polygon _outline = new() { Stroke = QuadGrips.Stroke, StrokeThickness = 1.5, IsHitTestVisible = false };
    private readonly Ellipse[] _grips = [.. Enumerable.Range(0, 4).Select(_ => QuadGrips.New())];
    private readonly int _pictureW, _pictureH;
    private int _chosen = -1;
    private bool _dragging, _shown = true;
    /// <summary>Where a drag of the whole sheet began, and the corners then.</summary>
    private (Point At, Point[] Corners)? _wholeFrom;

    /// <param name="found">The corners they start at (the whole picture when null).</param>
    public QuadSheet(BitmapSource picture, BookScanService.PageQuad? found)
    {
        (_pictureW, _pictureH) = (picture.PixelWidth, picture.PixelHeight);
        Corners = [.. (found ?? BookScanService.PageQuad.Whole).Round().Select(c => new Point(c.X, c.Y))];
        (Background, ClipToBounds, Width, Height) = (Brushes.Transparent, true, _pictureW, _pictureH);
        Children.Add(new Image { Source = picture, Width = _pictureW, Height = _pictureH });
        Children.Add(_outline);
        foreach (var grip in _grips) Children.Add(grip);
        MouseLeftButtonDown += (_, e) =>
        {
            if (!_shown) return;
            var at = e.GetPosition(this);
            _chosen = QuadGrips.Nearest([.. Corners.Select(Screen)], at);
            // A press inside the outline, away from the corners, takes the whole sheet.
            _wholeFrom = _chosen < 0 && QuadGrips.Inside([.. Corners.Select(Screen)], at) ? (at, [.. Corners]) : null;
            _dragging = (_chosen >= 0 || _wholeFrom != null) && CaptureMouse();
            ShowCorners();
        };
        MouseMove += (_, e) =>
        {
            if (!_dragging) return;
            var at = e.GetPosition(this);
            if (_wholeFrom is var (from, was))
            {
                // The corners move together, no further than the picture's edges let the first one reach.
                double dx = (at.X - from.X) / (_pictureW - 1), dy = (at.Y - from.Y) / (_pictureH - 1);
                dx = Math.Clamp(dx, -was.Min(c => c.X), 1 - was.Max(c => c.X));
                dy = Math.Clamp(dy, -was.Min(c => c.Y), 1 - was.Max(c => c.Y));
                for (int i = 0; i < 4; i++) Corners[i] = new Point(was[i].X + dx, was[i].Y + dy);
            }
            else if (_chosen >= 0) Corners[_chosen] = new Point(Math.Clamp(at.X / (_pictureW - 1), 0, 1), Math.Clamp(at.Y / (_pictureH - 1), 0, 1));
            ShowCorners();
        };
        MouseLeftButtonUp += (_, _) => { _dragging = false; ReleaseMouseCapture(); };
        ShowCorners();
    }

    /// <summary>The corners, as fractions of the picture: top-left, top-right, bottom-right, bottom-left.</summary>
    public Point[] Corners { get; }

    public BookScanService.PageQuad Quad => new((Corners[0].X, Corners[0].Y), (Corners[1].X, Corners[1].Y), (Corners[2].X, Corners[2].Y), (Corners[3].X, Corners[3].Y));

    /// <summary>Whether the corners are shown (and can be picked).</summary>
    public bool Shown
    {
        get => _shown;
        set
        {
            _shown = value;
            if (!value) _chosen = -1;
            ShowCorners();
        }
    }

    /// <summary>A picked corner's keys: the arrows move it, Esc lets go of it; false when no corner is picked or the key is another.</summary>
    public bool Press(Key key, bool shift)
    {
        if (_chosen < 0) return false;
        if (key == Key.Escape) _chosen = -1;
        else
        {
            var (dx, dy) = key switch { Key.Left => (-1, 0), Key.Right => (1, 0), Key.Up => (0, -1), Key.Down => (0, 1), _ => (0, 0) };
            if (dx == 0 && dy == 0) return false;
            var (fx, fy) = QuadGrips.NudgeStep(dx, dy, shift, _pictureW, _pictureH);
            Corners[_chosen] = new Point(Math.Clamp(Corners[_chosen].X + fx, 0, 1), Math.Clamp(Corners[_chosen].Y + fy, 0, 1));
        }
        ShowCorners();
        return true;
    }

    private void ShowCorners()
    {
        _outline.Points = [.. Corners.Select(Screen)];
        _outline.Visibility = _shown ? Visibility.Visible : Visibility.Collapsed;
        for (int i = 0; i < 4; i++)
        {
            QuadGrips.Place(_grips[i], Screen(Corners[i]), 1, i == _chosen);
            _grips[i].Visibility = _outline.Visibility;
        }
    }

    private Point Screen(Point fraction) => new(fraction.X * (_pictureW - 1), fraction.Y * (_pictureH - 1));
}
