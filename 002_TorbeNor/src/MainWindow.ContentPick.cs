using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TorbeNor;

/// <summary>
/// The Edit tab's hold on the page's own content. A press picks the picture, path or text drawn
/// there (with Alt, the one underneath) and shows it in a box with grips: dragging it moves it, a
/// grip sizes it (Shift on a corner keeps its proportions; text is wrapped again to the new width
/// unless Ctrl is held at the release), the arm above turns it (Shift: 15° steps). Delete takes it
/// off, Esc lets it go, a double click types over its words, the right click recolours, restyles
/// or moves text to a layer. A press on an empty spot types new text there. Each change is one
/// change of the page content.
/// </summary>
public partial class MainWindow
{
    /// <summary>A picked object is being moved, sized or turned.</summary>
    private bool PickDragging => _selMoving || _selScaling || _selRotatingC;

    /// <summary>A press with the Edit tab's tool: a grip or the box of what is picked, else what is drawn there, else new text.</summary>
    private bool PressContent(DocumentViewModel doc, PageViewModel page, Canvas cvs, Point pos, MouseButtonEventArgs e)
    {
        if (!PdfRenderService.SupportsTextEditing || !doc.IsChangeAllowed(AnnotationKind.FreeText)) return false;
        ClearHover();
        bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        _altClicked = alt;   // not to open the menus when let go
        if (_selPick is { } sel && _selRunPage == page && !alt)
        {
            var grip = PickGripAt(pos);
            if (grip != EditMode.None) { StartPickDrag(pos, grip); return true; }
            if (PickBoxHas(sel, pos))
            {
                if (e.ClickCount >= 2 && sel.Kind == ContentKind.Text) EditPickWords(page, cvs, sel, e);
                else StartPickDrag(pos, EditMode.Move);
                return true;
            }
        }
        // With Alt, only what is drawn before the picked object counts: the one underneath it.
        int below = alt && _selPick is { } over && _selRunPage == page ? over.ObjIndices.Min() : int.MaxValue;
        var pick = doc.Renderer.GetContentObjectsAt(page.Index, pos, PdfRenderService.PickReachDip / ViewZoom, null, below);
        if (pick == null)
        {
            if (alt) return true;
            bool letGo = _selPick != null;
            DropPick();
            if (!letGo) StartNewText(page, cvs, pos);
            return true;
        }
        ShowPick(page, cvs, pick);
        StartPickDrag(pos, EditMode.Move);
        return true;
    }

    // ---- the picked object / สิ่งที่เลือก ----

