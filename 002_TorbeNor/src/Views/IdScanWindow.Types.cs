/*
 * Supplies the helper types and small helpers behind the ID scan window: page sizes for card,
 * passport and full-page pictures, raw pixel copying, and the Doc and Shot records that hold each
 * scan and its processing results. FinishJob turns one Shot's scan into a finished picture, either
 * by straightening a whole sheet or by cutting out its corner quad. FrameEditor moves, turns and
 * reshapes the four-point frame drawn over the edit view and passes the new corners, in scan
 * coordinates, back to the window. StyleEditor and Swatch change colour and font, then clear
 * owner._burned and redraw.
 */
using TorbeNor.Services;
using OpenCvSharp;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace TorbeNor.Views;

/// <summary>Scan an ID card or a form and save it as a picture or a page.</summary>
public partial class IdScanWindow
{
    /// <summary>
    /// Returns null both for a null path and for any exception raised while reading, so callers
    /// only need a null check.
    /// </summary>
    internal static byte[] TryReadBytes(string path)
    {
        try
        {
            return path == null ? null! : File.ReadAllBytes(path);
        }
        catch
        {
            return null!;
        }
    }

    /// <summary>
    /// Width is 85.6 mm, or 120 mm when Enlarge is ticked. Height keeps the 85.6 × 53.98 mm card
    /// ratio, so an enlarged card is 120 × 53.98 / 85.6 ≈ 75.67 mm tall.
    /// </summary>
    private CopyPicture CardPicture(bool back)
    {
        var picture = new CopyPicture { Image = new byte[back ? 2 : 1] };
        picture.WidthMm = Enlarge.IsChecked == true ? 120d : 85.6;
        picture.HeightMm = (Enlarge.IsChecked == true ? 120d : 85.6) * 53.98 / 85.6;
        return picture;
    }

    internal static CopyPicture PassportPicture() => new() { Image = new byte[3], WidthMm = 125d, HeightMm = 88d };

    internal static CopyPicture PagePicture() => new() { Image = new byte[4], WidthMm = CopyLayout.PageWmm, HeightMm = CopyLayout.PageHmm, FullPage = true };

    /// <summary>
    /// Bytes per row, rounded up to a whole byte. For example, 101 px at 24 bpp is 2424 bits, and
    /// (2424 + 7) / 8 = 303 bytes; 10 px at 1 bpp is (10 + 7) / 8 = 2 bytes.
    /// </summary>
    internal static int Stride(BitmapSource b) => (b.PixelWidth * b.Format.BitsPerPixel + 7) / 8;

    internal static byte[] Pixels(BitmapSource b)
    {
        // The buffer must be exactly stride × height bytes, because CopyPixels is given the same
        // stride and fills every row.
        var pixels = new byte[Stride(b) * b.PixelHeight];
        b.CopyPixels(pixels, Stride(b), 0);
        return pixels;
    }

    private sealed record Ask(Doc Doc, AskKind Kind, bool Repeats);

    private sealed class Shot
    {
        public required Doc Doc;
        public required AskKind Kind;
        public Ask? From;
        public required string Label;
        public required Mat Scan;
        public required double ScanDpi;
        public Point2f[]? Corners;
        public bool Turned;
        public bool Found = true;
        public bool LaserFound, LaserGuessed;
        public double Angle;
        public Mat? Clean;
        public double CleanDpi;
        public double WidthMm, HeightMm;
        public bool Enlarged;
        public bool Grown;
        public Mat? Base;
        public bool Working;
        public readonly List<Hide> Masks = [];
        public PictureAdjust Adjust = PictureAdjust.None;
        public BitmapSource? Thumb;

        /// <summary>
        /// Front and Back are card sides. Sheet and Feeder are whole pages, which FinishJob
        /// straightens instead of cutting out by corners.
        /// </summary>
        public bool IsCard => Kind is AskKind.Front or AskKind.Back;
        public bool IsSheet => Kind is AskKind.Sheet or AskKind.Feeder;
    }

    private sealed class Doc
    {
        public required string Title;
        public required DocType Type;
        public CardSides Sides;
        public bool OnePerPage;
        public readonly List<Shot> Shots = [];
    }

    private sealed class SetRow { public required SetItem Item; public bool On = true; }

