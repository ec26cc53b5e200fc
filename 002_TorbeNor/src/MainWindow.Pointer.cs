using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.Views;
using TorbeNor.ViewModels;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TorbeNor;

/// <summary>
/// The pointer on the pages: the tool in use decides what a press starts (<see cref="How"/>) -
/// a box, a line, a run of points, a freehand stroke, a text selection to mark, a note - and the
/// release makes the comment (<see cref="Made"/>, then <see cref="FinishCreate"/>). With the
/// select tools a press picks comments and drags them, their grips or a box round several. Points
/// snap to the corners and ends on the page (<see cref="SnapIndex"/>) unless Alt is held.
/// </summary>
public partial class MainWindow
{
    /// <summary>How a tool draws: two corners of a box, two ends of a line, points one click at a time, a freehand stroke, over page text, or one click.</summary>
    private enum DrawBy { None, Box, Line, Points, Freehand, Text, Click }

    private static DrawBy How(ToolMode tool) => tool switch
    {
        ToolMode.Rectangle or ToolMode.Ellipse or ToolMode.Cloud or ToolMode.HighlightArea or ToolMode.Redact
            or ToolMode.Erase or ToolMode.FreeText or ToolMode.Signature => DrawBy.Box,
        ToolMode.Line or ToolMode.Arrow or ToolMode.Connector or ToolMode.Callout => DrawBy.Line,
        ToolMode.Polyline or ToolMode.Area => DrawBy.Points,
        ToolMode.Ink or ToolMode.HighlightFree => DrawBy.Freehand,
        ToolMode.Highlight or ToolMode.Underline or ToolMode.Strikethrough => DrawBy.Text,
        ToolMode.Note => DrawBy.Click,
        _ => DrawBy.None,
    };

    /// <summary>The kind of comment a tool makes, for the document's permission to add it.</summary>
    private static AnnotationKind KindOf(ToolMode tool) => tool switch
    {
        ToolMode.Highlight or ToolMode.HighlightArea => AnnotationKind.Highlight,
        ToolMode.Underline => AnnotationKind.Underline,
        ToolMode.Strikethrough => AnnotationKind.Strikethrough,
        ToolMode.Rectangle => AnnotationKind.Rectangle,
        ToolMode.Ellipse => AnnotationKind.Ellipse,
        ToolMode.Cloud or ToolMode.Area => AnnotationKind.Cloud,
        ToolMode.Line or ToolMode.Polyline => AnnotationKind.Line,
        ToolMode.Arrow or ToolMode.Connector => AnnotationKind.Arrow,
        ToolMode.FreeText or ToolMode.Callout => AnnotationKind.FreeText,
        ToolMode.Signature => AnnotationKind.Signature,
        ToolMode.Redact => AnnotationKind.Redact,
        ToolMode.Erase => AnnotationKind.Whiteout,
        ToolMode.Ink or ToolMode.HighlightFree => AnnotationKind.Ink,
        _ => AnnotationKind.Note,
    };

    /// <summary>The cursor position as user32 reports it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    private PageViewModel? _drawPage;
    private ToolMode _drawTool;
    /// <summary>The snapping points of the page pressed on, gathered at the press.</summary>
    private (PageViewModel Page, SnapIndex Index)? _snap;
    /// <summary>The colour picked for new comments; null gives each tool its usual colour.</summary>
    private Color? _penColour;
    /// <summary>The page text selected: the line bands, the character it started at, and what is drawn for it.</summary>
    private List<Rect> _selBands = [];
    private int _selFrom;
    private readonly List<(Canvas Canvas, UIElement Mark)> _textMarks = [];

    /// <summary>Another job has the pages (a signature, a stamp or a crop being placed): the tools keep off.</summary>
    private bool PlacingElsewhere() => _placingSignature || _cropMode || _stampPath != null || _pendingPdfStamp != null
        || _pendingDynamic != null || _pendingIsa != null || (Doc?.IsSnapshot ?? false);

    /// <summary>The colour a tool draws in: the one picked, else yellow for highlights, gold for notes, red for the rest.</summary>
    private Color PenColour(ToolMode tool) => _penColour ?? tool switch
    {
        ToolMode.Highlight or ToolMode.HighlightArea or ToolMode.HighlightFree => Color.FromRgb(0xFF, 0xEB, 0x3B),
        ToolMode.Note => Color.FromRgb(0xFF, 0xD7, 0x00),
        _ => Colors.Red,
    };

    // ---- press / กด ----

