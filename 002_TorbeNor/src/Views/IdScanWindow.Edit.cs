using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using OpenCvSharp;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Ctl = System.Windows.Controls;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace TorbeNor.Views;

/// <summary>
/// The ID scan window's third step, the editing side: the frame on the scan, the hidden areas on the
/// finished picture, turning, zoom, the edge and the picture adjustments. Every change finishes the
/// picture again off the window's thread.
/// </summary>
public partial class IdScanWindow
{
    /// <summary>An area hidden on a finished picture: millimetres from its top-left, and how it is covered.</summary>
    private new struct Hide
    {
        public Rect Mm;
        public HideStyle Style;
    }

    /// <summary>Each shot's edit view: where its part of the scan starts, and screen pixels per scan pixel.</summary>
    readonly Dictionary<Shot, (Point2f Origin, double Scale)> _origins = new();
    /// <summary>Shots to finish again from the corners up once their current run ends.</summary>
    readonly HashSet<Shot> _fullAgain = new();
    FrameEditor? _frame;
    /// <summary>The notice over the lower third of the picture (the card was not found); corners wait for it.</summary>
    Ctl.Border? _lowerThird;
    bool _addingMask;
    Point? _maskFrom;
    Rectangle? _rubber;

    Shot? Editing => _edit >= 0 && _edit < _shots.Count ? _shots[_edit] : null;

    static double PictureWmm(Shot s) => s.WidthMm > 0 ? s.WidthMm : s.IsSheet ? CopyLayout.PageWmm : QuadMm(s).w;

    static double PictureHmm(Shot s) => s.HeightMm > 0 ? s.HeightMm : s.IsSheet ? CopyLayout.PageHmm : QuadMm(s).h;

    /// <summary>The size the frame stands for: a card's true size, else the frame measured on the scan.</summary>
    static (double w, double h) QuadMm(Shot s)
    {
        if (s.IsCard) return (85.6, 53.98);
        // Width averages the top and bottom edges, height the right and left, taking the corners
        // clockwise from top-left. ScanDpi must be above zero.
        var c = s.Corners!;
        // Millimetres per scan pixel. At 300 dpi that is 25.4 / 300 ≈ 0.0847, so a 1011-pixel edge
        // comes to about 85.6 mm.
        double mm = 25.4 / s.ScanDpi;
        return ((Distance(c[0], c[1]) + Distance(c[3], c[2])) / 2 * mm, (Distance(c[1], c[2]) + Distance(c[0], c[3])) / 2 * mm);
    }

