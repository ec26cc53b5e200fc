using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TorbeNor;

/// <summary>
/// Selecting comments on the pages: which comment a point touches, the selection (a first comment
/// and the ones added to it), its outline and grips on the pages, and the floating bar that offers
/// to line a group up.
/// </summary>
public partial class MainWindow
{
    /// <summary>What the selection draws on the pages' overlays, to take away when it changes.</summary>
    private readonly List<(Canvas Canvas, UIElement Mark)> _selMarks = [];

    /// <summary>The grip pressed on a box: -1, 0 or 1 across and down (0, 0 is the middle).</summary>
    private (int X, int Y) _grip;

    /// <summary>The zoom the pages are shown at; grips and reaches keep their size on screen.</summary>
    private double ViewZoom => Math.Max(0.05, Doc?.Zoom ?? 1);

    /// <summary>
    /// The comment at <paramref name="pos"/> (page units), topmost first; hidden comments and those
    /// of a locked layer are passed over. With <paramref name="handles"/>, a grip of the selected
    /// comment there wins and <paramref name="mode"/> says what dragging it changes.
    /// </summary>
    private Annotation? HitAnnotation(PageViewModel page, Point pos, out EditMode mode, bool handles)
    {
        mode = EditMode.None;
        double reach = HandleHitRadius / ViewZoom;
        if (handles && _selectedAnn is { IsLocked: false } sel && _selectedAnnPage == page && GripAt(sel, pos, reach) is var grip and not EditMode.None)
        {
            mode = grip;
            return sel;
        }
        for (int i = page.Annotations.Count - 1; i >= 0; i--)
        {
            var a = page.Annotations[i];
            if (a.LayerHidden || a.Unpickable || (a.IsTransient && a.Kind != AnnotationKind.CropPreview)) continue;
            if (Touches(a, pos, LineSlackPx / ViewZoom))
            {
                mode = EditMode.Move;
                return a;
            }
        }
        return null;
    }

    /// <summary>A point in the comment's own frame: its box's turn taken off.</summary>
    private static Point Unturned(Annotation a, Point p) => a.Rotation % 360 == 0 ? p
        : new RotateTransform(-a.Rotation, a.X + a.Width / 2, a.Y + a.Height / 2).Transform(p);

    private static Point Turned(Annotation a, Point p) => a.Rotation % 360 == 0 ? p
        : new RotateTransform(a.Rotation, a.X + a.Width / 2, a.Y + a.Height / 2).Transform(p);

    /// <summary>Whether the point lies on a line (within its width and <paramref name="slack"/>) or in a box.</summary>
    private static bool Touches(Annotation a, Point pos, double slack)
    {
        if (!a.IsBox)
        {
            var path = a.PathPoints();
            for (int i = 0; i + 1 < path.Count; i++)
                if (Distance(pos, path[i], path[i + 1]) <= slack + a.StrokeThickness / 2) return true;
            return false;
        }
        var box = new Rect(a.X, a.Y, Math.Max(1, a.Width), Math.Max(1, a.Height));
        box.Inflate(slack, slack);
        return box.Contains(Unturned(a, pos)) || (a.CalloutTip is Point tip && a.CalloutKnee is not Point && Distance(pos, tip, new Point(a.X + a.Width / 2, a.Y + a.Height / 2)) <= slack);
    }