    /// <summary>Shows a pick in its box: the dashed frame, a path's outline, the eight grips and the turning arm.</summary>
    private void ShowPick(PageViewModel page, Canvas cvs, ContentPick pick)
    {
        DropPick();
        SelectAnnotation(null);
        ClearTextSelection();
        (_selPick, _selRunPage, _selRunCanvas, _selAngle) = (pick, page, cvs, pick.AngleDeg);
        var box = pick.BoundsBase;
        (_selLocalW, _selLocalH) = (Math.Max(1, box.Width), Math.Max(1, box.Height));
        _selCenter = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
        double px = 1 / ViewZoom, w = _selLocalW, h = _selLocalH;
        var accent = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
        _selScaleXf = new ScaleTransform();
        _selRotateXf = new RotateTransform(0, w / 2, h / 2);
        _selContainer = new Canvas { Width = w, Height = h, IsHitTestVisible = false, RenderTransform = new TransformGroup { Children = { _selScaleXf, _selRotateXf } } };
        Canvas.SetLeft(_selContainer, box.X);
        Canvas.SetTop(_selContainer, box.Y);
        _selBox = new Rectangle { Width = w, Height = h, Stroke = accent, StrokeThickness = px, StrokeDashArray = [4, 2] };
        _selContainer.Children.Add(_selBox);
        if (pick.Kind == ContentKind.Path && page.Owner.Renderer.CachedObjectBoxes(page.Index) is { } boxes && pick.ObjIndices[0] < boxes.Objects.IsPath.Length)
        {
            int i = pick.ObjIndices[0];
            (_selOutline, _selOutlineFilled, _selOutlineHalf) = (OutlineOf(boxes, i), boxes.Objects.Filled[i], boxes.Objects.HalfWidth[i]);
            var outline = new Path
            {
                Data = _selOutline, Stroke = accent, StrokeThickness = Math.Max(px, _selOutlineHalf * 2 * 4 / 3),
                Fill = _selOutlineFilled ? new SolidColorBrush(Color.FromArgb(0x33, 0x1E, 0x6F, 0xD9)) : null, Opacity = 0.6,
            };
            Canvas.SetLeft(outline, -box.X);
            Canvas.SetTop(outline, -box.Y);
            _selContainer.Children.Add(outline);
        }
        for (int gy = -1; gy <= 1; gy++)
            for (int gx = -1; gx <= 1; gx++)
            {
                if (gx == 0 && gy == 0) continue;
                var grip = new Rectangle { Width = 8 * px, Height = 8 * px, Fill = Brushes.White, Stroke = accent, StrokeThickness = px };
                Canvas.SetLeft(grip, w * (gx + 1) / 2 - 4 * px);
                Canvas.SetTop(grip, h * (gy + 1) / 2 - 4 * px);
                _selContainer.Children.Add(grip);
            }
        _selRotHandle = new Ellipse { Width = 9 * px, Height = 9 * px, Fill = Brushes.White, Stroke = accent, StrokeThickness = px };
        Canvas.SetLeft(_selRotHandle, w / 2 - 4.5 * px);
        Canvas.SetTop(_selRotHandle, -RotationArm * px - 4.5 * px);
        _selContainer.Children.Add(_selRotHandle);
        cvs.Children.Add(_selContainer);
        // Text shows its face and its size as the page shows it (through the object's matrix).
        if (pick.Kind == ContentKind.Text)
        {
            double size = page.Owner.Renderer.TextLookOf(pick)?.SizePt ?? pick.Style.SizePt;
            PropsPanel.ShowText(new PropertiesPanel.ContentTextEdit(pick.Style with { SizePt = size }, null, size * 4 / 3));
        }
        page.Owner.Status = L("pc.picked");
    }

    /// <summary>Lets the picked object go: its box, and a move under way, are taken away.</summary>
    private void DropPick()
    {
        if (_selPick is { Kind: ContentKind.Text } && _liveTextEdit == null) PropsPanel.ShowText(null);
        if (_selContainer != null) _selRunCanvas?.Children.Remove(_selContainer);
        if (_moveStrip != null) _selRunCanvas?.Children.Remove(_moveStrip);
        if (_selPreview != null) _selRunCanvas?.Children.Remove(_selPreview);
        (_selPick, _selRunPage, _selRunCanvas, _selContainer, _selBox, _selRotHandle) = (null, null, null, null, null, null);
        (_selScaleXf, _selRotateXf, _selOutline, _moveStrip, _selPreview) = (null, null, null, null, null);
        (_selMoving, _selScaling, _selRotatingC, _strippingMove) = (false, false, false, false);
    }

    /// <summary>Whether the point is in the pick's box, or within reach of it (a hairline's box is thin).</summary>
    private bool PickBoxHas(ContentPick pick, Point pos)
    {
        var box = pick.BoundsBase;
        box.Inflate(PdfRenderService.PickReachDip / ViewZoom, PdfRenderService.PickReachDip / ViewZoom);
        return box.Contains(pos);
    }

    /// <summary>The grip of the picked object at the point: a corner or side (<see cref="EditMode.Resize"/>, which in <see cref="_selHandle"/>) or the turning arm.</summary>
    private EditMode PickGripAt(Point pos)
    {
        if (_selPick is not { } pick) return EditMode.None;
        double reach = HandleHitRadius / ViewZoom;
        var p = pos - pick.BoundsBase.TopLeft;
        if ((p - new Vector(_selLocalW / 2, -RotationArm / ViewZoom)).Length <= reach) return EditMode.Rotate;
        for (int gy = -1; gy <= 1; gy++)
            for (int gx = -1; gx <= 1; gx++)
                if ((gx != 0 || gy != 0) && (p - new Vector(_selLocalW * (gx + 1) / 2, _selLocalH * (gy + 1) / 2)).Length <= reach)
                {
                    _selHandle = (gx, gy);
                    return EditMode.Resize;
                }
        return EditMode.None;
    }