    static double Distance(Point2f a, Point2f b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>The unit normal of the edge from <paramref name="a"/> to <paramref name="b"/>, pointing out of a clockwise frame.</summary>
    static (double nx, double ny) Normal(Point a, Point b)
    {
        // The floor keeps two equal points from dividing by zero; they give a (0, 0) normal.
        double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
        // With y pointing down, an edge from (0,0) to (1,0) gives (0, -1), which points up and out
        // of a clockwise frame's top edge.
        return (dy / length, -dx / length);
    }

    /// <summary>
    /// The finished picture from its straightened base: turned, adjusted, the hidden areas covered, and a
    /// card's corners rounded (with a soft edge unless it goes out black and white).
    /// </summary>
    static Mat Finished(Shot s, Mat basePic, double dpi, double feather, bool bw)
    {
        // The base is cloned so that it stays as it is for the next look-only finish.
        var made = basePic.Clone();
        // Turned first, because hidden areas are measured on the picture as shown, which is
        // already turned.
        if (s.Turned) Cv2.Rotate(made, made, RotateFlags.Rotate180);
        ScanCleaner.Adjust(made, dpi, s.Adjust);
        // Covered after the adjustments, so brightness or contrast cannot change a cover.
        foreach (var m in s.Masks) ScanMasks.Cover(made, dpi, m.Mm.X, m.Mm.Y, m.Mm.Width, m.Mm.Height, m.Style);
        // A zero feather keeps a hard edge for black and white.
        if (s.IsCard) ScanCleaner.Finish(made, dpi, 3.18, bw ? 0 : feather);
        return made;
    }

    /// <summary>
    /// Starts a finish without waiting for it. A failure of the work itself shows in the edit hint.
    /// </summary>
    void Refinish(Shot s, bool fromBase) => _ = RefinishAsync(s, fromBase, false);

    /// <summary>
    /// Finishes <paramref name="s"/> again: from its base when only the look changed, else from the scan
    /// and its corners. The first run also turns an upside-down card and hides a card back's laser code.
    /// </summary>
    async Task RefinishAsync(Shot s, bool fromBase, bool firstTime)
    {
        // The shot may have been removed before this run starts.
        if (!_shots.Contains(s)) return;
        if (s.Working)
        {
            (fromBase ? _toRefinish : _fullAgain).Add(s);
            return;
        }
        // Without a base there is nothing to restyle, so the finish goes the full way.
        fromBase &= s.Base != null;
        s.Working = true;
        if (s == Editing) EditBusy.Visibility = Visibility.Visible;
        var job = new FinishJob
        {
            s = s,
            basePic = s.Base!,
            outDpi = s.CleanDpi,
            enhance = EnhAuto.IsChecked == true,
            firstTime = firstTime,
            feather = FeatherMm,
            bw = s.Adjust.Mode == PictureMode.BlackAndWhite,
            laser = firstTime && LaserBox.IsChecked == true && s.Kind == AskKind.Back && s.Doc.Type.Laser
        };
        try
        {
            // The base is used off the window's thread, but Finished works on a clone of it.
            if (fromBase) job.made = await Task.Run(() => Finished(s, job.basePic, job.outDpi, job.feather, job.bw));
            else await Task.Run(job.Run);
        }
        catch (Exception ex)
        {
            // On failure the old Clean and Base stay as they were.
            s.Working = false;
            EditHint.Text = ex.Message;
            EditBusy.Visibility = Visibility.Collapsed;
            return;
        }
        if (!_shots.Contains(s))
        {
            // Removed while it was being finished.
            job.made.Dispose();
            if (!fromBase) job.basePic.Dispose();
            s.Clean?.Dispose();
            s.Base?.Dispose();
            s.Working = false;
            return;
        }
        if (!fromBase)
        {
            // The old base is disposed only when the run handed back a different one, so a base
            // still in use is never freed.
            if (s.Base != null && !ReferenceEquals(s.Base, job.basePic)) s.Base.Dispose();
            s.Base = job.basePic;
            s.CleanDpi = job.outDpi;
        }
        (s.WidthMm, s.HeightMm) = s.IsSheet ? (job.made.Width / job.outDpi * 25.4, job.made.Height / job.outDpi * 25.4) : QuadMm(s);
        s.Clean?.Dispose();
        s.Clean = job.made;
        s.Working = false;
        // The cached copy picture goes stale with the new Clean.
        _burned.Remove(s);
        // job.laser can only be set on a first run, so the laser area is added at most once.
        if (job.laser)
        {
            // The laser code where the reader found it, else where it sits on every card back.
            s.LaserFound = job.laserAt != null;
            s.LaserGuessed = !s.LaserFound;
            s.Masks.Add(new Hide { Mm = job.laserAt ?? ScanCleaner.LaserGuess, Style = _hideStyle });
            // The new area is covered by the base run queued here, which the lines below start at
            // once.
            _toRefinish.Add(s);
        }
        // A waiting full run wins. A waiting base request stays queued and runs after it.
        if (_fullAgain.Remove(s)) Refinish(s, false);
        else if (_toRefinish.Remove(s)) Refinish(s, true);
        Refresh();
        ShowResult();
    }

    /// <summary>Finishes <paramref name="s"/> from its base once the sliders rest.</summary>
    void Later(Shot s)
    {
        _toRefinish.Add(s);
        // Restarting the timer means only the last change within its wait finishes the picture.
        _settle!.Stop();
        _settle.Start();
    }

    Task MoveFrame(Shot s, Point2f[] corners, bool firstTime) => Measure(s, s.Thumb!, corners, firstTime);

    /// <summary>Takes new corners for <paramref name="s"/>, kept on the part of the scan the edit view shows, and finishes it again.</summary>
    async Task Measure(Shot s, BitmapSource thumb, Point2f[] corners, bool firstTime)
    {
        // _origins must already hold this shot.
        var (origin, scale) = _origins[s];
        // The thumbnail covers PixelWidth / scale scan pixels. A 1200-px thumbnail at scale 0.5
        // keeps X between origin.X and origin.X + 2399.
        float right = origin.X + (float)(thumb.PixelWidth / scale) - 1, bottom = origin.Y + (float)(thumb.PixelHeight / scale) - 1;
        s.Corners = corners.Select(p => new Point2f(Math.Clamp(p.X, origin.X, right), Math.Clamp(p.Y, origin.Y, bottom))).ToArray();
        // A frame placed by hand counts as found, so the not-found notice does not come back.
        s.Found = true;
        await RefinishAsync(s, false, firstTime);
    }

    // ---- what the edit view shows ----

    void ShowEdit(int i)
    {
        if (_shots.Count == 0) return;
        i = Math.Clamp(i, 0, _shots.Count - 1);
        var s = _shots[i];
        // Selection and zoom reset only for another shot, so showing the same shot again keeps
        // them.
        if (i != _edit || _marksFor != s)
        {
            _selCorner = _selMask = -1;
            ZoomFit_Click(this, new RoutedEventArgs());
        }
        _edit = i;
        _marksFor = s;
        // _ready is off while the view toggle is set, so View_Changed does not redraw half-way
        // through.
        bool ready = _ready;
        _ready = false;
        (s.Found || s.IsSheet ? ViewAfter : ViewScan).IsChecked = true;
        _ready = ready;
        AdjustFor.Text = s.Label;
        ShowResult();
        // The first ShowResult rebuilt _plan and _pictureOf, which this search reads.
        int page = _plan.FindIndex(p => p.Items.Any(x => _pictureOf.GetValueOrDefault(x.Picture) == s));
        if (page >= 0 && page != _page)
        {
            _page = page;
            ShowResult();
        }
        Refresh();
    }

    /// <summary>Redraws the strip, the side panel and the marks after a change.</summary>
    void Refresh()
    {
        // Step 2 only needs its question redrawn; the rest is for step 3.
        if (_step == 2) ShowAsk();
        if (_step != 3) return;
        ShotStrip.Children.Clear();
        foreach (var s in _shots) ShotStrip.Children.Add(ShotRow(s, true));
        DoneList.Children.Clear();
        foreach (var d in _docs.Where(d => d.Shots.Count > 0))
            DoneList.Children.Add(Note("✓ " + d.Title + " (" + d.Shots.Count + ")"));
        var e = Editing;
        bool scanView = ViewScan.IsChecked == true;
        TurnPanel.Visibility = Vis(e is { IsSheet: false } && scanView);
        EdgePanel.Visibility = Vis(e is { IsCard: true });
        HideStylePanel.Visibility = Vis(_addingMask || e is { Masks.Count: > 0 });
        ShowMarks();
        ShowFooter();
    }

    void ShowMarks()
    {
        EditMarks.Children.Clear();
        _frame = null;
        _rubber = null;
        var s = Editing;
        if (s == null)
        {
            EditImage.Source = null;
            return;
        }
        bool scanView = ViewScan.IsChecked == true && !s.IsSheet && s.Corners != null;
        // Until a finish is done, the scan thumbnail stands in.
        BitmapSource? picture = scanView || s.Clean == null ? s.Thumb : Burned(s);
        EditImage.Source = picture;
        // A size of 1 keeps the canvas from collapsing when there is no picture.
        double w = picture?.PixelWidth ?? 1, h = picture?.PixelHeight ?? 1;
        // The marks canvas matches the picture, so marks are placed in picture pixels.
        EditImage.Width = EditMarks.Width = w;
        EditImage.Height = EditMarks.Height = h;
        if (scanView) BuildFrame(s, w, h);
        else if (s.Clean != null) DrawMasks(s, w, h);
        ShowLowerThird(scanView && !s.Found);
        EditHint.Text = L(s.IsSheet ? "ids.edit.sheet" : scanView ? "ids.edit.frame" : "ids.edit.mask");
        EditBusy.Visibility = Vis(s.Working);
    }

    void BuildFrame(Shot s, double w, double h)
    {
        var (origin, scale) = _origins[s];
        _editOrigin = origin;
        _editScale = scale;
        // Handles scale with the picture. For a 1400-px side the dot is 20 px, bars are 50 × 16
        // and the reach is 80.
        double dot = Math.Max(w, h) / 70;
        var accent = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
        var poly = new Polygon
        {
            Stroke = accent,
            StrokeThickness = dot / 4,
            Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x00, 0x78, 0xD4)),
            Cursor = Cursors.SizeAll
        };
        // Scan pixels to screen: subtract the view's origin, then multiply by its scale.
        foreach (var c in s.Corners!) poly.Points.Add(new Point((c.X - origin.X) * scale, (c.Y - origin.Y) * scale));
        var frame = new FrameEditor
        {
            owner = this,
            s = s,
            poly = poly,
            accent = accent,
            dot = dot,
            barL = dot * 2.5,
            barW = dot * 0.8,
            reach = dot * 4,
            dots = Enumerable.Range(0, 4).Select(_ => new Ellipse { Width = dot, Height = dot, Stroke = accent, StrokeThickness = dot / 6, Cursor = Cursors.Hand }).ToArray(),
            bars = Enumerable.Range(0, 4).Select(_ => new Rectangle { Width = dot * 2.5, Height = dot * 0.8, Stroke = accent, StrokeThickness = dot / 6, Cursor = Cursors.Hand }).ToArray(),
            stem = new Line { Stroke = accent, StrokeThickness = dot / 5 },
            knob = new Ellipse { Width = dot, Height = dot, Fill = accent, Cursor = Cursors.Hand }
        };
        poly.MouseLeftButtonDown += frame.DragDown;
        poly.MouseMove += frame.DragMove;
        poly.MouseLeftButtonUp += frame.DragUp;
        frame.knob.MouseLeftButtonDown += frame.TurnDown;
        frame.knob.MouseMove += frame.TurnMove;
        frame.knob.MouseLeftButtonUp += frame.TurnUp;
        // Added in this order so that dots sit over bars and the knob over everything, taking
        // clicks before the polygon.
        EditMarks.Children.Add(poly);
        EditMarks.Children.Add(frame.stem);
        for (int i = 0; i < 4; i++)
        {
            int which = i;
            // A first click selects a corner (or an edge, for the arrow keys); a selected corner drags.
            frame.HookCorner(frame.dots[i], i);
            frame.dots[i].MouseLeftButtonDown += (_, e) => Select(which, e);
            // Edges are numbered 4 to 7. Edge 4 + i runs from corner i to corner (i + 1) % 4, as
            // Nudge reads it.
            frame.bars[i].MouseLeftButtonDown += (_, e) => Select(4 + which, e);
            EditMarks.Children.Add(frame.bars[i]);
            EditMarks.Children.Add(frame.dots[i]);
        }
        EditMarks.Children.Add(frame.knob);
        frame.Place();
        frame.ShowSelection();
        _frame = frame;

