using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// The document read full screen, a page or (on a wide screen) a spread at a time, its pages
/// turned like paper: the sheet curls over (<see cref="SheetFold"/>), the roll catches the light
/// (<see cref="RollWash"/>) and casts its shadow (<see cref="FoldShadow"/>). How pages pair and
/// which way they run are kept for the file (<see cref="ReadingMarks"/>), and so is the page it was
/// left at. Keys: arrows, Page Up/Down, Space, Home, End; 1 and 2 show one page or two side by
/// side, 3 cycles the single pages that lead the spreads (0 to 3), 4 turns the reading direction;
/// Esc and F11 close.
/// </summary>
public sealed class ReaderWindow : Window
{
    private static readonly Brush Paper = Frozen(new SolidColorBrush(Color.FromRgb(0xFA, 0xF8, 0xF3)));
    private static readonly Brush Backdrop = Frozen(new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22)));
    /// <summary>The room kept around the pages, in DIP.</summary>
    private const double Room = 24;
    /// <summary>How much of a turn is made each second while it runs by itself.</summary>
    private const double TurnsPerSecond = 2.2;
    /// <summary>A dragged page let go past this share of its turn goes over; short of it, it falls back.</summary>
    private const double Commit = 0.25;

    private readonly DocumentViewModel _doc;
    private readonly Stage _stage;
    private readonly Dictionary<int, ImageSource?> _pictures = [];
    private readonly Stopwatch _clock = new();
    private BookPairing _pairing;
    private List<int[]> _spreads = [];
    private int _spread;
    private bool _twoUp;
    /// <summary>One page or a spread as keys 1 and 2 chose; null lets the screen's shape decide.</summary>
    private ReaderSpread? _spreadChosen;
    private double _scale;

    /// <summary>A turn under way: the spread it goes to, the side whose leaf turns, and the pages on the leaf, behind it, under it and on the other side (−1 for none).</summary>
    private sealed record Turn(int To, bool RightSide, int Leaf, int Back, int Under, int Stay);
    private Turn? _turn;
    private double _progress, _goal, _grabY = 0.72, _dragDy;
    private Point? _press;

    /// <summary>Opens on the spread that holds page <paramref name="start"/> (from 0).</summary>
    public ReaderWindow(DocumentViewModel doc, int start)
    {
        _doc = doc;
        _pairing = doc.FilePath is { } path ? ReadingMarks.Pairing(path) : BookPairing.Book;
        _spreads = [[Math.Clamp(start, 0, Math.Max(0, doc.Pages.Count - 1))]];
        Title = doc.Title;
        WindowStyle = WindowStyle.None;
        WindowState = WindowState.Maximized;
        ResizeMode = ResizeMode.NoResize;
        Background = Backdrop;
        Cursor = Cursors.Hand;
        Content = _stage = new Stage(this);
        _stage.SizeChanged += (_, _) => Arrange();
    }

    /// <summary>The first page (from 0) of the spread shown.</summary>
    public int PageIndex => _spreads[_spread][0];

    private static Brush Frozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    // ---- pages and spreads / หน้าและหน้าคู่ ----

    /// <summary>Pairs the pages for the room there is (two up when a spread fits better than one page) and sizes them.</summary>
    private void Arrange()
    {
        if (_doc.Pages.Count == 0 || _stage.ActualWidth <= 0) return;
        int keep = PageIndex, n = _doc.Pages.Count;
        double widest = _doc.Pages.Max(p => p.BaseWidth), tallest = _doc.Pages.Max(p => p.BaseHeight);
        _twoUp = _spreadChosen is { } chosen ? chosen == ReaderSpread.Spread : _stage.ActualWidth / _stage.ActualHeight >= 1.8 * widest / tallest;
        // A turn under way goes with the spreads it ran between.
        (_turn, _spreads) = (null, []);
        for (int i = 0; i < n;)
        {
            int take = _twoUp && i >= _pairing.Lead && i + 1 < n ? 2 : 1;
            _spreads.Add(Enumerable.Range(i, take).ToArray());
            i += take;
        }
        _spread = _spreads.FindIndex(s => s.Contains(keep));
        _scale = Math.Max(0.05, Math.Min((_stage.ActualHeight - 2 * Room) / tallest,
            (_stage.ActualWidth / (_twoUp ? 2 : 1) - Room) / widest));
        _pictures.Clear();
        _stage.InvalidateVisual();
    }

    /// <summary>The page on each side of a spread (−1 for none); a page shown alone stands on the right, in the middle.</summary>
    private (int Left, int Right) Sides(int spread)
    {
        var pages = _spreads[spread];
        if (!_twoUp) return (-1, pages[0]);
        if (pages.Length == 2) return _pairing.LeftToRight ? (pages[0], pages[1]) : (pages[1], pages[0]);
        // A page before the pairs is a cover, on the side a first page opens on; a last one alone faces it.
        bool first = pages[0] < _pairing.Lead;
        return first == _pairing.LeftToRight ? (-1, pages[0]) : (pages[0], -1);
    }

    /// <summary>Where a page stands on the screen: right or left of the middle on a spread, in the middle alone.</summary>
    private Rect Box(bool right, int page)
    {
        var p = _doc.Pages[page];
        double w = p.BaseWidth * _scale, h = p.BaseHeight * _scale, middle = _stage.ActualWidth / 2;
        return new Rect(!_twoUp ? middle - w / 2 : right ? middle : middle - w, (_stage.ActualHeight - h) / 2, w, h);
    }

    /// <summary>A page's picture at the reader's size; drawn off the screen's thread when first asked for (null meanwhile).</summary>
    private ImageSource? Picture(int page)
    {
        if (page < 0 || page >= _doc.Pages.Count) return null;
        if (_pictures.TryGetValue(page, out var picture)) return picture;
        _pictures[page] = null;
        _ = DrawAsync(page, _scale, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return null;
    }

    private async Task DrawAsync(int page, double zoom, double dpi)
    {
        var drawn = await Task.Run(() =>
        {
            try { return _doc.Renderer.RenderPage(page, zoom, dpi, background: true).Image; }
            catch (Exception e) when (e is InvalidOperationException or RenderStoppedException or ObjectDisposedException) { return null; }
        });
        // A picture drawn for another size is not kept.
        if (drawn == null || zoom != _scale) return;
        _pictures[page] = drawn;
        _stage.InvalidateVisual();
    }

    // ---- turning / การพลิกหน้า ----

    /// <summary>The spread after (or before) this one when the leaf on that side turns; −1 when there is none.</summary>
    private int Beyond(bool rightSide)
    {
        int to = _spread + (rightSide == _pairing.LeftToRight ? 1 : -1);
        return to >= 0 && to < _spreads.Count ? to : -1;
    }

    private Turn TurnTo(int to, bool rightSide)
    {
        var (left, right) = Sides(_spread);
        var (toLeft, toRight) = Sides(to);
        if (!_twoUp) return new Turn(to, rightSide, right, -1, toRight, -1);
        return rightSide ? new Turn(to, true, right, toLeft, toRight, left) : new Turn(to, false, left, toRight, toLeft, right);
    }

    /// <summary>Turns the leaf on one side over, by itself.</summary>
    private void TurnSide(bool rightSide)
    {
        int to = Beyond(rightSide);
        if (_turn != null || to < 0) return;
        var turn = TurnTo(to, rightSide);
        if (turn.Leaf < 0) { Show(to); return; }
        (_turn, _progress, _grabY, _dragDy) = (turn, 0, 0.72, 0);
        Run(1);
    }

    /// <summary>Turns toward the later pages (<paramref name="forward"/>) or the earlier ones, whichever side that is.</summary>
    private void TurnPage(bool forward) => TurnSide(forward == _pairing.LeftToRight);

    /// <summary>Shows a spread at once, with no turn.</summary>
    private void Show(int spread)
    {
        _turn = null;
        _spread = Math.Clamp(spread, 0, _spreads.Count - 1);
        _stage.InvalidateVisual();
    }

    /// <summary>Lets the turn run on by itself to <paramref name="goal"/>: 1 over, 0 back where it was.</summary>
    private void Run(double goal)
    {
        _goal = goal;
        _clock.Restart();
        CompositionTarget.Rendering -= Step;
        CompositionTarget.Rendering += Step;
    }

    private void Step(object? sender, EventArgs e)
    {
        double step = _clock.Elapsed.TotalSeconds * TurnsPerSecond;
        _clock.Restart();
        _progress = _goal > _progress ? Math.Min(_goal, _progress + step) : Math.Max(_goal, _progress - step);
        if (_progress == _goal)
        {
            CompositionTarget.Rendering -= Step;
            if (_turn != null && _goal >= 1) _spread = _turn.To;
            (_turn, _progress) = (null, 0);
        }
        _stage.InvalidateVisual();
    }

    /// <summary>Changes how the pages pair and run, for this file from now on.</summary>
    private void Repair(BookPairing pairing)
    {
        _pairing = pairing;
        if (_doc.FilePath is { } path)
        {
            ReadingMarks.SetPairing(path, pairing);
            ReadingMarks.Save();
        }
        Arrange();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape or Key.F11: Close(); break;
            case Key.Right: TurnSide(true); break;
            case Key.Left: TurnSide(false); break;
            case Key.PageDown or Key.Space or Key.Down: TurnPage(true); break;
            case Key.PageUp or Key.Back or Key.Up: TurnPage(false); break;
            case Key.Home: Show(0); break;
            case Key.End: Show(_spreads.Count - 1); break;
            case Key.D1 or Key.NumPad1 or Key.D2 or Key.NumPad2:
                _spreadChosen = e.Key is Key.D2 or Key.NumPad2 ? ReaderSpread.Spread : ReaderSpread.SinglePage;
                Arrange();
                break;
            case Key.D3 or Key.NumPad3: Repair(_pairing with { Lead = (_pairing.Lead + 1) % 4 }); break;
            case Key.D4 or Key.NumPad4: Repair(_pairing with { Direction = _pairing.LeftToRight ? ReadingDirection.RightToLeft : ReadingDirection.LeftToRight }); break;
            default: base.OnKeyDown(e); return;
        }
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        TurnPage(e.Delta < 0);
        e.Handled = true;
    }

    /// <summary>A press on a half of the screen takes hold of the leaf on that side.</summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_turn != null) return;
        _press = e.GetPosition(_stage);
        CaptureMouse();
    }

    /// <summary>A drag turns the leaf held as far as the pointer went.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_press is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
        var at = e.GetPosition(_stage);
        bool rightSide = from.X >= _stage.ActualWidth / 2;
        if (_turn == null)
        {
            int to = Beyond(rightSide);
            if (Math.Abs(at.X - from.X) < SystemParameters.MinimumHorizontalDragDistance * 2 || to < 0) return;
            var turn = TurnTo(to, rightSide);
            if (turn.Leaf < 0) return;
            var box = Box(rightSide, turn.Leaf);
            (_turn, _grabY) = (turn, Math.Clamp((from.Y - box.Top) / box.Height, 0, 1));
        }
        double width = Box(_turn.RightSide, _turn.Leaf).Width;
        _progress = Math.Clamp((_turn.RightSide ? from.X - at.X : at.X - from.X) / (2 * width), 0, 1);
        _dragDy = at.Y - from.Y;
        _stage.InvalidateVisual();
    }

    /// <summary>Letting go finishes the turn or lets it fall back; a click without a drag turns the side clicked.</summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_press is not { } from) return;
        _press = null;
        ReleaseMouseCapture();
        if (_turn == null) TurnSide(from.X >= _stage.ActualWidth / 2);
        else Run(_progress >= Commit ? 1 : 0);
    }

    /// <summary>The file remembers the page it was left at.</summary>
    protected override void OnClosed(EventArgs e)
    {
        CompositionTarget.Rendering -= Step;
        if (_doc.FilePath is { } path)
        {
            ReadingMarks.SetLastPage(path, PageIndex + 1);
            ReadingMarks.Save();
        }
        base.OnClosed(e);
    }

    // ---- drawing / การวาด ----

    private void Render(DrawingContext dc)
    {
        dc.DrawRectangle(Backdrop, null, new Rect(_stage.RenderSize));
        if (_spreads.Count == 0 || _scale <= 0) return;
        if (_turn is { } turn && _progress > 0) DrawTurn(dc, turn);
        else
        {
            var (left, right) = Sides(_spread);
            DrawPage(dc, left, left < 0 ? Rect.Empty : Box(false, left));
            DrawPage(dc, right, right < 0 ? Rect.Empty : Box(true, right));
        }
        // The pages either side are drawn ahead, so a turn shows them at once.
        foreach (int s in new[] { _spread - 1, _spread + 1 })
            if (s >= 0 && s < _spreads.Count)
                foreach (int page in _spreads[s]) Picture(page);
        var pages = _spreads[_spread];
        var folio = new FormattedText(string.Format(Loc.Instance["read.folio"], pages[0] + 1, pages[^1] + 1, _doc.Pages.Count),
            CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Brushes.Gray,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(folio, new Point((_stage.ActualWidth - folio.Width) / 2, _stage.ActualHeight - folio.Height - 4));
    }

    private void DrawPage(DrawingContext dc, int page, Rect box)
    {
        if (page < 0 || box.IsEmpty) return;
        dc.DrawRectangle(Paper, null, box);
        if (Picture(page) is { } picture) dc.DrawImage(picture, box);
    }

    /// <summary>
    /// A leaf on its way over: what stays on the other side and what lies under it, the leaf's
    /// front where it is still flat, its shadow, its back strip by strip as the roll bends it, and
    /// the light and shade on the roll.
    /// </summary>
    private void DrawTurn(DrawingContext dc, Turn turn)
    {
        if (turn.Stay >= 0) DrawPage(dc, turn.Stay, Box(!turn.RightSide, turn.Stay));
        if (turn.Under >= 0) DrawPage(dc, turn.Under, Box(turn.RightSide, turn.Under));
        var box = Box(turn.RightSide, turn.Leaf);
        double w = box.Width, h = box.Height;
        var sheet = new Rect(0, 0, w, h);
        var fold = SheetFold.Build(_progress, _grabY, _dragDy, w, h, spineOnLeft: turn.RightSide);
        dc.PushTransform(new TranslateTransform(box.X, box.Y));
        if (!fold.Active)
        {
            DrawPage(dc, turn.Leaf, sheet);
            dc.Pop();
            return;
        }
        dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(sheet),
            Outline(FoldOutline.Region(fold, w, h))));
        DrawPage(dc, turn.Leaf, sheet);
        dc.Pop();

        // The shadow falls on this side and on the other, where the leaf goes.
        var shadow = FoldShadow.Cast(fold, w, h, turn.RightSide ? -w : 0, 0, 2 * w, h);
        if (!shadow.Empty)
            dc.DrawImage(Bitmap(shadow.Cols, shadow.Rows, shadow.Alpha.Select(a => a << 24).ToArray()),
                new Rect(shadow.Left, shadow.Top, shadow.Width, shadow.Height));

        var back = Picture(turn.Back);
        foreach (var strip in fold.Strips(24))
        {
            // The flat back runs from the half turn on to the edge of the leaf, when the leaf reaches past the roll.
            bool flatBack = strip == fold.FlatBack;
            if (flatBack && !fold.HasFlatBack) continue;
            var area = fold.Wedge(strip.From, flatBack ? double.PositiveInfinity : strip.To, w, h);
            if (area.Length < 3) continue;
            dc.PushTransform(new MatrixTransform(Shown(fold, strip)));
            dc.PushClip(Outline(area));
            dc.DrawRectangle(Paper, null, sheet);
            if (back != null)
            {
                // The back of the leaf shows the next page mirrored about the spine, as paper does.
                dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, w, 0));
                dc.DrawImage(back, sheet);
                dc.Pop();
            }
            // The roll's strips take their light from the wash below; the flat back takes its strip's.
            if (flatBack && Math.Abs(strip.Shade) > 0.01)
                dc.DrawRectangle(new SolidColorBrush(strip.Shade > 0
                    ? Color.FromArgb((byte)(255 * Math.Min(strip.Shade, 0.85)), 0, 0, 0)
                    : Color.FromArgb((byte)(255 * Math.Min(-strip.Shade, 0.6)), 255, 255, 255)), null, sheet);
            dc.Pop();
            dc.Pop();
        }

        if (RollWash.Render(fold, w, h) is { Empty: false } wash)
        {
            // Columns run across the roll from a radius behind the crease, rows along it.
            double dx = wash.Across / wash.Cols, dy = wash.Span / wash.Rows;
            var origin = fold.Mid + fold.Across * -wash.Across + fold.Along * wash.From;
            dc.PushTransform(new MatrixTransform(fold.Across.X * dx, fold.Across.Y * dx, fold.Along.X * dy, fold.Along.Y * dy, origin.X, origin.Y));
            dc.DrawImage(Bitmap(wash.Cols, wash.Rows, wash.Pixels), new Rect(0, 0, wash.Cols, wash.Rows));
            dc.Pop();
        }
        dc.Pop();
    }

    /// <summary>
    /// Where a strip of the leaf shows: a point <c>d</c> behind the crease and <c>a</c> along it
    /// shows at <c>Mid + Along·a + Across·(−Slope·d + Offset + OffsetSlope·a)</c>, as a matrix on
    /// the sheet's points.
    /// </summary>
    private static Matrix Shown(SheetFold fold, FoldStrip strip)
    {
        FoldPt c = fold.Across, g = fold.Along;
        double L(double ci, double gi, double cj, double gj) => gi * gj + strip.Slope * ci * cj + strip.OffsetSlope * ci * gj;
        double m11 = L(c.X, g.X, c.X, g.X), m21 = L(c.X, g.X, c.Y, g.Y), m12 = L(c.Y, g.Y, c.X, g.X), m22 = L(c.Y, g.Y, c.Y, g.Y);
        var mid = fold.Mid;
        return new Matrix(m11, m12, m21, m22,
            mid.X - (mid.X * m11 + mid.Y * m21) + c.X * strip.Offset,
            mid.Y - (mid.X * m12 + mid.Y * m22) + c.Y * strip.Offset);
    }

    private static Geometry Outline(FoldPt[] points)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(new Point(points[0].X, points[0].Y), true, true);
            g.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), false, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Premultiplied BGRA words as a picture.</summary>
    private static BitmapSource Bitmap(int cols, int rows, int[] pixels)
    {
        var bitmap = BitmapSource.Create(cols, rows, 96, 96, PixelFormats.Pbgra32, null, pixels, cols * 4);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The surface the reader draws on.</summary>
    private sealed class Stage(ReaderWindow owner) : FrameworkElement
    {
        protected override void OnRender(DrawingContext dc) => owner.Render(dc);
    }
}