    // ---- moving, sizing and turning / ย้าย ย่อขยาย หมุน ----

    private void StartPickDrag(Point pos, EditMode mode)
    {
        (_selMoving, _selScaling, _selRotatingC) = (mode == EditMode.Move, mode == EditMode.Resize, mode == EditMode.Rotate);
        (_selDownPos, _selDx, _selDy, _selRotAngleLive, _lastStripPos) = (pos, 0, 0, 0, pos);
        _selRotStart = Math.Atan2(pos.Y - _selCenter.Y, pos.X - _selCenter.X) * 180 / Math.PI;
        PagesList.CaptureMouse();
    }

    /// <summary>The picked object follows the pointer: its box moves (over the page drawn without it), stretches or turns.</summary>
    private void DragPick(MouseEventArgs e)
    {
        if (_selRunCanvas is not { } cvs || _selPick is not { } pick || _selContainer is not { } box) return;
        var pos = e.GetPosition(cvs);
        if ((pos - _lastStripPos).Length * ViewZoom < 0.5) return;
        _lastStripPos = pos;
        var d = pos - _selDownPos;
        if (_selMoving)
        {
            if (!_strippingMove && d.Length * ViewZoom < 3) return;
            StripPick();
            (_selDx, _selDy) = (d.X, d.Y);
            Canvas.SetLeft(box, pick.BoundsBase.X + d.X);
            Canvas.SetTop(box, pick.BoundsBase.Y + d.Y);
            return;
        }
        string readout;
        if (_selScaling && _selScaleXf is { } scale)
        {
            var (gx, gy) = _selHandle;
            double ax = _selLocalW * (1 - gx) / 2, ay = _selLocalH * (1 - gy) / 2;
            var p = pos - pick.BoundsBase.TopLeft;
            double sx = gx == 0 ? 1 : (p.X - ax) / (gx * _selLocalW), sy = gy == 0 ? 1 : (p.Y - ay) / (gy * _selLocalH);
            // Shift on a corner keeps the proportions: the larger stretch wins on both sides.
            if (gx != 0 && gy != 0 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                sx = sy = Math.Abs(sx) > Math.Abs(sy) ? sx : sy;
            (scale.CenterX, scale.CenterY) = (ax, ay);
            (scale.ScaleX, scale.ScaleY) = (Math.Abs(sx) < 0.05 ? 0.05 : sx, Math.Abs(sy) < 0.05 ? 0.05 : sy);
            readout = $"{_selLocalW * Math.Abs(scale.ScaleX) * PtPerBase:0} × {_selLocalH * Math.Abs(scale.ScaleY) * PtPerBase:0} pt";
        }
        else if (_selRotatingC && _selRotateXf is { } turn)
        {
            // The object's angle (clockwise as shown) after the turn; Shift lands it on 15° steps.
            double angle = _selAngle + Math.Atan2(pos.Y - _selCenter.Y, pos.X - _selCenter.X) * 180 / Math.PI - _selRotStart;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) angle = Math.Round(angle / 15) * 15;
            turn.Angle = _selRotAngleLive = angle - _selAngle;
            readout = $"{(angle % 360 + 360) % 360:0}°";
        }
        else return;
        if (_selPreview == null)
        {
            _selPreview = new TextBlock { FontSize = 11 / ViewZoom, Background = Brushes.White, Foreground = Brushes.SteelBlue, IsHitTestVisible = false };
            cvs.Children.Add(_selPreview);
        }
        _selPreview.Text = readout;
        Canvas.SetLeft(_selPreview, pos.X + 12 / ViewZoom);
        Canvas.SetTop(_selPreview, pos.Y + 12 / ViewZoom);
    }