    public sealed record TypeRow(Wpf.Ui.Controls.SymbolRegular Icon, string Name, string Sub);

        private sealed class FinishJob
        {
            public Shot s;
            public Mat basePic;
            public double outDpi;
            public bool enhance;
            public bool firstTime;
            public bool? upside;
            public Mat made;
            public double feather;
            public bool bw;
            public bool laser;
            public Rect? laserAt;

            /// <summary>
            /// Fills basePic, outDpi, made and, on a first run, upside and laserAt. The shot must
            /// already have Corners unless it is a sheet, because the cut-out path dereferences
            /// them with no null check.
            /// </summary>
            internal void Run()
            {
                if (s.IsSheet)
                {
                    // A sheet keeps its full scan. Straighten reports the angle it applied, which
                    // is stored on the shot, and the output keeps the scan's own dpi.
                    basePic = ScanCleaner.Straighten(s.Scan, out var angle);
                    s.Angle = angle;
                    outDpi = s.ScanDpi;
                    if (enhance) ScanCleaner.EnhanceSheet(basePic, outDpi);
                }
                else
                {
                    // Cards come out at 600 dpi when enlarged and 300 otherwise. Other documents
                    // are capped at 300, so a 200 dpi scan stays at 200 while a 600 dpi scan drops
                    // to 300.
                    outDpi = s.IsCard ? (s.Enlarged ? 600 : 300) : Math.Min(300d, s.ScanDpi);
                    var (w, h) = QuadMm(s);
                    basePic = ScanCleaner.Extract(s.Scan, s.Corners!, s.ScanDpi, w, h, outDpi, 0d);
                    if (enhance) ScanCleaner.Enhance(basePic, outDpi, s.IsCard);
                    // The upside-down test runs only on a first run and only for cards. On later
                    // runs upside stays unset, and Turned keeps whatever it already held.
                    if (firstTime && s.IsCard) upside = ScanCleaner.LooksUpsideDown(basePic);
                }
                if (firstTime && upside is true) s.Turned = true;
                made = Finished(s, basePic, outDpi, feather, bw);
                // The laser-number search runs on the finished picture, so the rectangle it
                // returns is in that picture's pixels at outDpi.
                if (firstTime && laser) laserAt = ScanCleaner.FindLaserNumber(made, outDpi);
            }
        }

        private sealed class ShotActions
        {
            public IdScanWindow owner;
            public Shot s;

            /// <summary>
            /// async void lets this be hooked straight to a UI event. Any exception from
            /// RescanAsync is not returned to a caller.
            /// </summary>
            internal async void Rescan()
            {
                await owner.RescanAsync(s);
            }

            internal void Remove()
            {
                owner.RemoveShot(s);
            }
        }

        private sealed class StyleEditor
        {
            public IdScanWindow owner;
            public Action<Color> setColour;
            public Func<Color> colour;
            public string now;
            public Action<string> setFont;
            public ComboBox faces;

            /// <summary>
            /// Clears owner._burned before ShowResult and Refresh so the result is drawn again with
            /// the new style. BuildStyleRows then rebuilds the rows so they show the change.
            /// </summary>
            internal void Restyle()
            {
                owner._burned.Clear();
                owner.ShowResult();
                owner.Refresh();
                owner.BuildStyleRows();
            }

            /// <summary>
            /// The colour changes only when the dialog returns true. Cancelling leaves everything
            /// as it was.
            /// </summary>
            internal void PickColour(object? _, MouseButtonEventArgs e)
            {
                var dialog = new ColorPickerDialog(colour()) { Owner = owner };
                if (dialog.ShowDialog() == true)
                {
                    setColour(dialog.SelectedColor);
                    Restyle();
                }
            }

            /// <summary>
            /// A null current font never matches, even when an item's Tag is null.
            /// </summary>
            internal bool IsCurrentFont(ComboBoxItem item) => (string)item.Tag == now && now != null;

            /// <summary>
            /// Does the same redraw as Restyle but leaves the style rows alone, so the font list
            /// that raised this event is not rebuilt while it is in use.
            /// </summary>
            internal void FontChanged(object? _, SelectionChangedEventArgs e)
            {
                setFont((faces.SelectedItem as ComboBoxItem)?.Tag as string);
                owner._burned.Clear();
                owner.ShowResult();
                owner.Refresh();
            }
        }

