using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Field = TorbeNor.Services.FormAuthorService.FormFieldBox;

namespace TorbeNor;

/// <summary>
/// The form tabs and the form's fields on the pages. Filling in: a press on a field (with the
/// pointer tools, on any document with fields) fills it in place - text, date, combo and list in
/// a box over it, a check box or radio button ticked, a button pressed, an unsigned signature
/// field signed - and Tab walks the fields across the pages; form data imported, exported and
/// merged into filled copies. Form design: fields added with a tool, picked, moved, resized,
/// copied, pasted, nudged and deleted, their properties in the properties panel, their place in
/// the page's stack, the tab order clicked in, and leaving the design.
/// </summary>
public partial class MainWindow
{
    private const string FormDataFilter = "XFDF (*.xfdf)|*.xfdf|CSV (*.csv)|*.csv";

    /// <summary>Fills the form from a data file: an XFDF file, or the first row of a CSV file.</summary>
    private void Form_ImportData(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        var open = new OpenFileDialog { Filter = FormDataFilter };
        if (open.ShowDialog(this) != true || ReadFormData(open.FileName) is not { } rows) return;
        FlushEdit();
        var filled = FormService.Fill(doc.WorkingBytesSnapshot, rows.FirstOrDefault() ?? new(), out int count);
        if (count == 0)
        {
            SoldadexDialog.Warn(L("form.data.title"), L("form.data.nomatch"));
            return;
        }
        doc.ReplaceBytes(filled);
        doc.Status = string.Format(L("form.import.done"), count);
    }

    /// <summary>Saves the form's values as XFDF, or as CSV (a row of names, a row of values).</summary>
    private void Form_ExportData(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        FlushEdit();
        var save = new SaveFileDialog { Filter = FormDataFilter, FileName = Path.GetFileNameWithoutExtension(doc.Title) + ".xfdf" };
        if (save.ShowDialog(this) != true) return;
        var values = FormService.ReadValues(doc.WorkingBytesSnapshot);
        try
        {
            File.WriteAllText(save.FileName, FormService.WriteData(values, Path.GetExtension(save.FileName), doc.Title), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("exp.failed"), ex.Message);
            return;
        }
        doc.Status = L("exp.done.title");
        AfterExport.OfferFile(save.FileName);
    }