    /// <summary>At a move's start the object is taken off the page as shown (the page drawn without it) and its picture rides in its box.</summary>
    private void StripPick()
    {
        if (_strippingMove || _selPick is not { } pick || _selRunPage is not { } page || _selRunCanvas is not { } cvs || _selContainer is not { } box) return;
        _strippingMove = true;
        var doc = page.Owner;
        if (doc.Renderer.RenderWithout(page.Index, pick.ObjIndices, pick.BoundsBase, doc.Zoom, doc.DpiScale) is { } without)
        {
            _moveStrip = new Rectangle { Width = without.Bounds.Width, Height = without.Bounds.Height, Fill = new ImageBrush(without.Image), IsHitTestVisible = false };
            Canvas.SetLeft(_moveStrip, without.Bounds.X);
            Canvas.SetTop(_moveStrip, without.Bounds.Y);
            cvs.Children.Insert(cvs.Children.IndexOf(box), _moveStrip);
        }
        if (_selBox != null && doc.Renderer.RenderRegion(page.Index, doc.Zoom, doc.DpiScale, pick.BoundsBase) is { } shown)
            _selBox.Fill = new ImageBrush(shown.Image) { Opacity = 0.7 };
    }

    /// <summary>
    /// The release writes what the drag did into the page as one change: the objects moved,
    /// stretched or turned (text sized from a side or corner is wrapped again to its new width,
    /// unless Ctrl is held), and the object is picked again where it went. Without a release
    /// (the pointer taken away) nothing is written.
    /// </summary>
    private void EndPickDrag(MouseButtonEventArgs? e)
    {
        var (pick, page, moved, scaled, turned) = (_selPick, _selRunPage, _selMoving, _selScaling, _selRotatingC);
        (_selMoving, _selScaling, _selRotatingC) = (false, false, false);
        PagesList.ReleaseMouseCapture();
        var scale = _selScaleXf;
        if (pick == null || page == null || Doc is not { } doc)
        {
            DropPick();
            return;
        }
        var box = pick.BoundsBase;
        var change = Matrix.Identity;
        if (e == null || (moved && _selDx == 0 && _selDy == 0) || (scaled && scale is { ScaleX: 1, ScaleY: 1 }) || (turned && _selRotAngleLive == 0))
        {
            ShowPick(page, _selRunCanvas!, pick);
            return;
        }
        Point at;
        if (scaled && scale != null && pick.Kind == ContentKind.Text && _selHandle.Item1 != 0 && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            DropPick();
            var run = pick.AsRun();
            double wider = Math.Max(1, box.Width * Math.Abs(scale.ScaleX));
            var cuts = (run.Parts is { Count: > 0 } parts ? parts : [new PdfTextRunPart(0, run.Text.Length, run.Style)])
                .Select(p => (Slice(run.Text, p), p.Style)).Where(c => c.Item1.Length > 0).ToList();
            // The text's own frame is found where it stands, and fitted to the text wrapped anew.
            doc.EditBlockParagraphs([run], [new DocumentViewModel.ParagraphLine(run.Text, cuts, cuts.Count > 1)], wider);
            at = new Point(box.X + Math.Min(box.Width, wider) / 2, box.Y + box.Height / 2);
        }
        else
        {
            if (moved) change.Translate(_selDx, _selDy);
            else if (scaled && scale != null) change.ScaleAt(scale.ScaleX, scale.ScaleY, box.X + scale.CenterX, box.Y + scale.CenterY);
            else change.RotateAt(_selRotAngleLive, _selCenter.X, _selCenter.Y);
            DropPick();
            at = doc.TransformContent(pick, change) ? change.Transform(new Point(box.X + box.Width / 2, box.Y + box.Height / 2)) : _selCenter;
        }
        ReselectAt(page, at);
    }