        void Select(int which, MouseButtonEventArgs e)
        {
            _selCorner = which;
            frame.ShowSelection();
            // Handled, so EditMarks_MouseDown does not clear the selection just made.
            e.Handled = true;
        }
    }

    void DrawMasks(Shot s, double w, double h)
    {
        // Screen pixels per millimetre. A 1011-px card picture 85.6 mm wide gives about 11.8.
        double k = w / PictureWmm(s);
        for (int i = 0; i < s.Masks.Count; i++)
        {
            var m = s.Masks[i].Mm;
            // The transparent fill makes the whole box clickable, not just its dashed outline. The
            // tag is the area's index.
            var box = new Rectangle
            {
                Width = m.Width * k,
                Height = m.Height * k,
                Stroke = i == _selMask ? Brushes.DodgerBlue : Brushes.Orange,
                StrokeThickness = Math.Max(w, h) / 250,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                Fill = Brushes.Transparent,
                Tag = i
            };
            Ctl.Canvas.SetLeft(box, m.X * k);
            Ctl.Canvas.SetTop(box, m.Y * k);
            EditMarks.Children.Add(box);
        }
    }

    void ShowLowerThird(bool show)
    {
        // EditFrame's child must be a Grid. The old notice is removed first, so there is never
        // more than one.
        var host = (Ctl.Grid)EditFrame.Child;
        if (_lowerThird != null) host.Children.Remove(_lowerThird);
        _lowerThird = null;
        if (!show) return;
        _lowerThird = new Ctl.Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x20, 0x20, 0x20)),
            Padding = new Thickness(12, 8, 12, 8),
            Child = Stack(Ctl.Orientation.Horizontal,
                new Ctl.TextBlock { Text = L("ids.edit.notfound"), Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, VerticalAlignment = VerticalAlignment.Center },
                Act(L("btn.ok"), (_, _) =>
                {
                    if (Editing is { } s) s.Found = true;
                    ShowLowerThird(false);
                }))
        };
        host.Children.Add(_lowerThird);
    }

    void View_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready || _step != 3) return;
        // Areas are drawn only on the finished picture, so adding stops on the scan view.
        if (ViewScan.IsChecked == true) SetAddingMask(false);
        Refresh();
    }

    // ---- hidden areas ----

    void AddMask_Click(object sender, RoutedEventArgs e)
    {
        SetAddingMask(!_addingMask);
        if (_addingMask) ViewAfter.IsChecked = true;
        Refresh();
    }

    void SetAddingMask(bool on)
    {
        _addingMask = on;
        MaskBtn.Appearance = on ? ControlAppearance.Primary : ControlAppearance.Secondary;
        EditMarks.Cursor = on ? Cursors.Cross : null;
    }

    void EditMarks_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // No edits while the shot is being finished.
        if (Editing is not { } s || s.Working) return;
        // In the scan view there are no hidden areas to pick.
        if (_frame != null)
        {
            // A click beside the frame lets go of the selected corner.
            _selCorner = -1;
            _frame.ShowSelection();
            return;
        }
        var at = e.GetPosition(EditMarks);
        if (e.OriginalSource is Rectangle { Tag: int i }) _selMask = i;
        else if (_addingMask)
        {
            _maskFrom = at;
            _rubber = new Rectangle { Stroke = Brushes.DodgerBlue, StrokeThickness = EditMarks.Width / 250, Fill = new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)) };
            EditMarks.Children.Add(_rubber);
            EditMarks.CaptureMouse();
            // Places the rubber box at the click point with no size.
            Marks_Move(sender, e);
        }
        else _selMask = -1;
        // Not while dragging, because ShowMarks would drop the rubber box.
        if (_rubber == null) ShowMarks();
        e.Handled = true;
    }

    void Marks_Move(object sender, MouseEventArgs e)
    {
        if (_maskFrom is not { } from || _rubber == null) return;
        var to = e.GetPosition(EditMarks);
        // Rect orders its corners, so the drag may go in any direction.
        var r = new Rect(from, to);
        Ctl.Canvas.SetLeft(_rubber, r.X);
        Ctl.Canvas.SetTop(_rubber, r.Y);
        _rubber.Width = r.Width;
        _rubber.Height = r.Height;
    }

    void Marks_Up(object sender, MouseButtonEventArgs e)
    {
        if (_maskFrom is not { } from) return;
        _maskFrom = null;
        EditMarks.ReleaseMouseCapture();
        var s = Editing;
        var r = Rect.Intersect(new Rect(from, e.GetPosition(EditMarks)), new Rect(0, 0, EditMarks.Width, EditMarks.Height));
        // Anything under 4 px either way counts as a plain click.
        if (s == null || r.IsEmpty || r.Width < 4 || r.Height < 4)
        {
            ShowMarks();
            return;
        }
        // One factor from the width serves both directions, which holds while the picture keeps
        // its shape.
        double mm = PictureWmm(s) / EditMarks.Width;
        s.Masks.Add(new Hide { Mm = new Rect(r.X * mm, r.Y * mm, r.Width * mm, r.Height * mm), Style = _hideStyle });
        _selMask = s.Masks.Count - 1;
        SetAddingMask(false);
        Refinish(s, true);
    }

    void HideStyle_Changed(object sender, RoutedEventArgs e)
    {
        // Kept for new areas even when there is nothing to restyle.
        _hideStyle = HideBlur.IsChecked == true ? HideStyle.Blur : HideMosaic.IsChecked == true ? HideStyle.Mosaic : HideStyle.Black;
        if (!_ready || Editing is not { } s || s.Masks.Count == 0) return;
        // The selected area takes the new look, or every area of the picture when none is selected.
        for (int i = 0; i < s.Masks.Count; i++)
            if (_selMask < 0 || i == _selMask) s.Masks[i] = s.Masks[i] with { Style = _hideStyle };
        Refinish(s, true);
    }

    // ---- the edge ----

    void Edge_Changed(object sender, RoutedEventArgs e)
    {
        _softEdge = EdgeSoft.IsChecked == true;
        SoftPanel.Visibility = Vis(_softEdge);
        if (!_ready) return;
        // Only cards have an edge.
        foreach (var s in _shots.Where(x => x.IsCard)) Later(s);
    }

    void Feather_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _softMm = Math.Round(FeatherSlider.Value, 1);
        FeatherText.Value = _softMm;
        if (!_ready || !_softEdge) return;
        foreach (var s in _shots.Where(x => x.IsCard)) Later(s);
    }

    // ---- turning ----

    void Rotate_Click(object sender, RoutedEventArgs e) => TurnUpsideDown();

    void TurnLeft_Click(object sender, RoutedEventArgs e) => TurnFrame(-0.5);

    void TurnRight_Click(object sender, RoutedEventArgs e) => TurnFrame(0.5);

    void TurnBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        TurnTo();
        e.Handled = true;
    }

    void TurnBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => TurnTo();

    /// <summary>Turns the frame so its top edge stands at the angle typed.</summary>
    void TurnTo()
    {
        if (Editing is not { Corners: { } c }
            || !double.TryParse(TurnBox.Text.Trim('°', ' '), NumberStyles.Float, CultureInfo.CurrentCulture, out var deg)) return;
        // Angle of the top edge. With y pointing down, (0,0) to (100,2) gives about +1.15°.
        double now = Math.Atan2(c[1].Y - c[0].Y, c[1].X - c[0].X) * 180 / Math.PI;
        if (Math.Abs(deg - now) > 0.01) TurnFrame(deg - now);
    }

    async void TurnFrame(double deg)
    {
        if (Editing is not { Corners: { } c, Working: false } s) return;
        double a = deg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
        // Turns about the average of the four corners, in scan pixels.
        float cx = c.Average(p => p.X), cy = c.Average(p => p.Y);
        await MoveFrame(s, c.Select(p => new Point2f(
            (float)(cx + (p.X - cx) * cos - (p.Y - cy) * sin),
            (float)(cy + (p.X - cx) * sin + (p.Y - cy) * cos))).ToArray(), false);
    }

    void ShowTurn(double deg)
    {
        if (!TurnBox.IsKeyboardFocused) TurnBox.Text = deg.ToString("0.0", CultureInfo.CurrentCulture) + "°";
    }

    /// <summary>Moves the selected corner, both ends of the selected edge, or with none selected the whole frame, 0.2 mm on the scan (2 mm with Shift).</summary>
    async void Nudge(Shot s, Key key)
    {
        if (_frame == null || s.Working) return;
        // 0.2 mm becomes scan pixels, then screen pixels. At 300 dpi and scale 0.5 that is 0.2 ×
        // 300 / 25.4 × 0.5 ≈ 1.18 px.
        double step = (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 2 : 0.2) * s.ScanDpi / 25.4 * _editScale;
        // Any key other than Left, Right or Up moves down.
        var (dx, dy) = key switch { Key.Left => (-step, 0d), Key.Right => (step, 0d), Key.Up => (0d, -step), _ => (0d, step) };
        var points = _frame.poly.Points;
        // A selected edge moves both of its corners. Edge 7 moves corners 3 and 0.
        foreach (int i in _selCorner < 0 ? [0, 1, 2, 3] : _selCorner < 4 ? new[] { _selCorner } : new[] { _selCorner - 4, (_selCorner - 3) % 4 })
            points[i] = new Point(points[i].X + dx, points[i].Y + dy);
        _frame.Place();
        await Measure(s, s.Thumb!, _frame.FrameCorners(), false);
    }

    // ---- zoom and pan ----

    void ZoomBy(double factor, Point? at = null)
    {
        // Zoom stays between 100% and 800%.
        double next = Math.Clamp(_zoom * factor, 1, 8);
        if (Math.Abs(next - _zoom) < 1e-6) return;
        var m = EditZoomTx.Matrix;
        var p = m.Transform(at ?? new Point(EditView.ActualWidth / 2, EditView.ActualHeight / 2));
        m.ScaleAt(next / _zoom, next / _zoom, p.X, p.Y);
        _zoom = next;
        // Back at 100% the pan is dropped too.
        EditZoomTx.Matrix = _zoom <= 1.0001 ? Matrix.Identity : m;
        ZoomText.Text = (_zoom * 100).ToString("0", CultureInfo.CurrentCulture) + "%";
    }

    void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomBy(1.25);

    void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomBy(0.8);

    void ZoomFit_Click(object sender, RoutedEventArgs e)
    {
        _zoom = 1;
        EditZoomTx.Matrix = Matrix.Identity;
        ZoomText.Text = "100%";
    }

    void Edit_Wheel(object sender, MouseWheelEventArgs e)
    {
        ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15, e.GetPosition(EditView));
        e.Handled = true;
    }

    /// <summary>The middle or right button drags the zoomed picture about.</summary>
    void Pan_Down(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton is not (MouseButton.Middle or MouseButton.Right)) return;
        _panning = true;
        _panFrom = e.GetPosition(EditFrame);
        // Each move offsets this starting matrix by the whole drag, so small steps do not add up
        // to drift.
        _panStart = EditZoomTx.Matrix;
        EditFrame.CaptureMouse();
        e.Handled = true;
    }

    void Pan_Move(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var at = e.GetPosition(EditFrame);
        var m = _panStart;
        m.Translate(at.X - _panFrom.X, at.Y - _panFrom.Y);
        EditZoomTx.Matrix = m;
    }

    void Pan_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        EditFrame.ReleaseMouseCapture();
    }

    // ---- picture adjustments ----

    void AdjustBtn_Click(object sender, RoutedEventArgs e)
    {
        if (Editing is not { } s) return;
        ShowAdjust(s.Adjust);
        AdjustFor.Text = s.Label;
        AdjustPop.IsOpen = true;
    }

    void ShowAdjust(PictureAdjust a)
    {
        // Set while the controls are filled, so Adjusted ignores the events this raises.
        _showingAdjust = true;
        (a.Mode switch { PictureMode.Grey => AdjGrey, PictureMode.BlackAndWhite => AdjBw, _ => AdjColour }).IsChecked = true;
        AdjBright.Value = a.Brightness;
        AdjContrast.Value = a.Contrast;
        AdjSharp.Value = a.Sharpness;
        AdjSat.Value = AdjSatValue.Value = a.Saturation;
        AdjThresh.Value = AdjThreshValue.Value = a.Threshold;
        AdjSatLabel.Visibility = AdjSat.Visibility = AdjSatValue.Visibility = Vis(a.Mode == PictureMode.Colour);
        AdjThreshLabel.Visibility = AdjThresh.Visibility = AdjThreshValue.Visibility = Vis(a.Mode == PictureMode.BlackAndWhite);
        _showingAdjust = false;
    }

    void Adjust_Changed(object sender, RoutedEventArgs e) => Adjusted();

    void Adjust_Slid(object sender, RoutedPropertyChangedEventArgs<double> e) => Adjusted();

    void Adjusted()
    {
        if (!_ready || _showingAdjust || Editing is not { } s) return;
        // Values are rounded to whole steps.
        s.Adjust = new PictureAdjust
        {
            Mode = AdjGrey.IsChecked == true ? PictureMode.Grey : AdjBw.IsChecked == true ? PictureMode.BlackAndWhite : PictureMode.Colour,
            Brightness = Math.Round(AdjBright.Value),
            Contrast = Math.Round(AdjContrast.Value),
            Sharpness = Math.Round(AdjSharp.Value),
            Saturation = Math.Round(AdjSat.Value),
            Threshold = Math.Round(AdjThresh.Value)
        };
        // Writes the rounded values back and shows only the sliders for the mode.
        ShowAdjust(s.Adjust);
        Later(s);
    }

    void AdjustReset_Click(object sender, RoutedEventArgs e)
    {
        if (Editing is not { } s) return;
        // Keeps the colour mode chosen in ColourCombo, with no selection counting as 0. The
        // combo's order must follow PictureMode.
        s.Adjust = PictureAdjust.None with { Mode = (PictureMode)Math.Max(0, ColourCombo.SelectedIndex) };
        ShowAdjust(s.Adjust);
        Refinish(s, true);
    }

    void AdjustAll_Click(object sender, RoutedEventArgs e)
    {
        if (Editing is not { } s) return;
        foreach (var other in _shots.Where(x => x != s))
        {
            other.Adjust = s.Adjust;
            Later(other);
        }
    }

    void PopClose_Click(object sender, RoutedEventArgs e) =>
        HelpPop.IsOpen = AdjustPop.IsOpen = CertifyPop.IsOpen = PurposePop.IsOpen = false;

    void Help_Click(object sender, RoutedEventArgs e)
    {
        // Rows are built only once.
        if (HelpRows.Children.Count == 0)
            foreach (var (icon, what) in Guide)
                HelpRows.Children.Add(Stack(Ctl.Orientation.Horizontal,
                    new SymbolIcon { Symbol = icon, Margin = new Thickness(0, 4, 8, 4) },
                    new Ctl.TextBlock { Text = L("ids.help." + what), TextWrapping = TextWrapping.Wrap, MaxWidth = 320, VerticalAlignment = VerticalAlignment.Center }));
        HelpPop.IsOpen = true;
    }

    void HelpClose_Click(object sender, RoutedEventArgs e) => HelpPop.IsOpen = false;

    /// <summary>Saves the picture being edited, as it goes on the copy, to a file of its own.</summary>
    void SaveScan_Click(object sender, RoutedEventArgs e)
    {
        if (Editing is not { Clean: not null } s) return;
        var save = new SaveFileDialog { Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg", FileName = s.Label };
        if (save.ShowDialog(this) != true) return;
        // FilterIndex counts from 1, so true means the PNG entry was chosen.
        try { File.WriteAllBytes(save.FileName, CopyComposer.Encode(Burned(s), save.FilterIndex == 1)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SoldadexDialog.Error(L("ids.title"), ex.Message); }
    }
}