    private static double Distance(Point p, Point a, Point b)
    {
        var ab = b - a;
        double t = ab.LengthSquared < 1e-9 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / ab.LengthSquared, 0, 1);
        return (p - (a + t * ab)).Length;
    }

    /// <summary>The grip of a selected comment at the point: a line's ends and bends, a callout's tip and elbow, a box's corners and sides, its turning arm.</summary>
    private EditMode GripAt(Annotation a, Point pos, double reach)
    {
        if (!a.IsBox)
        {
            var path = a.PathPoints();
            if ((pos - path[0]).Length <= reach) return EditMode.LineStart;
            if ((pos - path[^1]).Length <= reach) return EditMode.LineEnd;
            for (int i = 1; i + 1 < path.Count; i++)
                if ((pos - path[i]).Length <= reach)
                {
                    _grip = (i - 1, 0);
                    return EditMode.Bend;
                }
            return EditMode.None;
        }
        if (a.CalloutTip is Point tip && (pos - tip).Length <= reach) return EditMode.CalloutTip;
        if (a.CalloutTip != null && (pos - Knee(a)).Length <= reach) return EditMode.CalloutKnee;
        var p = Unturned(a, pos);
        if (AnnotationTurn.TurnsByAngle(a.Kind) && (p - new Point(a.X + a.Width / 2, a.Y - RotationArm / ViewZoom)).Length <= reach)
            return EditMode.Rotate;
        if (a.Kind is AnnotationKind.Note or AnnotationKind.Highlight or AnnotationKind.Underline or AnnotationKind.Strikethrough) return EditMode.None;
        for (int gy = -1; gy <= 1; gy++)
            for (int gx = -1; gx <= 1; gx++)
            {
                if (gx == 0 && gy == 0) continue;
                var at = new Point(a.X + a.Width * (gx + 1) / 2, a.Y + a.Height * (gy + 1) / 2);
                if ((p - at).Length <= reach)
                {
                    _grip = (gx, gy);
                    return EditMode.Resize;
                }
            }
        return EditMode.None;
    }

    // ---- the selection / สิ่งที่เลือก ----

    /// <summary>Whether the comment is selected, first or added.</summary>
    private bool IsInSelection(Annotation a) => ReferenceEquals(a, _selectedAnn) || _extraSel.Any(x => ReferenceEquals(x.Item1, a));

    /// <summary>Every selected comment with its page, the first one first; empty when nothing is selected.</summary>
    private List<(Annotation A, PageViewModel Page)> SelectedGroup()
    {
        var group = new List<(Annotation A, PageViewModel Page)>();
        if (_selectedAnn is { } first && _selectedAnnPage is { } page) group.Add((first, page));
        else return group;
        group.AddRange(_extraSel);
        return group;
    }

    /// <summary>The comments a menu over <paramref name="hit"/> acts on: the selected ones on the page when it is among them, else it alone.</summary>
    private HashSet<Annotation> SelectionOnPage(PageViewModel page, Annotation hit) =>
        IsInSelection(hit) ? SelectedGroup().Where(x => x.Page == page).Select(x => x.A).ToHashSet() : [hit];

    /// <summary>Selects one comment (null: none), on its page; the properties panel and the comments list follow.</summary>
    private void SelectAnnotation(Annotation? a, PageViewModel? page = null)
    {
        foreach (var (x, _) in SelectedGroup()) x.IsSelected = false;
        _extraSel.Clear();
        _selConnPoint = null;
        _selectedAnn = a;
        _selectedAnnPage = a == null ? null : page ?? Doc?.PageOf(a);
        if (a != null) a.IsSelected = true;
        PropsPanel.ShowAnnotation(a, Doc);
        UpdateListSelection();
        ShowSelection();
    }

    /// <summary>A right click keeps a selected group whole; on a comment outside it, that comment alone is selected.</summary>
    private void SelectKeepingGroup(Annotation hit, PageViewModel page)
    {
        if (!IsInSelection(hit)) SelectAnnotation(hit, page);
    }

    /// <summary>Adds the comment to the selection, or takes it out when it is in it.</summary>
    private void ToggleInSelection(Annotation a, PageViewModel page)
    {
        if (_selectedAnn == null) { SelectAnnotation(a, page); return; }
        if (ReferenceEquals(a, _selectedAnn))
        {
            a.IsSelected = false;
            var rest = _extraSel.ToList();
            _extraSel.Clear();
            (_selectedAnn, _selectedAnnPage) = rest.Count > 0 ? rest[0] : ((Annotation?)null, (PageViewModel?)null);
            _extraSel.AddRange(rest.Skip(1));
        }
        else if (_extraSel.RemoveAll(x => ReferenceEquals(x.Item1, a)) > 0) a.IsSelected = false;
        else
        {
            _extraSel.Add((a, page));
            a.IsSelected = true;
        }
        PropsPanel.ShowAnnotation(_selectedAnn, Doc);
        UpdateListSelection();
        ShowSelection();
    }

    /// <summary>Takes the selected comments off their pages as one change; locked ones stay.</summary>
    private void DeleteSelection()
    {
        if (Doc is not { } doc) return;
        FlushEdit();
        var group = SelectedGroup();
        var gone = group.Where(x => !x.A.IsLocked).Select(x => x.A).ToList();
        if (gone.Count < group.Count) doc.Status = L("ann.locked");
        if (gone.Count == 0) return;
        SelectAnnotation(null);
        doc.RemoveAnnotations(gone);
    }

    /// <summary>Ends what is being typed on a page, keeping it, before another change starts.</summary>
    private void FlushEdit()
    {
        if (_liveTextEdit != null) EndRealTextEdit(true);
        EndBoxTyping();
        KeepFormEdits();
    }

    /// <summary>A press on the pages is under way: drawing, dragging, selecting text or a box.</summary>
    private bool PressOnPages() => _drawing || _inking || _selecting || _editMode != EditMode.None || _polyPts != null;

    /// <summary>Names the selection as it stands, to tell whether it changed.</summary>
    private string SelBarKey() => string.Join(",", SelectedGroup().Select(x => x.A.Id));

    /// <summary>The floating bar is put away until the selection changes.</summary>
    private void SelBar_Hide(object sender, RoutedEventArgs e)
    {
        _selBarHiddenFor = SelBarKey();
        SelBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the floating bar under a group of two or more, following it while the pages scroll.</summary>
    private void UpdateSelBar()
    {
        if (SelBarPlace() is { } at)
        {
            Canvas.SetLeft(SelBar, at.X);
            Canvas.SetTop(SelBar, at.Y);
            SelBarCount.Text = string.Format(L("sel.count"), SelectedGroup().Count);
            SelBar.Visibility = Visibility.Visible;
        }
        else SelBar.Visibility = Visibility.Collapsed;
        bool group = SelectedGroup().Count > 1;
        if (group && _selBarTimer == null)
        {
            _selBarTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _selBarTimer.Tick += (_, _) => UpdateSelBar();
        }
        if (group) _selBarTimer?.Start(); else _selBarTimer?.Stop();
    }

    // ---- outlines and grips / กรอบและจุดจับ ----

    /// <summary>The input overlay over a page shown now; null when the page is out of view.</summary>
    private Canvas? OverlayOf(PageViewModel page) =>
        PagesList.ItemContainerGenerator.ContainerFromItem(page) is FrameworkElement container ? FindInputOverlay(container) : null;

    /// <summary>Draws the selection on the pages: a dashed outline round each comment, the first one's grips.</summary>
    private void ShowSelection()
    {
        foreach (var (canvas, mark) in _selMarks) canvas.Children.Remove(mark);
        _selMarks.Clear();
        double px = 1 / ViewZoom;
        foreach (var (a, page) in SelectedGroup())
        {
            if (OverlayOf(page) is not { } cvs) continue;
            void Add(UIElement mark)
            {
                mark.IsHitTestVisible = false;
                cvs.Children.Add(mark);
                _selMarks.Add((cvs, mark));
            }
            var accent = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
            if (a.IsBox)
            {
                var outline = new Rectangle
                {
                    Width = Math.Max(1, a.Width) + 4 * px, Height = Math.Max(1, a.Height) + 4 * px, Stroke = accent,
                    StrokeThickness = px, StrokeDashArray = [4, 2],
                    RenderTransform = new RotateTransform(a.Rotation, (a.Width + 4 * px) / 2, (a.Height + 4 * px) / 2),
                };
                Canvas.SetLeft(outline, a.X - 2 * px);
                Canvas.SetTop(outline, a.Y - 2 * px);
                Add(outline);
            }
            else Add(new Polyline { Points = [.. a.PathPoints()], Stroke = accent, StrokeThickness = px, StrokeDashArray = [4, 2] });
            if (!ReferenceEquals(a, _selectedAnn) || a.IsLocked) continue;
            foreach (var at in Grips(a))
            {
                var grip = new Rectangle { Width = 8 * px, Height = 8 * px, Fill = Brushes.White, Stroke = accent, StrokeThickness = px };
                Canvas.SetLeft(grip, at.X - 4 * px);
                Canvas.SetTop(grip, at.Y - 4 * px);
                Add(grip);
            }
        }
        UpdateSelBar();
    }

    /// <summary>Where a comment's grips are drawn, on the page.</summary>
    private IEnumerable<Point> Grips(Annotation a)
    {
        if (!a.IsBox) return a.PathPoints();
        var grips = new List<Point>();
        if (AnnotationTurn.TurnsByAngle(a.Kind)) grips.Add(new Point(a.X + a.Width / 2, a.Y - RotationArm / ViewZoom));
        if (a.Kind is not (AnnotationKind.Note or AnnotationKind.Highlight or AnnotationKind.Underline or AnnotationKind.Strikethrough))
            for (int gy = -1; gy <= 1; gy++)
                for (int gx = -1; gx <= 1; gx++)
                    if (gx != 0 || gy != 0) grips.Add(new Point(a.X + a.Width * (gx + 1) / 2, a.Y + a.Height * (gy + 1) / 2));
        var turned = grips.Select(p => Turned(a, p));
        return a.CalloutTip is Point tip ? turned.Append(tip).Append(Knee(a)) : turned;
    }
}