    /// <summary>Picks again, once the page is shown anew, what is drawn at <paramref name="at"/> (where a changed object went).</summary>
    private void ReselectAt(PageViewModel page, Point at)
    {
        (_reselectAt, _reselectPage) = (at, page.Index);
        Dispatcher.InvokeAsync(() =>
        {
            if (_reselectAt is not { } point || Doc is not { } doc || _reselectPage >= doc.Pages.Count) return;
            _reselectAt = null;
            var again = doc.Pages[_reselectPage];
            if (doc.ActiveTool == ToolMode.EditText && _liveTextEdit == null && OverlayOf(again) is { } cvs
                && doc.Renderer.GetContentObjectsAt(again.Index, point, PdfRenderService.PickReachDip / ViewZoom) is { } pick)
                ShowPick(again, cvs, pick);
        }, DispatcherPriority.Background);
    }

    /// <summary>Delete or Backspace: the picked object taken off the page, as one change.</summary>
    private void DeletePick()
    {
        if (_selPick is not { } pick || Doc is not { } doc) return;
        DropPick();
        doc.DeleteContent(pick);
    }

    // ---- typing / การพิมพ์ ----

    /// <summary>A double click on picked text: the box over it opens with the word pressed on selected, to be typed over.</summary>
    private void EditPickWords(PageViewModel page, Canvas cvs, ContentPick pick, MouseButtonEventArgs? e)
    {
        DropPick();
        StartRealTextEdit(page, cvs, pick.AsRun(), false, pick);
        if (e == null || _liveTextEdit is not { } live || live.Box.GetPositionFromPoint(e.GetPosition(live.Box), true) is not { } at) return;
        int back = at.GetTextInRun(LogicalDirection.Backward).Reverse().TakeWhile(char.IsLetterOrDigit).Count();
        int ahead = at.GetTextInRun(LogicalDirection.Forward).TakeWhile(char.IsLetterOrDigit).Count();
        live.Box.Selection.Select(at.GetPositionAtOffset(-back) ?? at, at.GetPositionAtOffset(ahead) ?? at);
    }

    /// <summary>A press on an empty spot: a box opens there to type new text into, in the colour picked.</summary>
    private void StartNewText(PageViewModel page, Canvas cvs, Point pos)
    {
        var style = new PdfTextStyle(DocumentFontCache.ShapingFamily, 12, _penColour ?? Colors.Black, false, false, null, false, false, 0, 0);
        double h = style.SizeBase * 1.25;
        var run = new PdfTextRun(page.Index, "", new Rect(pos.X, pos.Y - h / 2, 0, h), pos.Y + h * 0.3, style, []);
        StartRealTextEdit(page, cvs, run, false);
        (_pendingTextRun, _pendingTextPage) = (run, page);
    }

    /// <summary>A press on the frame of the box over page text starts moving it; the text is written where the box is let go.</summary>
    private void EditorFramePress(object sender, MouseButtonEventArgs e)
    {
        if (_liveTextEdit is not { } live || !OnEditorFrame(live, e)) return;
        // The box keeps its edit while the pointer is held for the drag.
        (_movingText, _suppressEditorCommit) = (true, true);
        _selDownPos = e.GetPosition(live.Canvas);
        _moveGhost = new Rectangle
        {
            Width = live.Box.ActualWidth, Height = live.Box.ActualHeight, Stroke = Brushes.SteelBlue, StrokeThickness = 1 / ViewZoom,
            StrokeDashArray = [4, 2], IsHitTestVisible = false,
        };
        Canvas.SetLeft(_moveGhost, Canvas.GetLeft(live.Box));
        Canvas.SetTop(_moveGhost, Canvas.GetTop(live.Box));
        live.Canvas.Children.Add(_moveGhost);
        live.Box.CaptureMouse();
        e.Handled = true;
    }

    private void EditorFrameMove(object sender, MouseEventArgs e)
    {
        if (_liveTextEdit is not { } live) return;
        if (!_movingText || _moveGhost == null)
        {
            live.Box.Cursor = OnEditorFrame(live, e) ? Cursors.SizeAll : null;
            return;
        }
        var d = e.GetPosition(live.Canvas) - _selDownPos;
        Canvas.SetLeft(_moveGhost, Canvas.GetLeft(live.Box) + d.X);
        Canvas.SetTop(_moveGhost, Canvas.GetTop(live.Box) + d.Y);
    }