    private void PagesList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Doc is not { } doc || PanPress(e) || e.ChangedButton != MouseButton.Left) return;
        // A press in the box that edits page text, a text box's words or a field being filled, is the box's own.
        if (_liveTextEdit is { } live && IsInside(e.OriginalSource as DependencyObject, live.Box)) return;
        if (_boxTyping is { } typing && IsInside(e.OriginalSource as DependencyObject, typing.Editor)) return;
        if (IsInside(e.OriginalSource as DependencyObject, _fillBox)) return;
        if (PageCanvasUnder(e.OriginalSource as DependencyObject) is not { } under) return;
        var (cvs, page) = under;
        var pos = e.GetPosition(cvs);
        // While a crop box is out, it alone takes the pointer: its edges and corners are dragged.
        if (PlacingElsewhere() && !(_cropMode && HitAnnotation(page, pos, out _, true) is { Kind: AnnotationKind.CropPreview })) return;
        FlushEdit();
        HoverComment(null, null);
        HoverSignature(null, null);
        _snap = null;
        if (FieldPress(doc, page, cvs, pos, e)) return;
        if (ReplyBadgeAt(page, pos) is { } answered)
        {
            OpenReplies(answered, page);
            e.Handled = true;
            return;
        }
        if (_stampAsContent)
        {
            StartDraw(page, cvs, pos, ToolMode.Rectangle);
            e.Handled = true;
            return;
        }
        if (PressStampCrop(doc, page, cvs, pos))
        {
            e.Handled = true;
            return;
        }
        var tool = doc.ActiveTool;
        if (_shapeAsContent && tool != _contentShapeTool) _shapeAsContent = false;
        if (_polyPts != null)
        {
            if ((How(tool) == DrawBy.Points || _cloudPoly && tool == _drawTool) && page == _polyPage)
            {
                if (e.ClickCount >= 2) FinishPoints();
                else AddPoint(Held(Snapped(page, pos)));
                e.Handled = true;
                return;
            }
            CancelPoints();
        }
        var how = How(tool);
        if (how != DrawBy.None && !doc.IsChangeAllowed(KindOf(tool)))
        {
            doc.Status = L("ann.notallowed");
            e.Handled = true;
            return;
        }
        // A press on a comment picks it up; with Shift a new shape is drawn over it. A connector
        // starts on a shape, at its connection point.
        if (how is DrawBy.Box or DrawBy.Line or DrawBy.Points or DrawBy.Freehand && tool != ToolMode.Connector && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
            && HitAnnotation(page, pos, out _, true) != null) how = DrawBy.None;
        switch (how)
        {
            case DrawBy.Box or DrawBy.Line:
                StartDraw(page, cvs, pos, tool);
                break;
            case DrawBy.Points:
                StartPoints(page, cvs, Snapped(page, pos), tool);
                break;
            case DrawBy.Freehand:
                StartInk(page, cvs, pos, tool);
                break;
            case DrawBy.Text:
                if (!StartTextSelection(page, cvs, pos)) return;
                break;
            case DrawBy.Click:
                FinishCreate(page, new Annotation { Kind = AnnotationKind.Note, X = pos.X, Y = pos.Y, Width = 22, Height = 22, Color = PenColour(tool) });
                doc.ActiveTool = ToolMode.Hand;
                break;
            default:
                if (!PressToSelect(doc, page, cvs, pos, e)) return;
                break;
        }
        e.Handled = true;
    }

    /// <summary>A press with the select tools or the text tool; false when it is left to the list (an empty spot).</summary>
    private bool PressToSelect(DocumentViewModel doc, PageViewModel page, Canvas cvs, Point pos, MouseButtonEventArgs e)
    {
        if (doc.ActiveTool == ToolMode.EditText) return PressContent(doc, page, cvs, pos, e);
        var mods = Keyboard.Modifiers;
        // An Alt that clicks here is not to open the menus when let go.
        (_altClicked, _reachedUnder) = ((mods & ModifierKeys.Alt) != 0, null);
        if (ConnPointPress(page, pos)) return true;
        var hit = HitAnnotation(page, pos, out var mode, true);
        if (hit != null)
        {
            ClearTextSelection();
            if (e.ClickCount >= 2) { EditWords(hit, page); return true; }
            if (mode == EditMode.Move && (mods & ModifierKeys.Alt) != 0) hit = ReachUnder(doc, page, pos, hit);
            bool movable = !hit.IsLocked && doc.IsChangeAllowed(hit.Kind);
            if (mode == EditMode.Move && (mods & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            {
                // Shift or Ctrl+click adds the comment or takes it out; a Shift+drag moves the selection along one axis.
                bool wasIn = IsInSelection(hit);
                if (!wasIn || (mods & ModifierKeys.Shift) == 0 || !movable) ToggleInSelection(hit, page);
                if ((mods & ModifierKeys.Shift) == 0 || !movable || !IsInSelection(hit)) return true;
                StartEdit(page, cvs, hit, mode, pos);
                _pressedOn = (hit, page, cvs, pos, wasIn);
                return true;
            }
            SelectKeepingGroup(hit, page);
            if (movable) StartEdit(page, cvs, hit, mode, pos);
            return true;
        }
        if (_selectedAnn != null && (mods & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) SelectAnnotation(null);
        if (doc.ActiveTool == ToolMode.SelectComments || (mods & ModifierKeys.Alt) != 0)
        {
            ClearTextSelection();
            _marquee = new Rectangle { Stroke = Brushes.SteelBlue, StrokeThickness = 1 / ViewZoom, Fill = new SolidColorBrush(Color.FromArgb(0x22, 0x46, 0x82, 0xB4)), IsHitTestVisible = false };
            (_marqueeCanvas, _marqueePage, _marqueeStart, _marqueeMods) = (cvs, page, pos, mods);
            cvs.Children.Add(_marquee);
            MoveMarquee(pos);
            PagesList.CaptureMouse();
            return true;
        }
        return StartTextSelection(page, cvs, pos);
    }

    /// <summary>A double click on a comment: a note or a text box is typed into on the page, a stamp's field asks again, a fillable stamp is filled in again.</summary>
    private void EditWords(Annotation hit, PageViewModel page)
    {
        if (hit.IsLocked) { if (Doc != null) Doc.Status = L("ann.locked"); return; }
        if (hit.Kind == AnnotationKind.Note) TypeIntoNote(hit, page);
        else if (hit.IsStampField) EditStampField(hit, page);
        else if (hit.StampTemplatePath != null) _ = RefillStampAsync(hit, page);
        else if (hit.Kind == AnnotationKind.FreeText) TypeIntoBox(hit, page);
    }

    // ---- move / เลื่อน ----

    private void PagesList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (Doc == null) return;
        EdgeScroll(e);
        if (FieldDrag(e)) return;
        if (_panning) PanTo(e.GetPosition(PagesList));
        else if (_connDrag != null && _selectedAnnPage is { } connPage && OverlayOf(connPage) is { } connOn) SlideConnPoint(e.GetPosition(connOn));
        else if (_drawing && _dragCanvas != null && _drawPage != null) ShowDraw(Held(Snapped(_drawPage, e.GetPosition(_dragCanvas))));
        else if (_inking && _inkCanvas != null && _inkPts != null && _inkPreview != null)
        {
            var p = e.GetPosition(_inkCanvas);
            if ((p - _inkPts[^1]).Length * ViewZoom < 1) return;
            _inkPts.Add(p);
            _inkPreview.Points.Add(p);
        }
        else if (_polyPts != null && _polyCanvas != null && _polyPreview != null && _polyPage != null)
        {
            _polyPreview.Points[^1] = Held(Snapped(_polyPage, e.GetPosition(_polyCanvas)));
        }
        else if (_selecting && _selCanvas != null) ShowTextSelection(e.GetPosition(_selCanvas));
        else if (_marquee != null && _marqueeCanvas != null) MoveMarquee(e.GetPosition(_marqueeCanvas));
        else if (_editMode != EditMode.None && _editCanvas != null) { if (_editMode != EditMode.Move || !DragSelectionOut(e)) DragEdit(e.GetPosition(_editCanvas)); }
        else if (PickDragging) DragPick(e);
        else if (_stampCropDrag is { } crop) DragStampCrop(e.GetPosition(crop.Canvas));
        else Hover(e);
    }

    /// <summary>No button down: the comment under the pointer gets its card, and the cursor says what a press would do.</summary>
    private void Hover(MouseEventArgs e)
    {
        if (PlacingElsewhere() || PageCanvasUnder(e.OriginalSource as DependencyObject) is not { } under)
        {
            HoverComment(null, null);
            HoverSignature(null, null);
            return;
        }
        var (cvs, page) = under;
        var pos = e.GetPosition(cvs);
        var tool = Doc!.ActiveTool;
        var mode = EditMode.None;
        Annotation? hit = null;
        if (How(tool) == DrawBy.None) hit = HitAnnotation(page, pos, out mode, true);
        HoverComment(hit == null ? null : cvs, hit);
        HoverSignature(cvs, hit == null && How(tool) == DrawBy.None ? SignatureAt(page.Index, pos) : null);
        cvs.Cursor = How(tool) switch
        {
            DrawBy.None when tool == ToolMode.EditText => HoverContent(page, cvs, pos),
            DrawBy.None when hit != null => hit.IsLocked ? Cursors.Arrow : mode switch
            {
                EditMode.Move => Cursors.SizeAll,
                EditMode.Rotate => HandCursors.Rotate(Dpi),
                _ => Cursors.Cross,
            },
            DrawBy.None when tool == ToolMode.Hand && Doc.StampDesign != null => StampCropCursor(page.StampEdge, pos),
            DrawBy.None => null,
            DrawBy.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
    }

    // ---- release / ปล่อย ----

    private void PagesList_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_panning)
        {
            EndPan();
            e.Handled = true;
            return;
        }
        if (e.ChangedButton != MouseButton.Left || Doc == null || FieldDragEnd(e)) return;
        if (_connDrag != null) EndConnDrag();
        else if (_drawing && _dragCanvas != null && _drawPage is { } page)
        {
            var end = Held(Snapped(page, e.GetPosition(_dragCanvas)));
            var start = _dragStart;
            var tool = _drawTool;
            EndDraw();
            Made(page, tool, start, end);
        }
        else if (_inking && _inkPage is { } inkPage && _inkPts is { } pts)
        {
            bool highlighter = _inkHighlighter;
            EndInk();
            if (pts.Count > 1) FinishCreate(inkPage, Stroke(pts, highlighter));
        }
        else if (_selecting && _selPage is { } selPage)
        {
            _selecting = false;
            PagesList.ReleaseMouseCapture();
            if (TextMarkupWorkflow.IsTextMarkupTool(Doc.ActiveTool) && HasTextSelection && _markPage == selPage) MarkupCommand(Doc.ActiveTool);
        }
        else if (_marquee != null) EndMarquee();
        else if (_editMode != EditMode.None) EndEdit(e);
        else if (PickDragging) EndPickDrag(e);
        else if (_stampCropDrag != null) EndStampCrop();
        else return;
        e.Handled = true;
    }

    /// <summary>The press lost the pointer (another window took it): what was being drawn is dropped, a drag keeps what it did.</summary>
    private void PagesList_LostMouseCapture(object sender, MouseEventArgs e)
    {
        EndPan();
        EndConnDrag();
        FieldDragLost();
        if (_drawing) EndDraw();
        if (_inking) EndInk();
        if (_selecting) _selecting = false;
        if (_marquee != null) EndMarquee();
        if (_editMode != EditMode.None) EndEdit(null);
        if (PickDragging) EndPickDrag(null);
        if (_stampCropDrag != null) EndStampCrop();
    }

    // ---- scrolling at the edge while dragging / เลื่อนหน้าเมื่อลากถึงขอบ ----

    /// <summary>A drag on the pages held within <see cref="EdgeBand"/> of the view's top or bottom, or past it, scrolls them, a step a tick.</summary>
    private void EdgeScroll(MouseEventArgs e)
    {
        if (!PagesList.IsMouseCaptured || _panning || _edgeScroll is { IsEnabled: true }) return;
        double y = e.GetPosition(PagesList).Y;
        if (y >= EdgeBand && y <= PagesList.ActualHeight - EdgeBand) return;
        if (_edgeScroll == null)
        {
            _edgeScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _edgeScroll.Tick += (_, _) => EdgeScrollTick();
        }
        _edgeScroll.Start();
    }

    /// <summary>
    /// A step: the pointer is read where it is, for it need not move (<see cref="GetCursorPos"/>).
    /// Out of the band, or with the drag over, the scrolling stops; else the pages scroll and the
    /// drag follows them as if the pointer had moved over them.
    /// </summary>
    private void EdgeScrollTick()
    {
        double y = GetCursorPos(out var at) ? PagesList.PointFromScreen(new Point(at.X, at.Y)).Y : EdgeBand;
        double step = y < EdgeBand ? -EdgeBand / 2 : y > PagesList.ActualHeight - EdgeBand ? EdgeBand / 2 : 0;
        if (step == 0 || !PagesList.IsMouseCaptured || _panning || PagesSv is not { } sv)
        {
            _edgeScroll?.Stop();
            return;
        }
        sv.ScrollToVerticalOffset(sv.VerticalOffset + step);
        sv.UpdateLayout();
        PagesList_PreviewMouseMove(PagesList, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount) { RoutedEvent = Mouse.PreviewMouseMoveEvent });
    }

    private void PagesList_MouseLeave(object sender, MouseEventArgs e)
    {
        HoverComment(null, null);
        HoverSignature(null, null);
        ClearHover();
        if (_polyPreview is { Points.Count: > 1 } && _polyPts != null) _polyPreview.Points[^1] = _polyPts[^1];
    }

    // ---- drawing / การวาด ----

    /// <summary>Starts a box or a line: its preview follows the pointer until the release.</summary>
    private void StartDraw(PageViewModel page, Canvas cvs, Point pos, ToolMode tool)
    {
        (_drawing, _dragCanvas, _drawPage, _drawTool) = (true, cvs, page, tool);
        _dragStart = Snapped(page, pos);
        var colour = new SolidColorBrush(PenColour(tool));
        _previewShape = How(tool) == DrawBy.Line ? new Polyline() : tool == ToolMode.Ellipse ? new Ellipse() : new Rectangle();
        _previewShape.Stroke = colour;
        _previewShape.StrokeThickness = 1.5 / ViewZoom;
        _previewShape.StrokeDashArray = [4, 2];
        _previewShape.IsHitTestVisible = false;
        cvs.Children.Add(_previewShape);
        if (tool == ToolMode.Connector)
        {
            _connLayer = new ConnectorLayer(page, ViewZoom) { Width = page.BaseWidth, Height = page.BaseHeight };
            cvs.Children.Add(_connLayer);
            _drawStartSnap = _connLayer.Catch(pos, SnapPointPx / ViewZoom);
            if (_drawStartSnap != null) _dragStart = ConnectorLayer.Where(_drawStartSnap);
        }
        ShowDraw(_dragStart);
        PagesList.CaptureMouse();
    }

    private void ShowDraw(Point end)
    {
        switch (_previewShape)
        {
            case Polyline line:
                if (_connLayer != null)
                {
                    _drawEndSnap = _connLayer.Catch(end, SnapPointPx / ViewZoom);
                    if (_drawEndSnap != null) end = ConnectorLayer.Where(_drawEndSnap);
                }
                line.Points = new PointCollection(_drawTool == ToolMode.Connector ? Elbow(_dragStart, end) : new List<Point> { _dragStart, end });
                break;
            case { } box:
                var r = new Rect(_dragStart, end);
                Canvas.SetLeft(box, r.X);
                Canvas.SetTop(box, r.Y);
                box.Width = r.Width;
                box.Height = r.Height;
                break;
        }
    }

    private void EndDraw()
    {
        _drawing = false;
        if (_previewShape != null) _dragCanvas?.Children.Remove(_previewShape);
        if (_connLayer != null) _dragCanvas?.Children.Remove(_connLayer);
        (_previewShape, _connLayer) = (null, null);
        PagesList.ReleaseMouseCapture();
    }

    /// <summary>A connector's path: along one side, then the other, round one corner.</summary>
    private List<Point> Elbow(Point start, Point end)
    {
        _elbowUpright = _drawStartSnap is { } s ? s.Point.V is 0 or 1 : Math.Abs(end.Y - start.Y) > Math.Abs(end.X - start.X);
        return [start, _elbowUpright ? new Point(start.X, end.Y) : new Point(end.X, start.Y), end];
    }

    /// <summary>A box or a line drawn from <paramref name="start"/> to <paramref name="end"/> becomes what the tool makes.</summary>
    private void Made(PageViewModel page, ToolMode tool, Point start, Point end)
    {
        var box = new Rect(start, end);
        bool click = box.Width * ViewZoom < 4 && box.Height * ViewZoom < 4;
        if (_stampAsContent && _stampSourcePath is { } picture)
        {
            (_stampAsContent, _stampSourcePath) = (false, null);
            AddPictureContent(page, picture, box, click);
            return;
        }
        if (_shapeAsContent && tool == _contentShapeTool)
        {
            if (click) return;
            _shapeAsContent = false;
            AddShapeContent(page, tool, start, end);
            Doc!.ActiveTool = ToolMode.Hand;
            return;
        }
        // A click with the cloud tool starts a cloud polygon, its corners clicked one at a time.
        if (tool == ToolMode.Cloud && click && OverlayOf(page) is { } cvs)
        {
            StartPoints(page, cvs, start, tool);
            return;
        }
        if (ShapeFor(tool, start, end, box, click) is not { } made) return;
        if (made.Kind == AnnotationKind.FreeText) TypeIntoBox(made, page);
        else FinishCreate(page, made);
        if (tool is ToolMode.FreeText or ToolMode.Callout or ToolMode.Signature) Doc!.ActiveTool = ToolMode.Hand;
    }

    /// <summary>The comment a tool makes of a drag (null for a click where it needs a drag); a text box comes empty, to be typed into.</summary>
    private Annotation? ShapeFor(ToolMode tool, Point start, Point end, Rect box, bool click)
    {
        var pen = PenColour(tool);
        Annotation Box(AnnotationKind kind) => new() { Kind = kind, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height, Color = pen };
        switch (tool)
        {
            case ToolMode.FreeText or ToolMode.Callout:
                if (tool == ToolMode.Callout && click) return null;
                var at = tool == ToolMode.Callout ? end : start;
                var frame = click || tool == ToolMode.Callout ? new Rect(at.X, at.Y - 20, 200, 40) : box;
                return new Annotation
                {
                    Kind = AnnotationKind.FreeText, X = frame.X, Y = frame.Y, Width = frame.Width, Height = frame.Height,
                    Color = Colors.Black, BorderColor = pen, StrokeThickness = 1, CalloutTip = tool == ToolMode.Callout ? start : null,
                };
            case ToolMode.Signature:
                if (_signatureImagePath is not { } picture || ImageSize(picture) is not { } size) return null;
                double w = click ? StampDefaultWidth : box.Width, h = w * size.Height / Math.Max(1, size.Width);
                return new Annotation { Kind = AnnotationKind.Signature, X = box.X, Y = box.Y, Width = w, Height = h, ImagePath = picture };
        }
        if (click) return null;
        switch (tool)
        {
            case ToolMode.Rectangle: return Box(AnnotationKind.Rectangle);
            case ToolMode.Ellipse: return Box(AnnotationKind.Ellipse);
            case ToolMode.Cloud: return Box(AnnotationKind.Cloud);
            case ToolMode.HighlightArea:
                var band = Box(AnnotationKind.Highlight);
                band.StrokeThickness = 0;
                return band;
            case ToolMode.Redact or ToolMode.Erase:
                var cover = Box(tool == ToolMode.Redact ? AnnotationKind.Redact : AnnotationKind.Whiteout);
                (cover.Color, cover.FillColor, cover.HasFill, cover.StrokeThickness) = tool == ToolMode.Redact
                    ? (Colors.Black, Colors.Black, true, 0.0) : (Colors.White, Colors.White, true, 0.0);
                if (tool == ToolMode.Redact) cover.RedactMode = _redactStyle;
                return cover;
            case ToolMode.Line or ToolMode.Arrow or ToolMode.Connector:
                var line = new Annotation
                {
                    Kind = tool == ToolMode.Line ? AnnotationKind.Line : AnnotationKind.Arrow, X = start.X, Y = start.Y, X2 = end.X, Y2 = end.Y,
                    Width = Math.Abs(end.X - start.X), Height = Math.Abs(end.Y - start.Y), Color = pen,
                };
                if (tool == ToolMode.Connector)
                {
                    var path = Elbow(start, _drawEndSnap is { } s ? ConnectorLayer.Where(s) : end);
                    (line.X2, line.Y2) = (path[2].X, path[2].Y);
                    if (path[1] != start && path[1] != path[2]) line.Bends = [new Point(path[1].X - start.X, path[1].Y - start.Y)];
                }
                return line;
        }
        return null;
    }

    /// <summary>A picture file's size in pixels; null when it cannot be read.</summary>
    private static Size? ImageSize(string path)
    {
        try
        {
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(path), System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation, System.Windows.Media.Imaging.BitmapCacheOption.None);
            return new Size(frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (ex is NotSupportedException or System.IO.IOException or UriFormatException or ArgumentException) { return null; }
    }

    /// <summary>Puts a comment made on a page there, as one change, and selects it; a new note opens its popup to be typed into.</summary>
    private void FinishCreate(PageViewModel page, Annotation a)
    {
        if (Doc is not { } doc) return;
        if (!doc.IsChangeAllowed(a.Kind)) { doc.Status = L("ann.notallowed"); return; }
        if (_measuring is { } measuring && measuring.Doc == doc && !TakeMeasure(doc, measuring.Calibrating, a)) return;
        FlushEdit();
        doc.AddAnnotation(page, a);
        SelectAnnotation(a, page);
        if (a.Kind == AnnotationKind.Note && a.Text.Length == 0) OpenNote(a, page);
    }

    // ---- points one click at a time / วาดทีละจุด ----

    private void StartPoints(PageViewModel page, Canvas cvs, Point pos, ToolMode tool)
    {
        (_polyPts, _polyCanvas, _polyPage, _drawTool) = ([pos], cvs, page, tool);
        // The area closes as a polygon, the cloud tool's run as a cloud.
        (_cloudPoly, _cloudStraight) = (tool is ToolMode.Area or ToolMode.Cloud, tool == ToolMode.Area);
        _polyPreview = new Polyline { Stroke = new SolidColorBrush(PenColour(tool)), StrokeThickness = 1.5 / ViewZoom, Points = [pos, pos], IsHitTestVisible = false };
        cvs.Children.Add(_polyPreview);
        Doc!.Status = L("draw.points");
    }

    private void AddPoint(Point pos)
    {
        if (_polyPts == null || _polyPreview == null || (pos - _polyPts[^1]).Length * ViewZoom < 2) return;
        _polyPts.Add(pos);
        _polyPreview.Points.Add(pos);
    }

    /// <summary>A double click ends the run: a line through the points, or a closed area or cloud.</summary>
    private void FinishPoints()
    {
        if (_polyPts is not { } pts || _polyPage is not { } page) return;
        var (tool, closed, straight) = (_drawTool, _cloudPoly, _cloudStraight);
        CancelPoints();
        var pen = PenColour(tool);
        if (closed && pts.Count >= 3)
        {
            var box = Bounds(pts);
            FinishCreate(page, new Annotation
            {
                Kind = AnnotationKind.Cloud, StraightPoly = straight, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height,
                CloudPoints = pts.Select(p => new Point(p.X - box.X, p.Y - box.Y)).ToList(),
                Color = pen, HasFill = straight, FillColor = pen, FillOpacity = 0.25,
            });
        }
        else if (tool == ToolMode.Polyline && pts.Count >= 2)
            FinishCreate(page, new Annotation
            {
                Kind = AnnotationKind.Line, X = pts[0].X, Y = pts[0].Y, X2 = pts[^1].X, Y2 = pts[^1].Y,
                Width = Bounds(pts).Width, Height = Bounds(pts).Height, Color = pen,
                Bends = pts.Skip(1).Take(pts.Count - 2).Select(p => new Point(p.X - pts[0].X, p.Y - pts[0].Y)).ToList(),
            });
    }

    private void CancelPoints()
    {
        if (_polyPreview != null) _polyCanvas?.Children.Remove(_polyPreview);
        (_polyPts, _polyPreview, _polyCanvas, _polyPage, _cloudPoly, _cloudStraight) = (null, null, null, null, false, false);
    }

    private static Rect Bounds(IEnumerable<Point> points)
    {
        var r = Rect.Empty;
        foreach (var p in points) r.Union(p);
        return new Rect(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height));
    }

    // ---- freehand / วาดอิสระ ----

    private void StartInk(PageViewModel page, Canvas cvs, Point pos, ToolMode tool)
    {
        (_inking, _inkCanvas, _inkPage, _inkPts) = (true, cvs, page, [pos]);
        _inkHighlighter = tool == ToolMode.HighlightFree;
        _inkPreview = new Polyline
        {
            Stroke = new SolidColorBrush(PenColour(tool)) { Opacity = _inkHighlighter ? 0.5 : 1 },
            StrokeThickness = _inkHighlighter ? HighlighterWidth : 2, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Points = [pos], IsHitTestVisible = false,
        };
        cvs.Children.Add(_inkPreview);
        PagesList.CaptureMouse();
    }

    private void EndInk()
    {
        _inking = false;
        if (_inkPreview != null) _inkCanvas?.Children.Remove(_inkPreview);
        _inkPreview = null;
        PagesList.ReleaseMouseCapture();
    }

    /// <summary>A freehand stroke as an ink comment: its points kept relative to the box round them.</summary>
    private Annotation Stroke(List<Point> pts, bool highlighter)
    {
        var box = Bounds(pts);
        return new Annotation
        {
            Kind = AnnotationKind.Ink, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height,
            Ink = pts.Select(p => new Point(p.X - box.X, p.Y - box.Y)).ToList(),
            Color = PenColour(highlighter ? ToolMode.HighlightFree : ToolMode.Ink),
            StrokeThickness = highlighter ? HighlighterWidth : 2, IsHighlighter = highlighter,
        };
    }

    // ---- snapping / การดูดจุด ----

    /// <summary>
    /// The nearest corner or end on the page within reach of the pointer, else the nearest point of
    /// an edge within reach (line-along-line); the pointer itself with Alt held.
    /// </summary>
    private Point Snapped(PageViewModel page, Point pos, Annotation? moving = null)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) return pos;
        if (_snap is not { } snap || snap.Page != page) _snap = snap = (page, SnapIndexOf(page, moving));
        var point = snap.Index.Nearest(pos, SnapPointPx / ViewZoom);
        return SnapIndex.Moved(pos, point) ? point : snap.Index.Along(pos, SnapEdgePx / ViewZoom);
    }

    /// <summary>
    /// The points a drawn point snaps to: the comments' corners, ends and bends, and the page
    /// drawing's corners and path points; and the edges it snaps along: the comments' sides and
    /// line segments, and the page drawing's path segments.
    /// </summary>
    private static SnapIndex SnapIndexOf(PageViewModel page, Annotation? moving)
    {
        var points = new List<Point>();
        var edges = new List<(Point A, Point B)>();
        void Along(IReadOnlyList<Point> chain) { for (int i = 0; i + 1 < chain.Count; i++) edges.Add((chain[i], chain[i + 1])); }
        foreach (var a in page.Annotations)
        {
            if (ReferenceEquals(a, moving) || a.LayerHidden || a.IsTransient) continue;
            var cloud = a.IsBox && a.Kind == AnnotationKind.Cloud && a.CloudPoints.Count >= 3
                ? a.CloudPoints.Select(p => Turned(a, new Point(a.X + p.X, a.Y + p.Y))).ToList() : null;
            if (!a.IsBox) points.AddRange(a.PathPoints());
            else if (cloud != null) points.AddRange(cloud);
            else
                for (int gy = 0; gy <= 2; gy++)
                    for (int gx = 0; gx <= 2; gx++)
                        points.Add(Turned(a, new Point(a.X + a.Width * gx / 2, a.Y + a.Height * gy / 2)));
            Along(cloud != null ? [.. cloud, cloud[0]] : Outline(a));
        }
        try
        {
            var shapes = page.Owner.Renderer.LayerShapesWhere(page.Index, _ => true, 50000);
            foreach (var r in shapes.Regions)
            {
                points.AddRange([r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight]);
                Along([r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft, r.TopLeft]);
            }
            points.AddRange(shapes.Points.Select(r => new Point(r.X + r.Width / 2, r.Y + r.Height / 2)));
            if (shapes.Stems != null)
                foreach (var figure in PathGeometry.CreateFromGeometry(shapes.Stems).Figures)
                {
                    List<Point> chain = [figure.StartPoint];
                    foreach (var segment in figure.Segments)
                        if (segment is LineSegment line) chain.Add(line.Point);
                        else if (segment is PolyLineSegment poly) chain.AddRange(poly.Points);
                    points.AddRange(chain);
                    Along(chain);
                }
        }
        catch (InvalidOperationException) { }
        return new SnapIndex(points, edges);
    }

    // ---- dragging a selected comment / ลากคอมเมนต์ที่เลือก ----

    private void StartEdit(PageViewModel page, Canvas cvs, Annotation a, EditMode mode, Point pos)
    {
        (_editMode, _editCanvas, _editStart, _editMoved) = (mode, cvs, pos, false);
        _editBaseline = Doc!.Snapshot();
        _pressedOn = (a, page, cvs, pos, false);
        (_origX, _origY, _origW, _origH, _origX2, _origY2, _origRot) = (a.X, a.Y, a.Width, a.Height, a.X2, a.Y2, a.Rotation);
        _origCloudPts = [.. a.CloudPoints];
        _resizeAnchor = new Point(a.X + a.Width * (1 - _grip.X) / 2, a.Y + a.Height * (1 - _grip.Y) / 2);
        _groupOrig = SelectedGroup().Where(x => x.Page == page && !x.A.IsLocked).Select(x => (x.A, x.A.X, x.A.Y, x.A.X2, x.A.Y2)).ToList();
        PagesList.CaptureMouse();
    }

    private void DragEdit(Point pos)
    {
        if (_pressedOn is not { } pressed || Doc == null) return;
        var (a, page, cvs, _, _) = pressed;
        var d = pos - _editStart;
        if (!_editMoved && d.Length * ViewZoom < 3) return;
        _editMoved = true;
        switch (_editMode)
        {
            case EditMode.Move:
                d = MoveBy(page, a, d);
                _dragGhostLayer ??= AdornerLayer.GetAdornerLayer(PagesList);
                if (_dragGhost == null && _dragGhostLayer != null) _dragGhostLayer.Add(_dragGhost = new DragGhost(PagesList));
                var toList = cvs.TransformToVisual(PagesList);
                _dragGhost?.Show(_groupOrig!.Select(g => Outline(g.Item1).Select(p => toList.Transform(p + d)).ToList()));
                break;
            case EditMode.Resize:
                var p = Unturned(a, Snapped(page, pos, a));
                if (_grip.X != 0 && _grip.Y != 0 && CornerRatio(a) is { } ratio)
                {
                    var (px, py) = DragRules.Proportional(_resizeAnchor.X, _resizeAnchor.Y, p.X, p.Y, ratio.W, ratio.H);
                    p = new Point(px, py);
                }
                double x0 = _grip.X == 0 ? _origX : Math.Min(_resizeAnchor.X, p.X), x1 = _grip.X == 0 ? _origX + _origW : Math.Max(_resizeAnchor.X, p.X);
                double y0 = _grip.Y == 0 ? _origY : Math.Min(_resizeAnchor.Y, p.Y), y1 = _grip.Y == 0 ? _origY + _origH : Math.Max(_resizeAnchor.Y, p.Y);
                if (a.Kind == AnnotationKind.Ink && a.InkBaseWidth <= 0) (a.InkBaseWidth, a.InkBaseHeight) = (_origW, _origH);
                (a.X, a.Y, a.Width, a.Height) = (x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
                if (_origCloudPts is { Count: >= 3 } ring && _origW > 0 && _origH > 0)
                    a.CloudPoints = ring.Select(c => new Point(c.X * a.Width / _origW, c.Y * a.Height / _origH)).ToList();
                break;
            case EditMode.Rotate:
                var centre = new Point(_origX + _origW / 2, _origY + _origH / 2);
                double angle = Math.Atan2(pos.Y - centre.Y, pos.X - centre.X) * 180 / Math.PI + 90;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) angle = Math.Round(angle / 15) * 15;
                a.Rotation = (angle % 360 + 360) % 360;
                break;
            case EditMode.LineStart or EditMode.LineEnd:
                var path = a.PathPoints();
                var end = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? Step45(_editMode == EditMode.LineStart ? path[1] : path[^2], pos)
                    : CatchEnd(page, cvs, Snapped(page, pos, a));
                if (_editMode == EditMode.LineEnd) (a.X2, a.Y2) = (end.X, end.Y);
                else
                {
                    // The bends, kept from the first end, stay where they are on the page.
                    var by = new Vector(a.X - end.X, a.Y - end.Y);
                    a.Bends = a.Bends.Select(b => b + by).ToList();
                    (a.X, a.Y) = (end.X, end.Y);
                    a.NotifyBends();
                }
                (a.Width, a.Height) = (Math.Abs(a.X2 - a.X), Math.Abs(a.Y2 - a.Y));
                break;
            case EditMode.Bend when _grip.X < a.Bends.Count:
                var bend = Step45(a.PathPoints()[_grip.X], Snapped(page, pos, a));
                a.Bends[_grip.X] = new Point(bend.X - a.X, bend.Y - a.Y);
                a.NotifyBends();
                break;
            case EditMode.CalloutTip:
                a.CalloutTip = Snapped(page, pos, a);
                break;
            case EditMode.CalloutKnee:
                a.CalloutKnee = ElbowAt(a, Snapped(page, pos, a));
                break;
        }
        if (_editMode != EditMode.Move) ShowSelection();
    }

    /// <summary>The release ends the drag as one change: a moved group lands where it was let go, on another page too.</summary>
    private void EndEdit(MouseButtonEventArgs? e)
    {
        var pressed = _pressedOn;
        var mode = _editMode;
        _editMode = EditMode.None;
        _pressedOn = null;
        if (_dragGhost != null) _dragGhostLayer?.Remove(_dragGhost);
        _dragGhost = null;
        PagesList.ReleaseMouseCapture();
        _lineEndSnap = null;
        ShowConnPoints();
        // A Shift+click on a selected comment, not dragged, takes it out of the selection.
        if (pressed is { Item5: true } unmoved && !_editMoved) ToggleInSelection(unmoved.Item1, unmoved.Item2);
        // An Alt+click on a selected comment, not dragged, reaches the one under it.
        else if (pressed is { } held && _reachedUnder is { } under && !_editMoved) SelectKeepingGroup(under, held.Item2);
        if (pressed is not { } p || Doc is not { } doc || !_editMoved) return;
        if (mode == EditMode.Move)
        {
            if (e == null || _groupOrig == null) return;
            var target = PagesList.InputHitTest(e.GetPosition(PagesList)) is DependencyObject over && PageCanvasUnder(over) is { } landed ? landed : (p.Item3, p.Item2);
            var d = target.Item2 == p.Item2 ? MoveBy(p.Item2, p.Item1, e.GetPosition(p.Item3) - _editStart) : e.GetPosition(target.Item1) - _editStart;
            foreach (var (a, _, _, _, _) in _groupOrig)
            {
                if (target.Item2 != p.Item2)
                {
                    p.Item2.Annotations.Remove(a);
                    target.Item2.Annotations.Add(a);
                }
                AlignTool.Move(a, d.X, d.Y);
                a.ShiftCallout(d.X, d.Y);
            }
            if (target.Item2 != p.Item2)
            {
                var moved = _groupOrig.Select(g => g.Item1).ToHashSet();
                if (_selectedAnn != null && moved.Contains(_selectedAnn)) _selectedAnnPage = target.Item2;
                for (int i = 0; i < _extraSel.Count; i++)
                    if (moved.Contains(_extraSel[i].Item1)) _extraSel[i] = (_extraSel[i].Item1, target.Item2);
            }
        }
        doc.PushUndo(_editBaseline);
        doc.MarkDirty();
        _editBaseline = null;
        PropsPanel.ShowAnnotation(_selectedAnn, doc);
        ShowSelection();
    }

    /// <summary>A comment's outline on its page: a box's turned corners, a line's points.</summary>
    private static List<Point> Outline(Annotation a) => !a.IsBox ? a.PathPoints()
        : [Turned(a, new Point(a.X, a.Y)), Turned(a, new Point(a.X + a.Width, a.Y)), Turned(a, new Point(a.X + a.Width, a.Y + a.Height)),
           Turned(a, new Point(a.X, a.Y + a.Height)), Turned(a, new Point(a.X, a.Y))];

    // ---- a box round several / ลากกรอบเลือกหลายรายการ ----

    private void MoveMarquee(Point pos)
    {
        if (_marquee == null) return;
        var r = new Rect(_marqueeStart, pos);
        Canvas.SetLeft(_marquee, r.X);
        Canvas.SetTop(_marquee, r.Y);
        (_marquee.Width, _marquee.Height) = (r.Width, r.Height);
    }

    /// <summary>Selects the comments wholly inside the box: they replace the selection, or with Shift are added to it, with Ctrl taken out of it.</summary>
    private void EndMarquee()
    {
        var r = new Rect(Canvas.GetLeft(_marquee), Canvas.GetTop(_marquee), _marquee!.Width, _marquee.Height);
        _marqueeCanvas?.Children.Remove(_marquee);
        _marquee = null;
        PagesList.ReleaseMouseCapture();
        if (_marqueePage is not { } page) return;
        bool add = (_marqueeMods & ModifierKeys.Shift) != 0, takeOut = !add && (_marqueeMods & ModifierKeys.Control) != 0;
        if (!add && !takeOut) SelectAnnotation(null);
        foreach (var a in Pickable(page).Where(a => r.Contains(AlignTool.Bounds(a)) && IsInSelection(a) == takeOut)) ToggleInSelection(a, page);
    }

    // ---- page text / ข้อความบนหน้า ----

    /// <summary>
    /// The page's characters as text is selected on it: on a page whose font gives its glyphs no
    /// boxes, each in the box the renderer measured for it (<see cref="PdfRenderService.LooseLines"/>).
    /// </summary>
    private static IReadOnlyList<TextChar> SelectableChars(PageViewModel page)
    {
        var renderer = page.Owner.Renderer;
        var chars = renderer.GetChars(page.Index);
        return renderer.LooseLines(page.Index) is not { } loose ? chars
            : chars.Select((c, i) => new TextChar(c.Char, loose[i].Left, loose[i].Top, loose[i].Right, loose[i].Bottom)).ToList();
    }

    /// <summary>Starts selecting page text at the character nearest the press; false when there is no text near.</summary>
    private bool StartTextSelection(PageViewModel page, Canvas cvs, Point pos)
    {
        var chars = SelectableChars(page);
        int at = CharAt(chars, pos, 12 / ViewZoom);
        ClearTextSelection();
        if (at < 0) return false;
        (_selecting, _selCanvas, _selPage, _selStart, _selFrom) = (true, cvs, page, pos, at);
        ShowTextSelection(pos);
        PagesList.CaptureMouse();
        return true;
    }

    /// <summary>The text from where the selection started to the character under the pointer: its line bands drawn, its words ready to copy.</summary>
    private void ShowTextSelection(Point pos)
    {
        if (_selPage is not { } page || _selCanvas is not { } cvs) return;
        var chars = SelectableChars(page);
        int to = CharAt(chars, pos, double.MaxValue);
        if (to < 0) return;
        int from = Math.Min(_selFrom, to), last = Math.Max(_selFrom, to);
        foreach (var (c, m) in _textMarks) c.Children.Remove(m);
        _textMarks.Clear();
        _selBands = [];
        for (int i = from; i <= last; i++)
        {
            var ch = chars[i];
            if (ch.Right <= ch.Left) continue;
            var r = new Rect(ch.Left, ch.Top, ch.Right - ch.Left, ch.Bottom - ch.Top);
            int same = _selBands.FindIndex(b => r.Top < b.Top + b.Height / 2 && r.Bottom > b.Top + b.Height / 2);
            if (same >= 0) _selBands[same] = Rect.Union(_selBands[same], r); else _selBands.Add(r);
        }
        foreach (var b in _selBands)
        {
            var mark = new Rectangle { Width = b.Width, Height = b.Height, Fill = new SolidColorBrush(Color.FromArgb(0x55, 0x33, 0x99, 0xFF)), IsHitTestVisible = false };
            Canvas.SetLeft(mark, b.X);
            Canvas.SetTop(mark, b.Y);
            cvs.Children.Add(mark);
            _textMarks.Add((cvs, mark));
        }
        _copyText = new string(chars.Skip(from).Take(last - from + 1).Select(c => c.Char).ToArray()).Replace("\r\n", "\n").Trim();
        _markPage = page;
    }

    private void ClearTextSelection()
    {
        foreach (var (c, m) in _textMarks) c.Children.Remove(m);
        _textMarks.Clear();
        _selBands = [];
        _copyText = "";
        _markPage = null;
    }

    /// <summary>The character nearest the point (one it lies in first, then one on its line), or -1 when none is within <paramref name="reach"/>.</summary>
    private static int CharAt(IReadOnlyList<TextChar> chars, Point p, double reach)
    {
        int best = -1;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (c.Right <= c.Left) continue;
            double dx = Math.Max(0, Math.Max(c.Left - p.X, p.X - c.Right)), dy = Math.Max(0, Math.Max(c.Top - p.Y, p.Y - c.Bottom));
            double distance = dy * 4 + dx;
            if (distance < bestDistance) (best, bestDistance) = (i, distance);
        }
        return bestDistance <= reach ? best : -1;
    }

    /// <summary>Marks the selected page text with the tool, a mark per line, as one change; the tool stays armed.</summary>
    private void MarkupCommand(ToolMode tool)
    {
        if (Doc is not { } doc || _markPage is not { } page || _selBands.Count == 0) return;
        if (!doc.IsChangeAllowed(KindOf(tool))) { doc.Status = L("ann.notallowed"); return; }
        FlushEdit();
        var marks = TextMarkupWorkflow.MarksFor(tool, _selBands.Select(b => new Services.TextSelection.LineRect(b.X, b.Y, b.Width, b.Height)).ToList(), PenColour(tool));
        ClearTextSelection();
        if (marks.Count == 0) return;
        doc.AddAnnotations(page, marks);
        if (!TextMarkupWorkflow.StaysArmed(doc.ActiveTool)) SelectAnnotation(marks[0], page);
    }

    // ---- the tools on the Comment tab / เครื่องมือในแท็บคอมเมนต์ ----

    /// <summary>Highlight: marks the selected text, or arms the tool (a second pick puts it back).</summary>
    private void HlText_Click(object sender, RoutedEventArgs e) => PickMarkup(ToolMode.Highlight);

    private void HlArea_Click(object sender, RoutedEventArgs e) => PickMarkup(ToolMode.HighlightArea);

    private void HlFree_Click(object sender, RoutedEventArgs e) => PickMarkup(ToolMode.HighlightFree);

    /// <summary>The Comment tab's tool toggles (underline, strike-through, select, the shapes, lines, text boxes, callouts, white-out), told apart by their tag (the tool's name); each shows whether its tool is armed.</summary>
    private void MarkupToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: string name } || !Enum.TryParse<ToolMode>(name, out var tool)) return;
        PickMarkup(tool);
        ShowActiveTool();
    }

    /// <summary>The tool toggles show the tool armed in the document in front, whenever it changes.</summary>
    private void ShowActiveTool()
    {
        foreach (var (button, _) in _clicks)
            if (button is ToggleButton { Tag: string toolName } toggle && Enum.TryParse<ToolMode>(toolName, out var tool)) toggle.IsChecked = Doc?.ActiveTool == tool;
    }

    private void PickMarkup(ToolMode tool)
    {
        if (Doc is not { } doc) return;
        switch (TextMarkupWorkflow.Decide(HasTextSelection && TextMarkupWorkflow.IsTextMarkupTool(tool), doc.ActiveTool, tool))
        {
            case TextMarkupWorkflow.Action.ApplyToSelection: MarkupCommand(tool); break;
            case TextMarkupWorkflow.Action.Arm: doc.ActiveTool = tool; break;
            case TextMarkupWorkflow.Action.Disarm: doc.ActiveTool = ToolMode.Hand; break;
        }
    }

    // ---- what is drawn over the pages while drawing / สิ่งที่วาดทับหน้าระหว่างลาก ----

    /// <summary>The outlines of the comments being moved, over the pages, following the pointer across them.</summary>
    private sealed class DragGhost : Adorner
    {
        private readonly List<List<Point>> _outlines = [];
        private readonly Pen _pen = new(new SolidColorBrush(Color.FromArgb(0xC0, 0x1E, 0x6F, 0xD9)), 1.5) { DashStyle = DashStyles.Dash };

        public DragGhost(UIElement over) : base(over) => IsHitTestVisible = false;

        public void Show(IEnumerable<List<Point>> outlines)
        {
            _outlines.Clear();
            _outlines.AddRange(outlines);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            foreach (var points in _outlines.Where(o => o.Count > 1))
                for (int i = 0; i + 1 < points.Count; i++) dc.DrawLine(_pen, points[i], points[i + 1]);
        }
    }

    /// <summary>
    /// The connection points of the boxes on a page (or of one of them), shown while a connector
    /// is drawn or a line's end dragged, for its ends to catch on them, and while Ctrl is held
    /// (a box's own points, else the middles of its sides).
    /// </summary>
    private sealed class ConnectorLayer : FrameworkElement
    {
        private readonly PageViewModel _page;
        private readonly double _zoom;
        private readonly Annotation? _only;
        private SnapHit? _caught;

        public ConnectorLayer(PageViewModel page, double zoom, Annotation? only = null)
        {
            (_page, _zoom, _only) = (page, zoom, only);
            IsHitTestVisible = false;
        }

        private static readonly ConnectionPoint[] Sides = [new(0.5, 0), new(1, 0.5), new(0.5, 1), new(0, 0.5)];

        /// <summary>Whether connectors attach to the comment.</summary>
        public static bool Connectable(Annotation a) => a.IsBox && !a.IsTransient && !a.LayerHidden && a.Kind is AnnotationKind.Rectangle
            or AnnotationKind.Ellipse or AnnotationKind.Cloud or AnnotationKind.FreeText or AnnotationKind.Stamp or AnnotationKind.Image;

        /// <summary>A box's connection points: its own, else the middles of its sides.</summary>
        public static List<ConnectionPoint> PointsOf(Annotation a) => a.ConnectionPoints.Count > 0 ? a.ConnectionPoints : [.. Sides];

        private IEnumerable<SnapHit> Points() => _page.Annotations
            .Where(a => Connectable(a) && (_only == null || a == _only))
            .SelectMany(a => PointsOf(a).Select(c => new SnapHit(a, c)));

        /// <summary>Where a connection point is on the page.</summary>
        public static Point Where(SnapHit hit)
        {
            var a = hit.Target;
            return Turned(a, new Point(a.X + a.Width * hit.Point.U, a.Y + a.Height * hit.Point.V));
        }

        /// <summary>The connection point within <paramref name="reach"/> of the point, ringed; null when none is.</summary>
        public SnapHit? Catch(Point p, double reach)
        {
            var near = Points().Select(h => (Hit: h, Distance: (Where(h) - p).Length)).Where(x => x.Distance <= reach).OrderBy(x => x.Distance).FirstOrDefault();
            _caught = near.Hit;
            InvalidateVisual();
            return _caught;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double r = 3.5 / _zoom;
            var pen = new Pen(Brushes.SteelBlue, 1 / _zoom);
            foreach (var hit in Points())
                dc.DrawEllipse(ReferenceEquals(hit.Point, _caught?.Point) && hit.Target == _caught?.Target ? Brushes.SteelBlue : Brushes.White, pen, Where(hit), r, r);
        }
    }
}
