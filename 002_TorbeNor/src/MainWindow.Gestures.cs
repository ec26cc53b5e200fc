using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor;

/// <summary>
/// What the shortcuts list promises on the pages beyond a plain press: Space or the middle button
/// pans with the hand; Alt reaches the comment underneath; Shift and Ctrl hold a drag to one axis,
/// to proportions or to 45° steps (<see cref="DragRules"/>); Ctrl shows, adds, slides and removes
/// connection points; the arrows nudge the selected comments; Ctrl+V takes another program's
/// picture or text; a text box is typed into on the page.
/// </summary>
public partial class MainWindow
{
    /// <summary>The connection points shown over a page, and the page's canvas they are on.</summary>
    private (Canvas Canvas, ConnectorLayer Layer)? _pointsShown;

    /// <summary>The text box being typed into on the page: its editor, the canvas it is on, the page, the state before, and its style then.</summary>
    private (Annotation Box, TextBox Editor, Canvas Canvas, PageViewModel Page, DocumentViewModel.UndoEntry Before, (bool, bool, bool) Style)? _boxTyping;

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>Keys let go: Space puts the hand away, an Alt that clicked on the pages does not go on to the menus, Ctrl hides the connection points.</summary>
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space) HoldSpace(false);
        if (e.Key == Key.System && e.SystemKey is Key.LeftAlt or Key.RightAlt && _altClicked)
        {
            _altClicked = false;
            e.Handled = true;
        }
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift) ShowConnPoints();
    }

    // ---- panning with the hand / เลื่อนหน้าด้วยมือ ----

    /// <summary>Space down or up: while it is held the hand is out over the pages, whatever the tool; let go, the tool taken before is in hand again.</summary>
    private void HoldSpace(bool down)
    {
        if (down == _spaceHeldPan) return;
        _spaceHeldPan = down;
        if (down) _toolBeforeSpace = Doc?.ActiveTool;
        else if (_toolBeforeSpace is { } tool && Doc is { } doc)
        {
            doc.ActiveTool = tool;
            _toolBeforeSpace = null;
        }
        if (!_panning) Mouse.OverrideCursor = down ? HandCursors.Open(Dpi) : null;
    }

    /// <summary>A press with the middle button, or the left one while Space is held, takes hold of the pages to pan them; false for any other press.</summary>
    private bool PanPress(MouseButtonEventArgs e)
    {
        if (!(e.ChangedButton == MouseButton.Middle || (e.ChangedButton == MouseButton.Left && _spaceHeldPan)) || PagesSv is not { } sv) return false;
        (_panning, _panStart, _panH, _panV) = (true, e.GetPosition(PagesList), sv.HorizontalOffset, sv.VerticalOffset);
        Mouse.OverrideCursor = HandCursors.Grab(Dpi);
        PagesList.CaptureMouse();
        e.Handled = true;
        return true;
    }

    /// <summary>The pages follow the hand.</summary>
    private void PanTo(Point at)
    {
        if (PagesSv is not { } sv) return;
        sv.ScrollToHorizontalOffset(_panH - (at.X - _panStart.X));
        sv.ScrollToVerticalOffset(_panV - (at.Y - _panStart.Y));
    }

    private void EndPan()
    {
        if (!_panning) return;
        _panning = false;
        PagesList.ReleaseMouseCapture();
        Mouse.OverrideCursor = _spaceHeldPan ? HandCursors.Open(Dpi) : null;
    }

    // ---- what a press reaches / สิ่งที่การกดเลือก ----

    /// <summary>
    /// Alt+press on a comment: of the comments at the point, topmost first, the selected one is
    /// held (so Alt+drag moves it, unsnapped) and the one under it, round to the top again, is
    /// reached when it is let go unmoved (<see cref="_reachedUnder"/>), or at once when the
    /// selected one cannot be moved; with none of them selected, the topmost.
    /// </summary>
    private Annotation ReachUnder(DocumentViewModel doc, PageViewModel page, Point pos, Annotation top)
    {
        var here = Pickable(page).Where(a => Touches(a, pos, LineSlackPx / ViewZoom)).Reverse().ToList();
        int at = here.FindIndex(IsInSelection);
        if (at < 0) return top;
        var under = here[(at + 1) % here.Count];
        if (here[at].IsLocked || !doc.IsChangeAllowed(here[at].Kind)) return under;
        _reachedUnder = under;
        return here[at];
    }

    /// <summary>
    /// Where a dragged comment goes for the pointer's shift <paramref name="d"/>: along one axis
    /// with Shift, else so its corner lands on a point it snaps to.
    /// </summary>
    private Vector MoveBy(PageViewModel page, Annotation a, Vector d)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            var (x, y) = DragRules.OneAxis(d.X, d.Y);
            return new Vector(x, y);
        }
        var first = Snapped(page, new Point(_origX + d.X, _origY + d.Y), a);
        return new Vector(first.X - _origX, first.Y - _origY);
    }

    /// <summary>The proportions a corner drag keeps: a picture's own unless Shift frees it, a shape's with Shift, a square's with Ctrl+Shift; null for none.</summary>
    private (double W, double H)? CornerRatio(Annotation a)
    {
        var mods = Keyboard.Modifiers;
        bool shift = (mods & ModifierKeys.Shift) != 0;
        if (shift && (mods & ModifierKeys.Control) != 0) return (1, 1);
        bool picture = a.Kind is AnnotationKind.Image or AnnotationKind.Stamp or AnnotationKind.Signature;
        return picture != shift ? (_origW, _origH) : null;
    }

    /// <summary>With Shift, the point brought onto a 45° step from <paramref name="from"/>; else the point itself.</summary>
    private static Point Step45(Point from, Point to)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return to;
        var (x, y) = DragRules.Degrees45(from.X, from.Y, to.X, to.Y);
        return new Point(x, y);
    }

    /// <summary>The point a drawing tool takes with Shift held: a square or circle's corner, a line's end or a polyline's next corner in 45° steps.</summary>
    private Point Held(Point end)
    {
        if (_polyPts is { Count: > 0 } pts) return Step45(pts[^1], end);
        if (_drawTool is ToolMode.Line or ToolMode.Arrow) return Step45(_dragStart, end);
        if (_drawTool is not (ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Cloud) || (Keyboard.Modifiers & ModifierKeys.Shift) == 0) return end;
        var (x, y) = DragRules.Proportional(_dragStart.X, _dragStart.Y, end.X, end.Y, 1, 1);
        return new Point(x, y);
    }

    /// <summary>A line's end dragged: caught on a shape's connection point near it (<see cref="_lineEndSnap"/>), unless Alt is held.</summary>
    private Point CatchEnd(PageViewModel page, Canvas cvs, Point end)
    {
        _lineEndSnap = null;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) return end;
        if (_pointsShown?.Canvas != cvs) ShowPoints(page, cvs, null);
        _lineEndSnap = _pointsShown?.Layer.Catch(end, SnapPointPx / ViewZoom);
        return _lineEndSnap is { } hit ? ConnectorLayer.Where(hit) : end;
    }

    /// <summary>Where a callout's elbow is: its knee, or halfway from its tip to the box's side.</summary>
    private static Point Knee(Annotation a)
    {
        var tip = a.CalloutTip ?? default;
        var (u, v) = AnnotationApText.Edge((tip.X, tip.Y), a.X, a.Y, a.Width, a.Height);
        return a.CalloutKnee ?? new Point((tip.X + u) / 2, (tip.Y + v) / 2);
    }

    /// <summary>A callout's elbow dragged: with Shift, the leg from it to the box stays level (to a side) or upright (to the top or bottom).</summary>
    private static Point ElbowAt(Annotation a, Point knee)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return knee;
        var (u, v) = AnnotationApText.Edge((knee.X, knee.Y), a.X, a.Y, a.Width, a.Height);
        return v == a.Y + a.Height / 2 ? new Point(knee.X, v) : new Point(u, knee.Y);
    }

    // ---- connection points / จุดเชื่อม ----

    /// <summary>
    /// While Ctrl is held the selected shape's connection points are shown (with Shift every
    /// shape's on its page, or on the page in view); a point picked stays shown until it is let go.
    /// </summary>
    private void ShowConnPoints()
    {
        if (_connDrag != null || _editMode != EditMode.None) return;
        var mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0, all = ctrl && (mods & ModifierKeys.Shift) != 0;
        var only = _selConnPoint?.Item1 ?? (_selectedAnn is { } s && ConnectorLayer.Connectable(s) ? s : null);
        var page = _selectedAnnPage ?? (Doc is { Pages.Count: > 0 } doc ? doc.Pages[doc.CurrentPage - 1] : null);
        HidePoints();
        if ((all || (only != null && (ctrl || _selConnPoint != null))) && page != null && OverlayOf(page) is { } cvs)
            ShowPoints(page, cvs, all ? null : only);
    }

    private void ShowPoints(PageViewModel page, Canvas cvs, Annotation? only)
    {
        HidePoints();
        var layer = new ConnectorLayer(page, ViewZoom, only) { Width = page.BaseWidth, Height = page.BaseHeight };
        cvs.Children.Add(layer);
        _pointsShown = (cvs, layer);
        if (_selConnPoint is var (a, picked)) layer.Catch(ConnectorLayer.Where(new SnapHit(a, picked)), 0.01);
    }

    private void HidePoints()
    {
        if (_pointsShown is var (cvs, layer)) cvs.Children.Remove(layer);
        _pointsShown = null;
    }

    /// <summary>A point on the page as fractions of the shape's box, taken to its outline.</summary>
    private static ConnectionPoint EdgeOf(Annotation a, Point pos)
    {
        var p = Unturned(a, pos);
        var (u, v) = DragRules.OnEdge((p.X - a.X) / Math.Max(1, a.Width), (p.Y - a.Y) / Math.Max(1, a.Height), a.Kind == AnnotationKind.Ellipse);
        return new ConnectionPoint(u, v);
    }

    /// <summary>
    /// Ctrl+press on the selected shape: on one of its connection points picks it to slide
    /// (Ctrl+Shift removes it); on its outline adds one there. False when the press is neither.
    /// </summary>
    private bool ConnPointPress(PageViewModel page, Point pos)
    {
        var mods = Keyboard.Modifiers;
        if ((mods & ModifierKeys.Control) == 0 || _selectedAnn is not { IsLocked: false } a || _selectedAnnPage != page
            || !ConnectorLayer.Connectable(a) || Doc is not { } doc || !doc.IsChangeAllowed(a.Kind)) return false;
        var points = ConnectorLayer.PointsOf(a);
        int at = points.FindIndex(c => (ConnectorLayer.Where(new SnapHit(a, c)) - pos).Length <= PointGrabPx / ViewZoom);
        var edge = EdgeOf(a, pos);
        bool shift = (mods & ModifierKeys.Shift) != 0;
        if (at < 0 && (shift || (ConnectorLayer.Where(new SnapHit(a, edge)) - pos).Length > PointRoomPx / ViewZoom)) return false;
        FlushEdit();
        _editBaseline = doc.Snapshot();
        // A shape with no points of its own takes the middles of its sides as its own first.
        if (a.ConnectionPoints.Count == 0) a.ConnectionPoints = [.. points.Select(c => new ConnectionPoint(c.U, c.V))];
        if (shift)
        {
            a.ConnectionPoints.RemoveAt(at);
            _selConnPoint = null;
            doc.PushUndo(_editBaseline);
            doc.MarkDirty();
            _editBaseline = null;
        }
        else
        {
            if (at < 0) a.ConnectionPoints.Add(edge);
            _selConnPoint = _connDrag = (a, a.ConnectionPoints[at < 0 ? ^1 : at]);
            // A point added is a change; one picked is only when it slides.
            _editMoved = at < 0;
            PagesList.CaptureMouse();
        }
        if (OverlayOf(page) is { } cvs) ShowPoints(page, cvs, a);
        return true;
    }

    /// <summary>The point held slides along the shape's outline after the pointer.</summary>
    private void SlideConnPoint(Point pos)
    {
        if (_connDrag is not var (a, c)) return;
        var edge = EdgeOf(a, pos);
        (c.U, c.V, _editMoved) = (edge.U, edge.V, true);
        _pointsShown?.Layer.Catch(ConnectorLayer.Where(new SnapHit(a, c)), 0.01);
    }

    /// <summary>The slide ends as one change (none when the point was only picked); the point stays picked.</summary>
    private void EndConnDrag()
    {
        if (_connDrag == null) return;
        _connDrag = null;
        PagesList.ReleaseMouseCapture();
        if (_editMoved && Doc is { } doc) { doc.PushUndo(_editBaseline); doc.MarkDirty(); }
        _editBaseline = null;
    }

    /// <summary>Delete with a point picked: it goes, as one change.</summary>
    private void RemoveConnPoint()
    {
        if (_selConnPoint is not var (a, c) || Doc is not { } doc) return;
        doc.PushUndo();
        a.ConnectionPoints.Remove(c);
        doc.MarkDirty();
        _selConnPoint = null;
        ShowConnPoints();
    }

    // ---- keys on the selection / คีย์กับสิ่งที่เลือก ----

    /// <summary>The arrows move the selected comments a step (ten with Shift or Ctrl), a change each press.</summary>
    private void NudgeSelection(Key key, ModifierKeys mods)
    {
        if (Doc is not { } doc) return;
        var moving = SelectedGroup().Where(x => !x.A.IsLocked && doc.IsChangeAllowed(x.A.Kind)).ToList();
        if (moving.Count == 0) return;
        double step = (mods & (ModifierKeys.Shift | ModifierKeys.Control)) != 0 ? DragRules.BigNudge : DragRules.Nudge;
        var (dx, dy) = key switch { Key.Left => (-step, 0.0), Key.Right => (step, 0.0), Key.Up => (0.0, -step), _ => (0.0, step) };
        FlushEdit();
        doc.PushUndo();
        foreach (var (a, _) in moving)
        {
            AlignTool.Move(a, dx, dy);
            a.ShiftCallout(dx, dy);
        }
        doc.MarkDirty();
        ShowSelection();
    }

    /// <summary>
    /// Ctrl+V: the comments copied here, unless another program has put something on the
    /// clipboard since; then its picture as a picture comment, or its text as a text box, on the
    /// page in view. Copies pasted on the page they came from step down and right by
    /// <see cref="PasteCascade"/>; after a cut, the first lands where the comments were.
    /// </summary>
    private void PasteHere(DocumentViewModel doc)
    {
        var page = doc.Pages[doc.CurrentPage - 1];
        if (_annClips is { Count: > 0 } clips && GetClipboardSequenceNumber() == _annClipSeq)
        {
            var span = Rect.Empty;
            foreach (var c in clips) span.Union(AlignTool.Bounds(c));
            double step = page == _annClipPage ? PasteCascade * (_pasteSeq + (_sourceSlotFree ? 0 : 1)) : 0;
            PasteAnnotation(page, new Point(span.X + step, span.Y + step));
            return;
        }
        try
        {
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } picture)
            {
                if (doc.IsChangeAllowed(AnnotationKind.Image)) PutPicture(page, KeepPng(picture));
                else doc.Status = L("ann.notallowed");
            }
            else if (Clipboard.ContainsText() && Clipboard.GetText() is { Length: > 0 } text)
                FinishCreate(page, new Annotation
                {
                    Kind = AnnotationKind.FreeText, X = page.BaseWidth / 2 - 100, Y = page.BaseHeight / 2 - 20, Width = 200, Height = 40, Text = text,
                    Color = Colors.Black, BorderColor = PenColour(ToolMode.FreeText), StrokeThickness = 1,
                });
        }
        catch (Exception ex) when (ex is ExternalException or IOException or InvalidDataException or NotSupportedException)
        {
            doc.Status = ex.Message;
        }
    }

    // ---- typing into a text box / พิมพ์ในกล่องข้อความ ----

    /// <summary>
    /// Types into a text box on the page (one not yet on it is put there when typing ends with
    /// words in it): Enter makes a new line, Ctrl+B, I and U make the whole box bold, italic or
    /// underlined, and Esc or leaving the box stops typing with the box still selected.
    /// </summary>
    private void TypeIntoBox(Annotation a, PageViewModel page)
    {
        if (Doc is not { } doc || OverlayOf(page) is not { } cvs) return;
        if (a.IsLocked || !doc.IsChangeAllowed(a.Kind)) { doc.Status = L(a.IsLocked ? "ann.locked" : "ann.notallowed"); return; }
        FlushEdit();
        if (page.Annotations.Contains(a)) SelectAnnotation(a, page);
        var editor = new TextBox
        {
            Text = ThaiWrap.Breakable(a.Text), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = a.FontSize, Width = Math.Max(40, a.Width),
            MinHeight = a.Height, Foreground = new SolidColorBrush(a.Color), BorderBrush = Brushes.SteelBlue, BorderThickness = new Thickness(1),
        };
        if (a.FontFamilyName.Length > 0) editor.FontFamily = new FontFamily(a.FontFamilyName);
        // Thai typed here keeps its marks in order and wraps between words as the box will draw it,
        // its letters on whole pixels of the zoomed page; the words it gives back carry no break marks.
        Mvvm.ThaiInputBox.SetEnabled(editor, true);
        Mvvm.ThaiWrapBox.SetEnabled(editor, true);
        Views.PixelSnap.SetEnabled(editor, true);
        void Look()
        {
            editor.FontWeight = a.FontBold ? FontWeights.Bold : FontWeights.Normal;
            editor.FontStyle = a.FontItalic ? FontStyles.Italic : FontStyles.Normal;
            editor.TextDecorations = a.FontUnderline ? TextDecorations.Underline : null;
        }
        Look();
        editor.PreviewKeyDown += (_, k) =>
        {
            if (k.Key == Key.Escape) EndBoxTyping();
            else if (Keyboard.Modifiers == ModifierKeys.Control && k.Key is Key.B or Key.I or Key.U)
            {
                if (k.Key == Key.B) a.FontBold = !a.FontBold;
                else if (k.Key == Key.I) a.FontItalic = !a.FontItalic;
                else a.FontUnderline = !a.FontUnderline;
                Look();
            }
            else return;
            k.Handled = true;
        };
        editor.LostKeyboardFocus += (_, _) => EndBoxTyping();
        Canvas.SetLeft(editor, a.X);
        Canvas.SetTop(editor, a.Y);
        cvs.Children.Add(editor);
        a.IsEditing = true;
        _boxTyping = (a, editor, cvs, page, doc.Snapshot(), (a.FontBold, a.FontItalic, a.FontUnderline));
        // Once a menu that asked for it has closed and put the keyboard back.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        });
    }

    /// <summary>Stops typing into the text box: the words and the style set go in as one change (a new box goes on the page, if it has words).</summary>
    private void EndBoxTyping()
    {
        if (_boxTyping is not var (a, editor, cvs, page, before, style) || Doc is not { } doc) return;
        _boxTyping = null;
        a.IsEditing = false;
        cvs.Children.Remove(editor);
        string typed = ThaiWrap.Strip(editor.Text);
        if (!page.Annotations.Contains(a))
        {
            a.Text = typed;
            if (a.Text.Trim().Length > 0) FinishCreate(page, a);
            return;
        }
        if (typed == a.Text && style == (a.FontBold, a.FontItalic, a.FontUnderline)) return;
        a.Text = typed;
        doc.PushUndo(before);
        doc.MarkDirty();
        PropsPanel.ShowAnnotation(_selectedAnn, doc);
    }
}