    /// <summary>
    /// Form data merge: one filled copy of the document for each row of a CSV file (or the one set
    /// of an XFDF file), saved into a chosen folder as "name - 1.pdf", "name - 2.pdf", …
    /// </summary>
    private void Form_CombineData(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.FormDataMerge, this, L("form.combine"))) return;
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        var open = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|XFDF (*.xfdf)|*.xfdf" };
        if (open.ShowDialog(this) != true || ReadFormData(open.FileName) is not { Count: > 0 } rows) return;
        var folder = new OpenFolderDialog { Title = L("form.combine.folder") };
        if (folder.ShowDialog(this) != true) return;
        FlushEdit();
        string stem = Path.GetFileNameWithoutExtension(doc.Title);
        try
        {
            using (RibbonBusy(sender))
            {
                var copies = FormService.Combine(doc.BytesToSave(), rows);
                for (int i = 0; i < copies.Count; i++)
                    DocumentFile.Write(Path.Combine(folder.FolderName, $"{stem} - {i + 1}.pdf"), copies[i]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("exp.failed"), ex.Message);
            return;
        }
        doc.Status = string.Format(L("form.combine.done"), rows.Count);
        AfterExport.OfferFolder(folder.FolderName, rows.Count);
    }

    /// <summary>True when the document has fields to fill; otherwise says it has none.</summary>
    private static bool HasFormFields(DocumentViewModel doc)
    {
        if (FormService.ReadValues(doc.WorkingBytesSnapshot).Count > 0) return true;
        SoldadexDialog.Info(L("form.data.title"), L("form.nofields"));
        return false;
    }

    /// <summary>The rows of a form data file, or null (after saying so) when it cannot be read.</summary>
    private static List<Dictionary<string, string>>? ReadFormData(string path)
    {
        try { return FormService.ReadData(File.ReadAllText(path), Path.GetExtension(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            SoldadexDialog.Error(L("form.data.title"), L("form.data.unreadable"), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sets the order Tab visits the fields of a page in (the picked field's page, else the
    /// current one): each field shows its number, and the fields are clicked in the new order;
    /// Enter keeps it (the fields not clicked follow in their present order), Esc leaves it.
    /// </summary>
    private void FormDesign_TabOrder(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || doc.Pages.Count == 0) return;
        FlushEdit();
        var page = _fieldPage ?? doc.Pages[Math.Clamp(doc.CurrentPage - 1, 0, doc.Pages.Count - 1)];
        if (FormService.TabOrder(doc.WorkingBytesSnapshot, page.Index).Count < 2)
        {
            doc.Status = L("form.order.few");
            return;
        }
        EndFieldDesign();
        (_tabClickPage, _showTabNumbers) = (page.Index, true);
        ShowTabNumbers(page);
        doc.Status = L("form.order.click");
    }

    /// <summary>The picked field's stacking menu (front, forward, backward, back), under the button.</summary>
    private void FormDesign_Arrange(object sender, RoutedEventArgs e)
    {
        if (Doc == null) return;
        if (_fieldPick == null)
        {
            Doc.Status = L("form.pick.first");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        foreach (var item in FieldArrangeItems()) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    /// <summary>Moves the picked form field up or down the page's stack; it stays picked at its new place.</summary>
    private void ArrangeSelectedField(DocumentViewModel.Restack how)
    {
        if (Doc is not { } doc || _fieldPage is not { } page || _fieldPick is not { } pick
            || !doc.ArrangeFormField(page.Index, pick.AnnotIndex, how, out int at)) return;
        _fieldPick = pick with { AnnotIndex = at };
        _reselectFieldIndex = at;
    }

    /// <summary>Leaves form design for filling in: the picked field and the tool let go, tab numbers hidden, the Fill in tab shown.</summary>
    private void LeaveFormDesign_Click(object sender, RoutedEventArgs e)
    {
        FlushEdit();
        EndFieldDesign();
        Ribbon.SelectedItem = FormFillTab;
    }

    /// <summary>Lets go of the picked form field and takes its frame off the page.</summary>
    private void DropFieldPick()
    {
        if (_fieldBox != null) _fieldCanvas?.Children.Remove(_fieldBox);
        if (_fieldGrip != null) _fieldCanvas?.Children.Remove(_fieldGrip);
        bool shown = _fieldPick != null, held = _fieldMoving || _fieldResizing || _fieldDrawing;
        (_fieldBox, _fieldGrip, _fieldCanvas, _fieldPick, _fieldPage, _reselectFieldIndex) = (null, null, null, null, null, null);
        _fieldMoving = _fieldResizing = _fieldDrawing = false;
        // Let go during a drag (a key while the button is down): the pages have the pointer back.
        if (held) PagesList.ReleaseMouseCapture();
        if (shown && _fillBox == null) PropsPanel.ShowAnnotation(_selectedAnn, Doc);
    }

    // ---- the fields on the pages / ช่องฟอร์มบนหน้า ----

    /// <summary>Points in a Base unit (1/96 in): field sizes and nudges are in points.</summary>
    private const double PtPerBase = 0.75;

    /// <summary>The size of the corner that resizes a picked field, in screen pixels.</summary>
    private const double FieldGripPx = 8.0;

    /// <summary>The kind of field the Form design tab's tool adds with the next drag; null for none.</summary>
    private NewFieldKind? _fieldTool;

    /// <summary>A field's box is being drawn with the tool (its frame <see cref="_fieldBox"/>).</summary>
    private bool _fieldDrawing;

    /// <summary>The corner of the picked field's frame that resizes it.</summary>
    private Rectangle? _fieldGrip;

    /// <summary>The fields clicked so far in the tab order being clicked in (their /Annots indexes), and their numbers on the page.</summary>
    private readonly List<int> _tabClicks = [];
    private readonly List<(Canvas Canvas, UIElement Badge)> _tabBadges = [];

    /// <summary>The bytes the fields below were read from, and the fields of each page read so far.</summary>
    private byte[]? _formBytes;
    private readonly Dictionary<int, IReadOnlyList<Field>> _formBoxes = [];

    /// <summary>The Form design tab is in front: a press on the pages picks or adds fields.</summary>
    private bool Designing => ReferenceEquals(Ribbon.SelectedItem, FormDesignTab);

    private static Rect BoxOf(Field f) => new(f.RectBase.X, f.RectBase.Y, f.RectBase.Width, f.RectBase.Height);

    private static (double X, double Y, double Width, double Height) Base(Rect r) => (r.X, r.Y, r.Width, r.Height);

    /// <summary>The page's field widgets, read once for the bytes the document has now.</summary>
    private IReadOnlyList<Field> FieldsOn(PageViewModel page)
    {
        var bytes = page.Owner.WorkingBytesSnapshot;
        if (!ReferenceEquals(bytes, _formBytes))
        {
            _formBytes = bytes;
            _formBoxes.Clear();
        }
        if (!_formBoxes.TryGetValue(page.Index, out var boxes))
            _formBoxes[page.Index] = boxes = FormAuthorService.GetFieldBoxes(bytes, page.Index, page.BaseHeight);
        return boxes;
    }

    /// <summary>The topmost field under a point of the page, not on a comment layer hidden or locked; null when there is none.</summary>
    private Field? FieldAt(PageViewModel page, Point pos) => FieldsOn(page).LastOrDefault(f => BoxOf(f).Contains(pos)
        && !page.Owner.CommentLayers.Any(row => row.Name == f.Layer && (!row.IsVisible || row.IsLocked)));

    /// <summary>
    /// A press on a page before the tools see it: in form design it picks, moves, resizes or adds a
    /// field, or clicks the tab order in; otherwise, with the pointer tools, a press on a field (not
    /// under a comment) fills it. True when the press is taken here.
    /// </summary>
    private bool FieldPress(DocumentViewModel doc, PageViewModel page, Canvas cvs, Point pos, MouseButtonEventArgs e)
    {
        if (PlacingElsewhere()) return false;
        if (_fieldPage != null && _fieldPage.Owner != doc) DropFieldPick();
        if (Designing)
        {
            if (!DesignPress(page, cvs, pos)) return false;
            e.Handled = true;
            return true;
        }
        ClearFillFocus();
        if (How(doc.ActiveTool) != DrawBy.None || doc.ActiveTool == ToolMode.EditText || e.ClickCount > 1
            || FieldAt(page, pos) is not { } field || HitAnnotation(page, pos, out _, true) != null) return false;
        SelectAnnotation(null);
        PressField(page, cvs, field);
        e.Handled = true;
        return true;
    }

    /// <summary>A press in form design; false when it is on no field and no field tool is held (it goes on to the tools).</summary>
    private bool DesignPress(PageViewModel page, Canvas cvs, Point pos)
    {
        if (_tabClickPage is { } orderPage)
        {
            if (orderPage == page.Index && FieldAt(page, pos) is { } clicked) TabClick(page, clicked);
            return true;
        }
        if (_fieldTool != null)
        {
            DropFieldPick();
            (_fieldDrawing, _fieldPage, _fieldCanvas, _fieldDragFrom, _fieldLiveRect) = (true, page, cvs, pos, new Rect(pos, pos));
            _fieldBox = FieldOutline(cvs, _fieldLiveRect);
            PagesList.CaptureMouse();
            return true;
        }
        if (FieldAt(page, pos) is not { } field)
        {
            DropFieldPick();
            return false;
        }
        SelectAnnotation(null);
        PickField(page, cvs, field);
        var box = BoxOf(field);
        double grip = FieldGripPx / ViewZoom;
        _fieldResizing = pos.X >= box.Right - grip && pos.Y >= box.Bottom - grip;
        _fieldMoving = !_fieldResizing;
        _fieldDragFrom = pos;
        PagesList.CaptureMouse();
        return true;
    }

    /// <summary>The pointer moves while a field is drawn, moved or resized: its frame follows. False when none is.</summary>
    private bool FieldDrag(MouseEventArgs e)
    {
        if (!(_fieldDrawing || _fieldMoving || _fieldResizing) || _fieldCanvas is not { } cvs || _fieldBox is not { } frame) return false;
        var pos = e.GetPosition(cvs);
        var was = _fieldPick is { } pick ? BoxOf(pick) : Rect.Empty;
        double dx = pos.X - _fieldDragFrom.X, dy = pos.Y - _fieldDragFrom.Y;
        // A press that barely moves only picks the field.
        if (!_fieldDrawing && _fieldLiveRect == was && Math.Abs(dx) < 3 / ViewZoom && Math.Abs(dy) < 3 / ViewZoom) return true;
        _fieldLiveRect = _fieldDrawing ? new Rect(_fieldDragFrom, pos)
            : _fieldResizing ? new Rect(was.X, was.Y, Math.Max(4, was.Width + dx), Math.Max(4, was.Height + dy))
            : new Rect(was.X + dx, was.Y + dy, was.Width, was.Height);
        PlaceFrame(frame, _fieldGrip, _fieldLiveRect);
        return true;
    }

    /// <summary>
    /// The release after a field was drawn (it is added, of its usual size for a click), moved or
    /// resized (its box is set); false when none was.
    /// </summary>
    private bool FieldDragEnd(MouseButtonEventArgs e)
    {
        if (!(_fieldDrawing || _fieldMoving || _fieldResizing)) return false;
        bool drawing = _fieldDrawing;
        _fieldDrawing = _fieldMoving = _fieldResizing = false;
        PagesList.ReleaseMouseCapture();
        e.Handled = true;
        if (_fieldPage is not { } page) return true;
        var doc = page.Owner;
        var bytes = doc.WorkingBytesSnapshot;
        if (drawing && _fieldTool is { } kind)
        {
            var box = _fieldLiveRect.Width < 6 && _fieldLiveRect.Height < 6 ? new Rect(_fieldDragFrom, UsualSize(kind)) : _fieldLiveRect;
            DropFieldPick();
            SetFieldTool(null);
            var added = FormAuthorService.AddField(bytes, page.Index, Base(box), page.BaseHeight, kind, "");
            if (ReferenceEquals(added, bytes)) return true;
            doc.ReplaceBytes(added);
            // The new widget is the page's last annotation.
            if (FieldsOn(page) is { Count: > 0 } fields) RepickField(page, fields[^1].AnnotIndex);
        }
        else if (_fieldPick is { } pick && _fieldLiveRect != BoxOf(pick))
        {
            doc.ReplaceBytes(FormAuthorService.SetFieldRect(bytes, page.Index, pick.AnnotIndex, Base(_fieldLiveRect), page.BaseHeight));
            RepickField(page, pick.AnnotIndex);
        }
        return true;
    }

    /// <summary>The pointer was taken away while a field was drawn or dragged: the drawing is dropped, a dragged field stays where it was.</summary>
    private void FieldDragLost()
    {
        if (!(_fieldDrawing || _fieldMoving || _fieldResizing)) return;
        bool drawing = _fieldDrawing;
        _fieldDrawing = _fieldMoving = _fieldResizing = false;
        if (drawing) DropFieldPick();
        else if (_fieldPick is { } pick && _fieldBox != null) PlaceFrame(_fieldBox, _fieldGrip, _fieldLiveRect = BoxOf(pick));
    }

    /// <summary>The box a field of that kind gets when the tool is clicked rather than dragged (Base units).</summary>
    private static Size UsualSize(NewFieldKind kind) => kind switch
    {
        NewFieldKind.CheckBox or NewFieldKind.RadioButton => new Size(16, 16),
        NewFieldKind.ListBox => new Size(160, 64),
        NewFieldKind.PushButton => new Size(100, 28),
        NewFieldKind.Image => new Size(80, 80),
        NewFieldKind.Signature => new Size(200, 60),
        _ => new Size(160, 24),
    };

    /// <summary>A dashed frame round a field's box on the page.</summary>
    private Rectangle FieldOutline(Canvas cvs, Rect box, double thickness = 1)
    {
        var frame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9)), StrokeThickness = thickness / ViewZoom,
            StrokeDashArray = [4, 2], IsHitTestVisible = false,
        };
        cvs.Children.Add(frame);
        PlaceFrame(frame, null, box);
        return frame;
    }

    private static void PlaceFrame(FrameworkElement frame, FrameworkElement? grip, Rect box)
    {
        Canvas.SetLeft(frame, box.X);
        Canvas.SetTop(frame, box.Y);
        (frame.Width, frame.Height) = (Math.Max(1, box.Width), Math.Max(1, box.Height));
        if (grip == null) return;
        Canvas.SetLeft(grip, box.Right - grip.Width);
        Canvas.SetTop(grip, box.Bottom - grip.Height);
    }

    /// <summary>Picks a field in form design: its frame with the resizing corner, and its properties in the panel.</summary>
    private void PickField(PageViewModel page, Canvas cvs, Field field)
    {
        PropsPanel.KeepField();
        if (_fieldBox != null) _fieldCanvas?.Children.Remove(_fieldBox);
        if (_fieldGrip != null) _fieldCanvas?.Children.Remove(_fieldGrip);
        (_fieldPick, _fieldPage, _fieldCanvas, _reselectFieldIndex, _lastFieldPageIndex, _fieldLiveRect)
            = (field, page, cvs, field.AnnotIndex, page.Index, BoxOf(field));
        double px = 1 / ViewZoom;
        _fieldGrip = new Rectangle
        {
            Width = FieldGripPx * px, Height = FieldGripPx * px, Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9)), StrokeThickness = px, IsHitTestVisible = false,
        };
        _fieldBox = FieldOutline(cvs, _fieldLiveRect);
        cvs.Children.Add(_fieldGrip);
        PlaceFrame(_fieldBox, _fieldGrip, _fieldLiveRect);
        PropsPanel.ShowField(field, FieldPropsChanged);
    }

    /// <summary>After a change of the page's fields, the field at that /Annots index is picked again as it now is.</summary>
    private void RepickField(PageViewModel page, int annotIndex)
    {
        _reselectFieldIndex = annotIndex;
        if (FieldsOn(page).FirstOrDefault(f => f.AnnotIndex == _reselectFieldIndex) is { } field && OverlayOf(page) is { } cvs)
            PickField(page, cvs, field);
        else DropFieldPick();
    }

    /// <summary>A field tool of the Form design tab taken up, or put down when pressed again.</summary>
    private void FormDesign_AddField(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton { Tag: NewFieldKind kind } toggle) return;
        if (Doc is not { } doc)
        {
            toggle.IsChecked = false;
            return;
        }
        FlushEdit();
        SetFieldTool(toggle.IsChecked == true ? kind : null);
        if (_fieldTool != null) doc.Status = L("form.tool.place");
    }

    /// <summary>The field tool held (null for none): its toggle alone stays pressed.</summary>
    private void SetFieldTool(NewFieldKind? kind)
    {
        if (kind != null)
        {
            DropFieldPick();
            EndTabClicks();
        }
        _fieldTool = kind;
        foreach (var (button, _) in _clicks)
            if (button is ToggleButton { Tag: NewFieldKind tool } toggle) toggle.IsChecked = tool == kind;
    }

    /// <summary>Form design is left (another tab, another document): the pick, the tool and the tab order being clicked let go.</summary>
    private void EndFieldDesign()
    {
        DropFieldPick();
        SetFieldTool(null);
        EndTabClicks();
    }

    /// <summary>Another document comes to the front: a field being filled is kept, and what was focused or picked let go.</summary>
    private void EndFormWork()
    {
        KeepFill();
        ClearFillFocus();
        EndFieldDesign();
    }

    // ---- keys / คีย์ ----

    /// <summary>
    /// The form's keys in the main window: in form design those of the picked field, the tool and
    /// the tab order being clicked; in filling in Space or Enter on the focused button, Esc, and
    /// Tab across the fields. False when the key is not one of them.
    /// </summary>
    private bool FormKey(DocumentViewModel doc, Key key, ModifierKeys mods)
    {
        bool none = mods == ModifierKeys.None, shift = mods == ModifierKeys.Shift, ctrl = mods == ModifierKeys.Control;
        if (Designing) return DesignKey(doc, key, none, shift, ctrl);
        if (_fillFocus is var (focusPage, focused) && focusPage < doc.Pages.Count)
        {
            if (none && key is Key.Space or Key.Enter)
            {
                PressField(doc.Pages[focusPage], OverlayOf(doc.Pages[focusPage]), focused);
                return true;
            }
            if (none && key == Key.Escape)
            {
                ClearFillFocus();
                return true;
            }
        }
        return key == Key.Tab && (none || shift) && _selectedAnn == null
            && (_fillFocus != null || ReferenceEquals(Ribbon.SelectedItem, FormFillTab)) && StepField(doc, shift);
    }

    /// <summary>Keys in form design: copy, cut, paste, duplicate, delete, nudge (1 pt, Shift 10 pt) and let go of the picked field.</summary>
    private bool DesignKey(DocumentViewModel doc, Key key, bool none, bool shift, bool ctrl)
    {
        if (_tabClickPage != null && none && key is Key.Enter or Key.Escape)
        {
            FinishTabClicks(key == Key.Enter);
            return true;
        }
        if (_fieldTool != null && none && key == Key.Escape)
        {
            SetFieldTool(null);
            DropFieldPick();
            return true;
        }
        if (ctrl && key == Key.V && _fieldClipboard is { } clip)
        {
            PasteFieldNear(doc, clip);
            return true;
        }
        if (_fieldPick is not { } pick || _fieldPage is not { } page) return false;
        var bytes = doc.WorkingBytesSnapshot;
        switch (key)
        {
            case Key.C or Key.X when ctrl:
                _fieldClipboard = FormAuthorService.CopyField(bytes, page.Index, pick.AnnotIndex, page.BaseHeight);
                if (key == Key.X) DeletePickedField(doc);
                return true;
            case Key.D when ctrl:
                if (FormAuthorService.CopyField(bytes, page.Index, pick.AnnotIndex, page.BaseHeight) is { } copy) PasteFieldNear(doc, copy);
                return true;
            case Key.Delete or Key.Back when none:
                DeletePickedField(doc);
                return true;
            case Key.Left or Key.Right or Key.Up or Key.Down when none || shift:
                double step = (shift ? 10 : 1) / PtPerBase;
                var box = BoxOf(pick);
                box.Offset(key == Key.Left ? -step : key == Key.Right ? step : 0, key == Key.Up ? -step : key == Key.Down ? step : 0);
                doc.ReplaceBytes(FormAuthorService.SetFieldRect(bytes, page.Index, pick.AnnotIndex, Base(box), page.BaseHeight));
                RepickField(page, pick.AnnotIndex);
                return true;
            case Key.Escape when none:
                DropFieldPick();
                return true;
        }
        return false;
    }

    /// <summary>
    /// A copied field added again a step below and right of the field last picked, on its page
    /// (<see cref="_lastFieldPageIndex"/>), and picked.
    /// </summary>
    private void PasteFieldNear(DocumentViewModel doc, FormAuthorService.FieldTemplate template)
    {
        if (doc.Pages.Count == 0) return;
        var page = doc.Pages[Math.Clamp(_lastFieldPageIndex, 0, doc.Pages.Count - 1)];
        var at = new Rect(_fieldLiveRect.X + 10, _fieldLiveRect.Y + 10, template.WidthBase, template.HeightBase);
        var bytes = doc.WorkingBytesSnapshot;
        var pasted = FormAuthorService.PasteField(bytes, page.Index, Base(at), page.BaseHeight, template);
        if (ReferenceEquals(pasted, bytes)) return;
        doc.ReplaceBytes(pasted);
        if (FieldsOn(page) is { Count: > 0 } fields) RepickField(page, fields[^1].AnnotIndex);
    }

    private void DeletePickedField(DocumentViewModel doc)
    {
        if (_fieldPick is not { } pick || _fieldPage is not { } page) return;
        DropFieldPick();
        doc.ReplaceBytes(FormAuthorService.DeleteField(doc.WorkingBytesSnapshot, page.Index, pick.AnnotIndex));
    }

    // ---- the tab order clicked in / ลำดับ Tab แบบคลิก ----

    /// <summary>A field clicked in the tab order being set; with the last field clicked the order is kept.</summary>
    private void TabClick(PageViewModel page, Field field)
    {
        if (_tabClicks.Contains(field.AnnotIndex)) return;
        _tabClicks.Add(field.AnnotIndex);
        if (_tabClicks.Count >= FormService.TabOrder(page.Owner.WorkingBytesSnapshot, page.Index).Count) FinishTabClicks(true);
        else ShowTabNumbers(page);
    }

    /// <summary>Each field of the page numbered: those clicked with their new number, the others with their present one, dimmed.</summary>
    private void ShowTabNumbers(PageViewModel page)
    {
        foreach (var (canvas, badge) in _tabBadges) canvas.Children.Remove(badge);
        _tabBadges.Clear();
        if (!_showTabNumbers || OverlayOf(page) is not { } cvs) return;
        var boxes = FieldsOn(page);
        var order = FormService.TabOrder(page.Owner.WorkingBytesSnapshot, page.Index);
        for (int i = 0; i < order.Count; i++)
        {
            if (boxes.FirstOrDefault(f => f.AnnotIndex == order[i].AnnotIndex) is not { } field) continue;
            int clicked = _tabClicks.IndexOf(field.AnnotIndex);
            var badge = new Border
            {
                Background = new SolidColorBrush(clicked >= 0 ? Color.FromRgb(0x1E, 0x6F, 0xD9) : Color.FromRgb(0x8C, 0x8C, 0x99)),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(3, 0, 3, 0), IsHitTestVisible = false,
                Child = new TextBlock { Text = ((clicked >= 0 ? clicked : i) + 1).ToString(CultureInfo.CurrentCulture), Foreground = Brushes.White, FontSize = 10 / ViewZoom },
            };
            Canvas.SetLeft(badge, field.RectBase.X);
            Canvas.SetTop(badge, field.RectBase.Y);
            cvs.Children.Add(badge);
            _tabBadges.Add((cvs, badge));
        }
    }

    /// <summary>Ends the tab order being clicked in: kept (Enter, or every field clicked), or left as it was.</summary>
    private void FinishTabClicks(bool keep)
    {
        if (_tabClickPage is { } pageIndex && keep && _tabClicks.Count > 0 && Doc is { } doc && pageIndex < doc.Pages.Count)
        {
            var bytes = doc.WorkingBytesSnapshot;
            var present = FormService.TabOrder(bytes, pageIndex).Select(f => f.AnnotIndex);
            doc.ReplaceBytes(FormService.SetTabOrder(bytes, pageIndex, [.. _tabClicks, .. present.Except(_tabClicks)]));
            doc.Status = L("form.order.done");
        }
        EndTabClicks();
    }

    private void EndTabClicks()
    {
        (_tabClickPage, _showTabNumbers) = (null, false);
        _tabClicks.Clear();
        foreach (var (canvas, badge) in _tabBadges) canvas.Children.Remove(badge);
        _tabBadges.Clear();
    }

    // ---- filling in / การกรอก ----

    /// <summary>
    /// A field pressed (clicked, or Space/Enter on it): a check box turns over, a radio button is
    /// chosen, a push button does what it does, an unsigned signature field is signed into, and a
    /// field that takes text is opened for typing.
    /// </summary>
    private void PressField(PageViewModel page, Canvas? cvs, Field field)
    {
        var doc = page.Owner;
        var bytes = doc.WorkingBytesSnapshot;
        int at = field.AnnotIndex;
        _fillFocus = (page.Index, field);
        if (FormAuthorService.IsTypable(field.Kind))
        {
            if (cvs != null) OpenFill(page, cvs, field);
            return;
        }
        if (cvs != null) ShowFillFocus(cvs, field);
        switch (field.Kind)
        {
            case NewFieldKind.CheckBox:
                doc.ReplaceBytes(FormAuthorService.SetButtonState(bytes, page.Index, at, !FormAuthorService.IsButtonOn(bytes, page.Index, at)));
                break;
            case NewFieldKind.RadioButton when !FormAuthorService.IsButtonOn(bytes, page.Index, at):
                doc.ReplaceBytes(FormAuthorService.SetButtonState(bytes, page.Index, at, true));
                break;
            case NewFieldKind.PushButton or NewFieldKind.Image:
                var action = FormAuthorService.PushButtonAction(bytes, page.Index, at);
                // Resetting the form empties every field: text, choices and buttons alike.
                if (action == FormAuthorService.ButtonAction.ResetForm)
                    doc.ReplaceBytes(FormService.Fill(bytes, FormService.ReadValues(bytes).Select(v => v.Name).Distinct().ToDictionary(n => n, _ => ""), out _));
                else if (action == FormAuthorService.ButtonAction.Other) doc.Status = L("form.btn.script");
                break;
            case NewFieldKind.Signature when FormAuthorService.IsUnsignedSignatureField(bytes, page.Index, at):
                _signFromField = (page.Index, at, BoxOf(field));
                try { StartSigning(); }
                finally { _signFromField = null; }
                break;
        }
    }

    /// <summary>
    /// Signing that started on an unsigned signature field, with a visible signature: it goes into
    /// that field's box at once, with no drag. False when signing did not start there.
    /// </summary>
    private bool SignIntoField(X509Certificate2 cert)
    {
        if (_signFromField is not (var pageIndex, _, var box) || _pendingSignInfo is not { Visible: { } placement } info) return false;
        (_pendingSignCert, _pendingSignInfo) = (null, null);
        FinishSigning(cert, info with { Visible = placement with { PageIndex = pageIndex, X = box.X, Y = box.Y, Width = box.Width, Height = box.Height } });
        return true;
    }

    /// <summary>The ring round the field Tab has reached (a button; a field that takes text shows its box instead).</summary>
    private void ShowFillFocus(Canvas cvs, Field field)
    {
        (_fillFocusRing?.Parent as Canvas)?.Children.Remove(_fillFocusRing);
        var box = BoxOf(field);
        box.Inflate(2 / ViewZoom, 2 / ViewZoom);
        _fillFocusRing = FieldOutline(cvs, box, 2);
    }

    private void ClearFillFocus()
    {
        (_fillFocusRing?.Parent as Canvas)?.Children.Remove(_fillFocusRing);
        (_fillFocusRing, _fillFocus) = (null, null);
    }

    /// <summary>
    /// Tab (Shift+Tab back): the next field in the page's tab order, then on the next page with
    /// fields, round to the first; the field is brought into view and focused. False when the
    /// document has no fields.
    /// </summary>
    private bool StepField(DocumentViewModel doc, bool back)
    {
        var bytes = doc.WorkingBytesSnapshot;
        var withFields = FormAuthorService.PagesWithFields(bytes, doc.Pages.Count);
        if (!withFields.Contains(true)) return false;
        int pageIndex = Math.Clamp(_fillFocus?.Item1 ?? doc.CurrentPage - 1, 0, doc.Pages.Count - 1);
        List<Field> Ordered(int p) => FormService.TabOrder(bytes, p)
            .Select(t => FieldsOn(doc.Pages[p]).FirstOrDefault(f => f.AnnotIndex == t.AnnotIndex)).OfType<Field>().ToList();
        var order = Ordered(pageIndex);
        int at = _fillFocus is var (_, focused) ? order.FindIndex(f => f.AnnotIndex == focused.AnnotIndex) : (back ? order.Count : -1);
        for (int turn = 0; turn <= doc.Pages.Count; turn++)
        {
            at += back ? -1 : 1;
            if (at >= 0 && at < order.Count)
            {
                FocusField(doc.Pages[pageIndex], order[at]);
                return true;
            }
            do pageIndex = (pageIndex + (back ? doc.Pages.Count - 1 : 1)) % doc.Pages.Count;
            while (!withFields[pageIndex]);
            order = Ordered(pageIndex);
            at = back ? order.Count : -1;
        }
        return false;
    }

    /// <summary>A field brought into view and given the focus: its box opened for typing, or its ring shown.</summary>
    private void FocusField(PageViewModel page, Field field)
    {
        ClearFillFocus();
        _fillFocus = (page.Index, field);
        ScrollToBox(page.Index, field.RectBase.X, field.RectBase.Y, field.RectBase.Width, field.RectBase.Height, 20, scrollOnly: true);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (_fillFocus is not (_, var focused) || !ReferenceEquals(focused, field) || OverlayOf(page) is not { } cvs) return;
            if (FormAuthorService.IsTypable(field.Kind)) OpenFill(page, cvs, field);
            else ShowFillFocus(cvs, field);
        });
    }

    /// <summary>
    /// Opens a field for typing in place: a box over it in the field's face and size (an
    /// auto-sized one shrinks its text to fit as it is typed) - text of one or several lines, a
    /// date, a combo box or a list. The properties panel shows the field meanwhile.
    /// </summary>
    private void OpenFill(PageViewModel page, Canvas cvs, Field field)
    {
        KeepFill();
        ClearFillFocus();
        _fillFocus = (page.Index, field);
        string value = FormService.ValueAt(page.Owner.WorkingBytesSnapshot, page.Index, field.AnnotIndex);
        var box = BoxOf(field);
        _fillAuto = field.AutoSize;
        _fillSizeAtStart = _fillSizePt = _fillAuto ? Math.Clamp(box.Height * PtPerBase * 0.7, 4, 12) : field.FontSizePt;
        Control control = field.Kind switch
        {
            NewFieldKind.Date => new DatePicker
            {
                SelectedDate = DateTime.TryParseExact(value, DateFieldFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            },
            NewFieldKind.ComboBox => new ComboBox
            {
                ItemsSource = field.Options, IsEditable = field.EditableChoice, Text = value,
                SelectedItem = field.Options.Contains(value) ? value : null,
            },
            NewFieldKind.ListBox => new ListBox { ItemsSource = field.Options, SelectedItem = field.Options.Contains(value) ? value : null },
            _ => new TextBox
            {
                Text = value, AcceptsReturn = field.Multiline, TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalContentAlignment = field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center,
            },
        };
        control.FontFamily = new FontFamily(field.FontFamily.Length > 0 ? field.FontFamily : FieldFace);
        control.FontSize = _fillSizePt / PtPerBase;
        // The text keeps inside the field's border, as the viewer draws it.
        control.Padding = new Thickness(Math.Max(1, field.BorderPt / PtPerBase));
        PlaceFrame(control, null, box);
        control.PreviewKeyDown += Fill_Key;
        // Moving into the properties panel (to set the field's face or size) keeps the box open.
        control.IsKeyboardFocusWithinChanged += (_, e) =>
        {
            if (e.NewValue is false)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    if (ReferenceEquals(_fillBox, control) && !control.IsKeyboardFocusWithin
                        && !IsInside(Keyboard.FocusedElement as DependencyObject, PropsPanel)) KeepFill();
                });
        };
        switch (control)
        {
            case TextBox text:
                text.TextChanged += (_, _) => FitFill(text);
                break;
            case ComboBox { IsEditable: false } combo:
                combo.SelectionChanged += (_, _) => KeepFillLater(combo);
                break;
            case ListBox list:
                list.PreviewMouseLeftButtonUp += (_, _) => KeepFillLater(list);
                break;
            case DatePicker picker:
                picker.SelectedDateChanged += (_, _) => { if (!picker.IsKeyboardFocusWithin || picker.IsDropDownOpen) KeepFillLater(picker); };
                break;
        }
        cvs.Children.Add(control);
        (_fillBox, _fillField, _fillPageIndex) = (control, field, page.Index);
        PropsPanel.ShowField(field, FieldPropsChanged);
        _fillPropsOffered = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (!ReferenceEquals(_fillBox, control)) return;
            Keyboard.Focus(control);
            if (control is TextBox text) text.SelectAll();
            else if (control is ComboBox { IsEditable: false } combo) combo.IsDropDownOpen = true;
            FitFill(control as TextBox);
        });
    }

    /// <summary>An auto-sized field of one line: its text as large as its box started, and smaller when it would not fit.</summary>
    private void FitFill(TextBox? box)
    {
        if (box == null || !_fillAuto || box.AcceptsReturn || box.ActualWidth <= 0) return;
        var face = new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch);
        double room = box.ActualWidth - box.Padding.Left - box.Padding.Right - 6, size = _fillSizeAtStart;
        while (size > 4 && new FormattedText(box.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size / PtPerBase,
                   Brushes.Black, VisualTreeHelper.GetDpi(box).PixelsPerDip).WidthIncludingTrailingWhitespace > room)
            size -= 0.5;
        _fillSizePt = size;
        box.FontSize = size / PtPerBase;
    }

    /// <summary>Enter keeps what was typed (Ctrl+Enter in several lines), Esc leaves it, Tab and Shift+Tab keep it and go on.</summary>
    private void Fill_Key(object sender, KeyEventArgs e)
    {
        if (!ReferenceEquals(sender, _fillBox)) return;
        var mods = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.Escape:
                CloseFill();
                break;
            case Key.Enter when sender is not ComboBox { IsDropDownOpen: true }
                                && (sender is not TextBox { AcceptsReturn: true } || mods == ModifierKeys.Control):
                KeepFill();
                break;
            case Key.Tab when mods is ModifierKeys.None or ModifierKeys.Shift:
                KeepFill();
                if (Doc is { } doc) StepField(doc, mods == ModifierKeys.Shift);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Keeps the box's value once the event that asked for it has run, if the box is still open.</summary>
    private void KeepFillLater(Control box) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => { if (ReferenceEquals(_fillBox, box)) KeepFill(); });

    /// <summary>Form edits under way are kept: what the properties panel has for a field, and the box being filled.</summary>
    private void KeepFormEdits()
    {
        PropsPanel.KeepField();
        if (_fillBox != null) KeepFill();
    }

    /// <summary>Closes the box being filled and puts what it holds into the field (one undoable change), when it changed.</summary>
    private void KeepFill()
    {
        if (_fillPropsOffered) PropsPanel.KeepField();
        if (_fillBox is not { Parent: Canvas { DataContext: PageViewModel page } } box || _fillField is not { } field)
        {
            CloseFill();
            return;
        }
        string value = box switch
        {
            TextBox text => text.Text,
            // A date typed and not yet taken by the picker counts as well as one picked.
            DatePicker picker => (DateTime.TryParse((picker.Template?.FindName("PART_TextBox", picker) as TextBox)?.Text ?? picker.Text,
                    CultureInfo.CurrentCulture, DateTimeStyles.None, out var typed) ? typed : picker.SelectedDate)
                ?.ToString(DateFieldFormat, CultureInfo.InvariantCulture) ?? "",
            ComboBox { IsEditable: true } combo => combo.Text,
            Selector choice => choice.SelectedItem as string ?? "",
            _ => "",
        };
        int pageIndex = _fillPageIndex;
        CloseFill();
        var doc = page.Owner;
        var bytes = doc.WorkingBytesSnapshot;
        if (value != FormService.ValueAt(bytes, pageIndex, field.AnnotIndex))
            doc.ReplaceBytes(FormService.SetValue(bytes, pageIndex, field.AnnotIndex, value));
    }

    /// <summary>Takes the box being filled off the page, leaving the field as it was; the properties panel goes back to the comments.</summary>
    private void CloseFill()
    {
        if (_fillBox is not { } box) return;
        (_fillBox, _fillField) = (null, null);
        bool hadFocus = box.IsKeyboardFocusWithin;
        (box.Parent as Canvas)?.Children.Remove(box);
        if (hadFocus) Keyboard.Focus(PagesList);
        if (!_fillPropsOffered) return;
        _fillPropsOffered = false;
        if (_fieldPick is { } pick) PropsPanel.ShowField(pick, FieldPropsChanged);
        else PropsPanel.ShowAnnotation(_selectedAnn, Doc);
    }

    // ---- properties / คุณสมบัติ ----

    /// <summary>
    /// The properties panel changed the field it shows (the one being filled, else the one picked):
    /// name, tooltip, required and options through UpdateField, the size through SetFieldTextStyle,
    /// and the face after a pause (a list of faces is stepped through quickly).
    /// </summary>
    private void FieldPropsChanged(PropertiesPanel.FieldProps props)
    {
        var (page, field) = _fillBox is { Parent: Canvas { DataContext: PageViewModel filling } } && _fillField != null
            ? (filling, _fillField) : (_fieldPage, _fieldPick);
        if (page == null || field == null) return;
        var doc = page.Owner;
        var bytes = doc.WorkingBytesSnapshot;
        int at = field.AnnotIndex;
        var options = field.Kind is NewFieldKind.ComboBox or NewFieldKind.ListBox ? props.Options : null;
        if (props.Name != field.Name || props.Tooltip != field.Tooltip || props.Required != field.Required
            || (options != null && !options.SequenceEqual(field.Options)))
            bytes = FormAuthorService.UpdateField(bytes, page.Index, at, props.Name, props.Required, 0, options, tooltip: props.Tooltip);
        if (props.SizePt > 0 && (field.AutoSize || Math.Abs(props.SizePt - field.FontSizePt) > 0.06))
        {
            bytes = FormAuthorService.SetFieldTextStyle(bytes, page.Index, at, "", props.SizePt);
            if (_fillBox != null)
            {
                (_fillSizePt, _fillAuto) = (props.SizePt, false);
                _fillBox.FontSize = props.SizePt / PtPerBase;
            }
        }
        if (props.Family.Length > 0 && props.Family != field.FontFamily)
        {
            _styleTarget = (page.Index, at, props.Family);
            if (_styleDebounce == null)
            {
                _styleDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
                _styleDebounce.Tick += (_, _) => ApplyFieldFace();
            }
            _styleDebounce.Stop();
            _styleDebounce.Start();
            if (_fillBox != null) _fillBox.FontFamily = new FontFamily(props.Family);
        }
        // A face alone waits for the pause; read again now, the field would show its old face.
        if (ReferenceEquals(bytes, doc.WorkingBytesSnapshot)) return;
        doc.ReplaceBytes(bytes);
        ShowFieldAgain(page, at);
    }

    /// <summary>The face chosen in the properties panel, set on the field once the choosing has paused.</summary>
    private void ApplyFieldFace()
    {
        _styleDebounce?.Stop();
        if (_styleTarget is not var (pageIndex, at, family) || Doc is not { } doc || pageIndex >= doc.Pages.Count) return;
        _styleTarget = null;
        doc.ReplaceBytes(FormAuthorService.SetFieldTextStyle(doc.WorkingBytesSnapshot, pageIndex, at, family, 0));
        ShowFieldAgain(doc.Pages[pageIndex], at);
    }

    /// <summary>The field shown, being filled or picked, read again after a change.</summary>
    private void ShowFieldAgain(PageViewModel page, int annotIndex)
    {
        if (_fillBox != null && _fillField?.AnnotIndex == annotIndex && _fillPageIndex == page.Index)
        {
            if (FieldsOn(page).FirstOrDefault(f => f.AnnotIndex == annotIndex) is { } fresh)
            {
                _fillField = fresh;
                PropsPanel.ShowField(fresh, FieldPropsChanged);
            }
        }
        else if (_fieldPage == page && _fieldPick?.AnnotIndex == annotIndex)
        {
            // Picked again as it now is: the panel's values are those of the field changed, not a change to make again.
            _fieldPick = FieldsOn(page).FirstOrDefault(f => f.AnnotIndex == annotIndex) ?? _fieldPick;
            RepickField(page, annotIndex);
        }
    }
}