    private void EditorFrameRelease(object sender, MouseButtonEventArgs e)
    {
        if (!_movingText || _liveTextEdit is not { } live) return;
        (_movingText, _suppressEditorCommit) = (false, false);
        var d = e.GetPosition(live.Canvas) - _selDownPos;
        (_editMoveDx, _editMoveDy) = (_editMoveDx + d.X, _editMoveDy + d.Y);
        Canvas.SetLeft(live.Box, Canvas.GetLeft(live.Box) + d.X);
        Canvas.SetTop(live.Box, Canvas.GetTop(live.Box) + d.Y);
        live.Canvas.Children.Remove(_moveGhost);
        _moveGhost = null;
        live.Box.ReleaseMouseCapture();
        live.Box.Focus();
        e.Handled = true;
    }

    /// <summary>The pointer taken away mid-drag: the box stays where it was.</summary>
    private void EditorFrameLost(object sender, MouseEventArgs e)
    {
        if (!_movingText || _liveTextEdit is not { } live) return;
        (_movingText, _suppressEditorCommit) = (false, false);
        live.Canvas.Children.Remove(_moveGhost);
        _moveGhost = null;
    }

    /// <summary>Whether the pointer is on the box's frame (a band of 3 screen pixels), not over its text.</summary>
    private bool OnEditorFrame(LiveEdit live, MouseEventArgs e)
    {
        var p = e.GetPosition(live.Box);
        double band = 3 / ViewZoom;
        return p.X < band || p.Y < band || p.X > live.Box.ActualWidth - band || p.Y > live.Box.ActualHeight - band;
    }

    // ---- the pointer over the page / ตัวชี้เหนือหน้า ----

    /// <summary>
    /// What a press would take, outlined under the pointer (from the page's object boxes, read
    /// once; a text's run only after a short rest, as finding it asks PDFium), and the cursor.
    /// </summary>
    private Cursor? HoverContent(PageViewModel page, Canvas cvs, Point pos)
    {
        if (_selPick is { } sel && _selRunPage == page)
        {
            switch (PickGripAt(pos))
            {
                case EditMode.Rotate: ClearHover(); return HandCursors.Rotate(Dpi);
                case EditMode.Resize:
                    ClearHover();
                    var (gx, gy) = _selHandle;
                    return gx == 0 ? Cursors.SizeNS : gy == 0 ? Cursors.SizeWE : gx == gy ? Cursors.SizeNWSE : Cursors.SizeNESW;
            }
            if (PickBoxHas(sel, pos)) { ClearHover(); return Cursors.SizeAll; }
        }
        if ((pos - _selHoverAt).Length * ViewZoom < 1 && _selHoverBox?.Parent == cvs) return Cursors.SizeAll;
        var renderer = page.Owner.Renderer;
        // While the view is drawing a page the boxes are not read (they wait for the renderer), only taken when cached.
        var boxes = renderer.CachedObjectBoxes(page.Index) ?? (renderer.ViewBusy ? null : renderer.ReadObjectBoxes(page.Index));
        var hit = boxes == null ? null : PdfRenderService.TopObjectAt(boxes, pos, PdfRenderService.PickReachDip / ViewZoom);
        _selHoverAt = pos;
        if (hit is not { } h)
        {
            ClearHover();
            return Cursors.IBeam;
        }
        if (h.Kind != ContentKind.Text)
        {
            _hoverRunTimer?.Stop();
            (_hoverRunWant, _hoverRunsFor) = (null, null);
            ShowHover(cvs, h.BoundsDip, h.Kind == ContentKind.Path ? HoverOutline(boxes!, h.ObjIndex) : null);
            return Cursors.SizeAll;
        }
        // The run the text object belongs to is shown after a rest; over the same object it stays.
        if (_hoverRunsFor != boxes || _hoverRunWant?.Item4 != h.ObjIndex)
        {
            ClearHover();
            _hoverRunWant = (cvs, page, pos, h.ObjIndex, boxes!);
            if (_hoverRunTimer == null)
            {
                _hoverRunTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _hoverRunTimer.Tick += (timer, _) =>
                {
                    ((DispatcherTimer)timer!).Stop();
                    if (_hoverRunWant is not { } want || PickDragging) return;
                    var (c, p, at, _, bx) = want;
                    if (p.Owner.Renderer.GetContentObjectsAt(p.Index, at, PdfRenderService.PickReachDip / ViewZoom) is { } run)
                    {
                        ShowHover(c, run.BoundsBase, null);
                        _hoverRunsFor = bx;
                    }
                };
            }
            _hoverRunTimer.Start();
        }
        return Cursors.SizeAll;
    }