        private sealed class Swatch
        {
            public Color pick;
            public StyleEditor style;

            internal void Apply(object? _, MouseButtonEventArgs e)
            {
                style.setColour(pick);
                style.Restyle();
            }
        }

        private sealed partial class FrameEditor
        {
            public Polygon poly;
            public IdScanWindow owner;
            public Ellipse[] dots;
            public Brush accent;
            public Rectangle[] bars;
            public double dot, barL, barW;
            public Line stem;
            public double reach;
            public Ellipse knob;
            public Shot s;
            public bool turning;
            public Point[] start;
            public Point centre;
            public double from0;
            public Point grab;
            public Point[] from;

            /// <summary>
            /// Maps canvas points back to scan pixels by undoing the edit view's scale and offset.
            /// With _editScale 0.5 and _editOrigin (10, 20), the canvas point (200, 100) becomes
            /// (410, 220).
            /// </summary>
            internal Point2f[] FrameCorners() => poly.Points.Select(p => new Point2f((float)(p.X / owner._editScale + owner._editOrigin.X), (float)(p.Y / owner._editScale + owner._editOrigin.Y))).ToArray();

            internal void ShowSelection()
            {
                // _selCorner 0–3 marks a corner dot and 4–7 marks an edge bar. Any other value,
                // such as the -1 set by DragDown, highlights nothing.
                for (var i = 0; i < 4; i++) dots[i].Fill = owner._selCorner == i ? accent : Brushes.White;
                for (var i = 0; i < 4; i++) bars[i].Fill = owner._selCorner == 4 + i ? accent : Brushes.White;
            }

            internal void Place()
            {
                for (var i = 0; i < 4; i++)
                {
                    Canvas.SetLeft(dots[i], poly.Points[i].X - dot / 2);
                    Canvas.SetTop(dots[i], poly.Points[i].Y - dot / 2);
                }
                for (var i = 0; i < 4; i++)
                {
                    var a = poly.Points[i];
                    var b = poly.Points[(i + 1) % 4];
                    // Bar i sits on the midpoint of the edge from corner i to corner i+1, with
                    // corner 3 wrapping round to 0. It is rotated about its own centre to lie
                    // along that edge.
                    Canvas.SetLeft(bars[i], (a.X + b.X) / 2 - barL / 2);
                    Canvas.SetTop(bars[i], (a.Y + b.Y) / 2 - barW / 2);
                    bars[i].RenderTransform = new RotateTransform(Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI, barL / 2, barW / 2);
                }

                // the stem out of the front edge and the knob at its end
                var top = poly.Points[0];
                var side = poly.Points[1];
                var (nx, ny) = Normal(top, side);
                var mx = (top.X + side.X) / 2;
                var my = (top.Y + side.Y) / 2;
                stem.X1 = mx; stem.Y1 = my;
                stem.X2 = mx + nx * reach; stem.Y2 = my + ny * reach;
                Canvas.SetLeft(knob, mx + nx * reach - dot / 2);
                Canvas.SetTop(knob, my + ny * reach - dot / 2);

                // Reports the angle, in degrees, of the edge from corner 0 to corner 1, the same
                // edge the knob stands on.
                owner.ShowTurn(Math.Atan2(side.Y - top.Y, side.X - top.X) * 180 / Math.PI);
            }

            internal void TurnDown(object? _, MouseButtonEventArgs e)
            {
                if (s.Working) return;
                turning = true;
                // The starting corners and their centroid are saved so TurnMove can rotate from a
                // fixed snapshot instead of adding up small errors on every move.
                start = poly.Points.ToArray();
                centre = new Point(start.Average(q => q.X), start.Average(q => q.Y));
                var at = e.GetPosition(owner.EditMarks);
                from0 = Math.Atan2(at.Y - centre.Y, at.X - centre.X);
                // Capturing the mouse keeps move and up events coming to the knob even when the
                // pointer leaves it.
                knob.CaptureMouse();
                e.Handled = true;
            }