    /// <summary>Outlines what the pointer is over: its box, and a path's own line.</summary>
    private void ShowHover(Canvas cvs, Rect box, Geometry? outline)
    {
        double px = 1 / ViewZoom;
        if (_selHoverBox == null || _selHoverBox.Parent != cvs)
        {
            ClearHoverMarks();
            _selHoverBox = new Rectangle { Stroke = new SolidColorBrush(Color.FromArgb(0x99, 0x1E, 0x6F, 0xD9)), StrokeThickness = px, IsHitTestVisible = false };
            _selHoverPath = new Path { Stroke = new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x6F, 0xD9)), StrokeThickness = 2 * px, IsHitTestVisible = false };
            cvs.Children.Add(_selHoverBox);
            cvs.Children.Add(_selHoverPath);
        }
        (_selHoverBox.Width, _selHoverBox.Height) = (Math.Max(1, box.Width), Math.Max(1, box.Height));
        Canvas.SetLeft(_selHoverBox, box.X);
        Canvas.SetTop(_selHoverBox, box.Y);
        _selHoverPath!.Data = outline;
    }

    /// <summary>A path's outline for the hover, made once for the object (and the zoom) it was asked for.</summary>
    private Geometry HoverOutline(PdfRenderService.PageObjectBoxes boxes, int i)
    {
        var key = (boxes, i, boxes.Objects.Filled[i], ViewZoom);
        if (_hoverOutline == null || _hoverOutlineFor != key) (_hoverOutline, _hoverOutlineFor) = (OutlineOf(boxes, i), key);
        return _hoverOutline;
    }

    /// <summary>Takes the hover's marks away and forgets the run it waited for.</summary>
    private void ClearHover()
    {
        _hoverRunTimer?.Stop();
        (_hoverRunWant, _hoverRunsFor) = (null, null);
        ClearHoverMarks();
    }

    private void ClearHoverMarks()
    {
        if (_selHoverBox?.Parent is Canvas a) a.Children.Remove(_selHoverBox);
        if (_selHoverPath?.Parent is Canvas b) b.Children.Remove(_selHoverPath);
        (_selHoverBox, _selHoverPath) = (null, null);
    }

    /// <summary>Path <paramref name="i"/> of a page's object boxes as a figure in base units of the page as shown.</summary>
    private static Geometry OutlineOf(PdfRenderService.PageObjectBoxes boxes, int i)
    {
        var o = boxes.Objects;
        Point Shown(int k) => boxes.Space is { } s ? PdfRenderService.UserToDip(s, o.Pts[k * 2], o.Pts[k * 2 + 1])
            : new Point(o.Pts[k * 2] * 4 / 3.0, (boxes.HeightPt - o.Pts[k * 2 + 1]) * 4 / 3.0);
        var g = new StreamGeometry();
        using (var c = g.Open())
            for (int k = o.PathStart[i]; k < o.PathStart[i + 1]; k++)
                if (k == o.PathStart[i] || (o.PtFlags[k] & 1) != 0) c.BeginFigure(Shown(k), o.Filled[i], false);
                else c.LineTo(Shown(k), true, false);
        g.Freeze();
        return g;
    }

    // ---- the right click / คลิกขวา ----

    /// <summary>
    /// The menu for what is drawn at the point (picked first): text is typed over, recoloured,
    /// restyled or moved to a layer; anything can be deleted. False when nothing is there.
    /// </summary>
    private bool ContentMenu(PageViewModel page, Canvas cvs, Point pos, ContextMenu menu)
    {
        if (Doc is not { } doc || !doc.IsChangeAllowed(AnnotationKind.FreeText)) return false;
        var pick = _selPick is { } sel && _selRunPage == page && PickBoxHas(sel, pos) ? sel
            : doc.Renderer.GetContentObjectsAt(page.Index, pos, PdfRenderService.PickReachDip / ViewZoom);
        if (pick == null) return false;
        if (!ReferenceEquals(pick, _selPick)) ShowPick(page, cvs, pick);
        var centre = new Point(pick.BoundsBase.X + pick.BoundsBase.Width / 2, pick.BoundsBase.Y + pick.BoundsBase.Height / 2);
        void Then(Action change)
        {
            DropPick();
            change();
            ReselectAt(page, centre);
        }
        if (pick.Kind == ContentKind.Text)
        {
            var edit = Mi(SymbolRegular.Edit24, L("ctx.textprops"), () => EditPickWords(page, cvs, pick, null));
            edit.FontWeight = FontWeights.SemiBold;
            menu.Items.Add(edit);
            var painted = PdfRenderService.PaintOfText(doc.WorkingBytesSnapshot, pick)?.Fill;
            var colours = MenuIcon.With(new MenuItem { Header = L("ctx.changecolour") }, SymbolRegular.Fill24);
            foreach (var hex in Palette)
            {
                var colour = ColourOf(hex);
                var item = Mi(hex, () => Then(() => RecolourPick(pick, colour)));
                (item.IsChecked, item.Icon) = (painted == colour, new Rectangle { Width = 14, Height = 14, Fill = new SolidColorBrush(colour), Stroke = Brushes.Gray, StrokeThickness = 0.5 });
                colours.Items.Add(item);
            }
            menu.Items.Add(colours);
            var was = pick.Style;
            bool under = was.Underline || pick.Parts is { Count: > 0 } u && u.All(p => p.Style.Underline);
            bool strike = was.Strike || pick.Parts is { Count: > 0 } s && s.All(p => p.Style.Strike);
            var styles = MenuIcon.With(new MenuItem { Header = L("pc.style") }, SymbolRegular.TextEditStyle24);
            foreach (var (key, restyle, on) in new (string, PdfTextStyle, bool)[]
            {
                ("pc.bold", was with { Bold = !was.Bold }, was.Bold), ("pc.italic", was with { Italic = !was.Italic }, was.Italic),
                ("rb.underline", was with { Underline = !under }, under), ("rb.strike", was with { Strike = !strike }, strike),
                ("pc.larger", was with { SizePt = was.SizePt * 1.2 }, false), ("pc.smaller", was with { SizePt = was.SizePt / 1.2 }, false),
            })
            {
                var item = Mi(L(key), () => Then(() => RestyleBlockLines([pick.AsRun()], pick, was, restyle, true)));
                item.IsChecked = on;
                styles.Items.Add(item);
            }
            menu.Items.Add(styles);
            var layers = new MenuItem { Header = L("ctx.layer") };
            var inLayers = pick.Layers ?? [];
            var none = Mi(L("ctx.nolayer"), () => Then(() => doc.MoveTextToLayer(pick, null, false)));
            none.IsChecked = inLayers.Count == 0;
            layers.Items.Add(none);
            foreach (var name in doc.Layers.Where(r => !r.IsLabel).Select(r => r.Name).Distinct())
            {
                var item = Mi(name, () => Then(() => doc.MoveTextToLayer(pick, name, false)));
                item.IsChecked = inLayers.Contains(name);
                layers.Items.Add(item);
            }
            layers.Items.Add(Mi(L("ctx.newlayer"), () =>
            {
                if (SoldadexDialog.Prompt(L("cl.new"), L("cl.name"), "", false) is { } name && name.Trim().Length > 0)
                    Then(() => doc.MoveTextToLayer(pick, name.Trim(), true));
            }));
            menu.Items.Add(layers);
            menu.Items.Add(new Separator());
        }
        menu.Items.Add(Mi(SymbolRegular.Delete24, L("ctx.delete"), DeletePick, "Del"));
        return true;
    }
}