            internal void TurnMove(object? _, MouseEventArgs e)
            {
                if (!turning) return;
                var at = e.GetPosition(owner.EditMarks);
                // The rotation is the change in the pointer's angle about the centroid since
                // TurnDown. At 90°, a corner 10 px right of the centre moves to 10 px below it.
                var angle = Math.Atan2(at.Y - centre.Y, at.X - centre.X) - from0;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                for (var i = 0; i < 4; i++)
                {
                    var dx = start[i].X - centre.X;
                    var dy = start[i].Y - centre.Y;
                    poly.Points[i] = new Point(centre.X + dx * cos - dy * sin, centre.Y + dx * sin + dy * cos);
                }
                Place();
            }

            internal async void TurnUp(object? _, MouseButtonEventArgs e)
            {
                if (!turning) return;
                turning = false;
                knob.ReleaseMouseCapture();
                // Only on release are the new corners converted to scan coordinates and committed
                // through MoveFrame.
                await owner.MoveFrame(s, FrameCorners(), false);
            }

            internal void DragDown(object? _, MouseButtonEventArgs e)
            {
                // Ignored while the shot is being processed and on the second press of a double
                // click. Starting a drag clears any corner selection.
                if (s.Working || e.ClickCount == 2) return;
                owner._selCorner = -1;
                ShowSelection();
                grab = e.GetPosition(owner.EditMarks);
                from = poly.Points.ToArray();
                poly.CaptureMouse();
                e.Handled = true;
            }

            internal void DragMove(object? _, MouseEventArgs e)
            {
                // A non-null from marks a drag in progress; DragUp clears it.
                if (from is null) return;
                var at = e.GetPosition(owner.EditMarks);
                var dx = at.X - grab.X;
                var dy = at.Y - grab.Y;
                for (var i = 0; i < 4; i++) poly.Points[i] = new Point(from[i].X + dx, from[i].Y + dy);
                Place();
            }

            internal async void DragUp(object? _, MouseButtonEventArgs e)
            {
                if (from is null) return;
                var was = from;
                from = null;
                poly.ReleaseMouseCapture();
                // On a double click the frame is put back where the drag began, and those saved
                // points are committed using the same conversion as FrameCorners.
                if (e.ClickCount == 2)
                {
                    for (var i = 0; i < 4; i++) poly.Points[i] = was[i];
                    Place();
                    await owner.MoveFrame(s, [.. was.Select(p => new Point2f((float)(p.X / owner._editScale + owner._editOrigin.X), (float)(p.Y / owner._editScale + owner._editOrigin.Y)))], false);
                    return;
                }
                await owner.MoveFrame(s, FrameCorners(), false);
            }

            /// <summary>
            /// Each handle keeps its own drag state in these closure variables. A drag starts only
            /// if the handle is the selected one, _lowerThird is null and the shot is not busy.
            /// </summary>
            internal void HookCorner(Shape h, int which)
            {
                bool dragging = false;
                Point start = default;
                Point[] at = [];
                h.MouseLeftButtonDown += (_, e) =>
                {
                    if (owner._selCorner != which || owner._lowerThird is not null || s.Working) return;
                    dragging = true;
                    start = e.GetPosition(owner.EditMarks);
                    at = poly.Points.ToArray();
                    h.CaptureMouse();
                    e.Handled = true;
                };
                h.MouseMove += (_, e) =>
                {
                    if (!dragging) return;
                    // Only corner which moves, offset by how far the pointer has travelled from
                    // where the press began.
                    poly.Points[which] = new Point(at[which].X + (e.GetPosition(owner.EditMarks).X - start.X), at[which].Y + (e.GetPosition(owner.EditMarks).Y - start.Y));
                    Place();
                };
                h.MouseLeftButtonUp += async (_, e) =>
                {
                    if (!dragging) return;
                    dragging = false;
                    h.ReleaseMouseCapture();
                    var points = FrameCorners();
                    // If the released corner converts to the same scan position as when the drag
                    // began, the press was a click, so the selection is redrawn and Measure is
                    // skipped.
                    if (points[which].X == at[which].X / owner._editScale + owner._editOrigin.X && points[which].Y == at[which].Y / owner._editScale + owner._editOrigin.Y) { ShowSelection(); return; }

                    owner.Refresh();
                    // Re-measures the shot from its thumbnail with the new corners. The thumbnail
                    // must already exist, since it is passed with the null-forgiving operator.
                    await owner.Measure(s, s.Thumb!, points, false);
                    ShowSelection();
                };
            }
        }
}
