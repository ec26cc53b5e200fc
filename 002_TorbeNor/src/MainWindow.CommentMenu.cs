using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TorbeNor;

/// <summary>
/// What the page's right-click menu and the Comment tab do to comments: properties, colour,
/// shape, copy, cut and paste, stacking, layers, alignment, replies, a note's words, pictures;
/// the page's own items; the selected text copied or exported.
/// </summary>
public partial class MainWindow
{
    /// <summary>The colours the menus and the Comment tab offer (#RRGGBB).</summary>
    internal static readonly string[] Palette =
        ["#FFEB3B", "#8BC34A", "#4FC3F7", "#F48FB1", "#FF0000", "#FF9800", "#1E6FD9", "#8E5CB8", "#000000", "#FFFFFF"];

    private static Color ColourOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>A menu row for one colour: a swatch and its code; picking it is one change.</summary>
    private MenuItem ColourItem(string hex, Action<Color> set)
    {
        var item = new MenuItem
        {
            Header = hex,
            Icon = new Rectangle { Width = 14, Height = 14, Fill = new SolidColorBrush(ColourOf(hex)), Stroke = Brushes.Gray, StrokeThickness = 0.5 },
        };
        item.Click += (_, _) =>
        {
            if (Doc is not { } doc) return;
            FlushEdit();
            doc.PushUndo();
            set(ColourOf(hex));
            doc.MarkDirty();
        };
        return item;
    }

    /// <summary>
    /// Fills the Comment tab's swatches (a pick colours new comments and the selected ones) and
    /// gives the highlight drop-down its three ways to highlight.
    /// </summary>
    private void FillCommentTab()
    {
        foreach (var hex in Palette)
        {
            var swatch = new Button { Width = 22, Height = 22, Margin = new Thickness(1), Background = new SolidColorBrush(ColourOf(hex)), ToolTip = hex };
            swatch.Click += (_, _) => UsePenColour(ColourOf(hex));
            SwatchGrid.Children.Add(swatch);
        }
        SwatchGrid.Rows = 2;
        var ways = new ContextMenu { PlacementTarget = HlDropToggle, Placement = PlacementMode.Bottom };
        foreach (var (key, handler) in new (string, RoutedEventHandler)[] { ("rb.highlight", HlText_Click), ("hl.area", HlArea_Click), ("ctx.hlfree", HlFree_Click) })
        {
            var item = new MenuItem { Header = L(key) };
            item.Click += handler;
            ways.Items.Add(item);
        }
        ways.Closed += (_, _) => HlDropToggle.IsChecked = false;
        HlDropToggle.Checked += (_, _) => ways.IsOpen = true;
    }

    /// <summary>New comments take the colour, and the selected comments change to it, as one change.</summary>
    private void UsePenColour(Color colour)
    {
        _penColour = colour;
        var group = SelectedGroup().Where(x => !x.A.IsLocked).Select(x => x.A).ToList();
        if (Doc is not { } doc || group.Count == 0) return;
        FlushEdit();
        doc.PushUndo();
        foreach (var a in group)
            if (a.Kind == AnnotationKind.FreeText) a.BorderColor = colour; else a.Color = colour;
        doc.MarkDirty();
    }

    /// <summary>Any colour, from the colour picker.</summary>
    private void MoreColours_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ColorPickerDialog(_penColour ?? _selectedAnn?.Color ?? Colors.Red) { Owner = this };
        if (dlg.ShowDialog() == true) UsePenColour(dlg.SelectedColor);
    }

    // ---- properties and shape / คุณสมบัติและรูปทรง ----

    /// <summary>Shows the comment's properties in the side panel, opening it.</summary>
    private void OpenAnnotationProperties(PageViewModel page, Annotation hit)
    {
        SelectKeepingGroup(hit, page);
        PropsPanel.ShowAnnotation(hit, Doc);
        PropsPanel.Visibility = Visibility.Visible;
        PropsPanelBtn.IsChecked = true;
    }

    /// <summary>Turns a shape into another of the same place: box and line swap through the box's diagonal; a polygon is a cloud with straight sides.</summary>
    private void ConvertShape(PageViewModel page, Annotation hit, AnnotationKind kind, bool polygon)
    {
        if (Doc is not { } doc) return;
        if (hit.IsLocked) { doc.Status = L("ann.locked"); return; }
        FlushEdit();
        doc.PushUndo();
        bool wasBox = hit.IsBox, toBox = kind is not (AnnotationKind.Line or AnnotationKind.Arrow);
        if (wasBox && !toBox)
        {
            var box = AlignTool.Bounds(hit);
            (hit.X, hit.Y, hit.X2, hit.Y2, hit.Rotation) = (box.Left, box.Top, box.Right, box.Bottom, 0);
            hit.Bends = [];
            hit.CloudPoints = [];
        }
        else if (!wasBox && toBox)
        {
            var box = AlignTool.Bounds(hit);
            (hit.X, hit.Y, hit.Width, hit.Height) = (box.X, box.Y, Math.Max(1, box.Width), Math.Max(1, box.Height));
            hit.Bends = [];
        }
        if (kind == AnnotationKind.Cloud)
        {
            hit.StraightPoly = polygon;
            if (polygon && hit.CloudPoints.Count < 3)
                hit.CloudPoints = [new(0, 0), new(hit.Width, 0), new(hit.Width, hit.Height), new(0, hit.Height)];
        }
        else if (toBox) hit.CloudPoints = [];
        hit.Kind = kind;
        if (kind == AnnotationKind.Arrow && hit.StartCap == LineCapKind.None && hit.EndCap == LineCapKind.None) hit.EndCap = LineCapKind.Arrow;
        hit.NotifyBends();
        doc.MarkDirty();
        SelectAnnotation(hit, page);
    }

    // ---- copy, cut, paste / คัดลอก ตัด วาง ----

    /// <summary>
    /// Copies the comments the menu acts on, in their stacking order, to paste on any page until
    /// another program puts something on the clipboard (its sequence number is kept to tell).
    /// </summary>
    private void CopyAnnotation(PageViewModel page, Annotation hit)
    {
        var which = SelectionOnPage(page, hit);
        _annClips = page.Annotations.Where(which.Contains).Select(DocumentViewModel.Clone).ToList();
        _annClipPage = page;
        _pasteSeq = 0;
        _sourceSlotFree = false;
        _annClipSeq = GetClipboardSequenceNumber();
    }

    private void CutAnnotation(PageViewModel page, Annotation hit)
    {
        if (Doc is not { } doc) return;
        var which = SelectionOnPage(page, hit).Where(a => !a.IsLocked).ToList();
        if (which.Count == 0) { doc.Status = L("ann.locked"); return; }
        CopyAnnotation(page, hit);
        _annClips = _annClips!.Where(c => which.Any(a => a.Id == c.Id)).ToList();
        _sourceSlotFree = true;
        FlushEdit();
        SelectAnnotation(null);
        doc.RemoveAnnotations(which);
    }

    /// <summary>Pastes new copies of the copied comments with their group's corner at <paramref name="pos"/>, selected.</summary>
    private void PasteAnnotation(PageViewModel page, Point pos)
    {
        if (Doc is not { } doc || _annClips is not { Count: > 0 } clips) return;
        if (clips.Any(c => !doc.IsChangeAllowed(c.Kind))) { doc.Status = L("ann.notallowed"); return; }
        var span = Rect.Empty;
        foreach (var c in clips) span.Union(AlignTool.Bounds(c));
        var copies = clips.Select(DocumentViewModel.CopyOf).ToList();
        foreach (var a in copies)
        {
            AlignTool.Move(a, pos.X - span.X, pos.Y - span.Y);
            a.ShiftCallout(pos.X - span.X, pos.Y - span.Y);
        }
        FlushEdit();
        doc.AddAnnotations(page, copies);
        _lastPastePage = page;
        _pasteSeq++;
        SelectAnnotation(copies[0], page);
        foreach (var a in copies.Skip(1)) ToggleInSelection(a, page);
    }

    // ---- stacking, layers, alignment / ลำดับชั้น เลเยอร์ การจัดแนว ----

    /// <summary>The Arrange submenu: to the front, forward, backward, to the back.</summary>
    private MenuItem ArrangeMenu(PageViewModel page, Annotation hit)
    {
        var which = SelectionOnPage(page, hit);
        var menu = MenuIcon.With(new MenuItem { Header = L("ctx.arrange") }, (SymbolRegular)59823);
        foreach (var (icon, key, how) in new[]
        {
            ((SymbolRegular)59823, "ctx.tofront", DocumentViewModel.Restack.Front), ((SymbolRegular)59819, "ctx.forward", DocumentViewModel.Restack.Forward),
            ((SymbolRegular)59817, "ctx.backward", DocumentViewModel.Restack.Backward), ((SymbolRegular)59821, "ctx.toback", DocumentViewModel.Restack.Back),
        })
        {
            var item = Mi(icon, L(key), () => { FlushEdit(); Doc?.RestackComments(page, which, how); });
            item.IsEnabled = Doc?.CanRestack(page, which, how) ?? false;
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>The Layer submenu: each comment layer, none, or a new one.</summary>
    private MenuItem LayerMenu(PageViewModel page, Annotation hit)
    {
        var which = SelectionOnPage(page, hit);
        var menu = new MenuItem { Header = L("ctx.layer") };
        var none = new MenuItem { Header = L("ctx.nolayer"), IsCheckable = true, IsChecked = which.All(a => a.Layer == null) };
        none.Click += (_, _) => MoveSelectionToLayerOrNone("");
        menu.Items.Add(none);
        foreach (var row in Doc?.CommentLayers.ToList() ?? []) AddLayerItem(menu, which, row.Name, row.Name);
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi(L("ctx.newlayer"), () => MoveToNewCommentLayer(which)));
        return menu;
    }

    /// <summary>The Align submenu for the group selected on the page; null when fewer than two are.</summary>
    private MenuItem? AlignMenu(PageViewModel page)
    {
        int count = SelectedGroup().Count(x => x.Page == page);
        if (count < 2) return null;
        var menu = MenuIcon.With(new MenuItem { Header = L("ctx.align") }, SymbolRegular.AlignHorizontalCenter16);
        AddAlignItem(menu, page, SymbolRegular.TextAlignLeft24, "al.left", AlignTool.Kind.Left);
        AddAlignItem(menu, page, SymbolRegular.TextAlignCenter24, "al.center", AlignTool.Kind.Center);
        AddAlignItem(menu, page, SymbolRegular.TextAlignRight24, "al.right", AlignTool.Kind.Right);
        AddAlignItem(menu, page, SymbolRegular.PanelTop24, "al.top", AlignTool.Kind.Top);
        AddAlignItem(menu, page, SymbolRegular.AlignHorizontalCenter16, "al.middle", AlignTool.Kind.Middle);
        AddAlignItem(menu, page, SymbolRegular.TextAlignJustify24, "al.bottom", AlignTool.Kind.Bottom);
        menu.Items.Add(new Separator());
        AddAlignItem(menu, page, SymbolRegular.ColumnTriple24, "al.across", AlignTool.Kind.SpaceAcross, count > 2);
        AddAlignItem(menu, page, SymbolRegular.TextBulletListLtr24, "al.down", AlignTool.Kind.SpaceDown, count > 2);
        return menu;
    }

    /// <summary>Lines the selected comments of the page up by an edge or a middle, or spaces them evenly, as one change.</summary>
    private void ApplyAlign(PageViewModel page, AlignTool.Kind kind)
    {
        if (Doc is not { } doc) return;
        var group = SelectedGroup().Where(x => x.Page == page && !x.A.IsLocked).Select(x => (A: x.A, Box: AlignTool.Bounds(x.A))).ToList();
        if (group.Count < 2) return;
        var all = Rect.Empty;
        foreach (var g in group) all.Union(g.Box);
        FlushEdit();
        doc.PushUndo();
        if (kind is AlignTool.Kind.SpaceAcross or AlignTool.Kind.SpaceDown)
        {
            bool across = kind == AlignTool.Kind.SpaceAcross;
            var ordered = group.OrderBy(g => across ? g.Box.X : g.Box.Y).ToList();
            double gap = ((across ? all.Width : all.Height) - ordered.Sum(g => across ? g.Box.Width : g.Box.Height)) / (ordered.Count - 1);
            double at = across ? all.X : all.Y;
            foreach (var (a, box) in ordered)
            {
                double d = at - (across ? box.X : box.Y);
                Shift(a, across ? d : 0, across ? 0 : d);
                at += (across ? box.Width : box.Height) + gap;
            }
        }
        else
            foreach (var (a, box) in group)
                Shift(a, kind switch
                {
                    AlignTool.Kind.Left => all.Left - box.Left,
                    AlignTool.Kind.Center => all.X + all.Width / 2 - (box.X + box.Width / 2),
                    AlignTool.Kind.Right => all.Right - box.Right,
                    _ => 0,
                }, kind switch
                {
                    AlignTool.Kind.Top => all.Top - box.Top,
                    AlignTool.Kind.Middle => all.Y + all.Height / 2 - (box.Y + box.Height / 2),
                    AlignTool.Kind.Bottom => all.Bottom - box.Bottom,
                    _ => 0,
                });
        doc.MarkDirty();
        ShowSelection();

        static void Shift(Annotation a, double dx, double dy)
        {
            AlignTool.Move(a, dx, dy);
            a.ShiftCallout(dx, dy);
        }
    }

    /// <summary>The Comment tab's and the floating bar's Align: the alignments for the selected group, as a menu at the button.</summary>
    private void Comment_Align(object sender, RoutedEventArgs e)
    {
        if (_selectedAnnPage is { } page && AlignMenu(page) is { } align) ShowAsMenu(align, sender);
        else if (Doc != null) Doc.Status = L("al.need2");
    }

    /// <summary>The Comment tab's Arrange: stacking for the selected comments, as a menu at the button.</summary>
    private void Comment_Arrange(object sender, RoutedEventArgs e)
    {
        if (_selectedAnn is { } a && _selectedAnnPage is { } page) ShowAsMenu(ArrangeMenu(page, a), sender);
        else if (Doc != null) Doc.Status = L("sel.none");
    }

    /// <summary>A submenu's rows opened as a menu of their own under the button pressed.</summary>
    private static void ShowAsMenu(MenuItem submenu, object sender)
    {
        var rows = submenu.Items.Cast<object>().ToList();
        submenu.Items.Clear();
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        foreach (var row in rows) menu.Items.Add(row);
        menu.IsOpen = true;
    }

    // ---- replies and notes / คำตอบและโน้ต ----

    /// <summary>The Reply row: asks for the answer and adds it to the comment's thread, in the user's name.</summary>
    private MenuItem ReplyItem(Annotation hit) => Mi(SymbolRegular.ArrowReply24, L("ctx.reply"), () => AskReply(hit));

    /// <summary>Opens a note's popup to type its words in (typing is one change).</summary>
    private void TypeIntoNote(Annotation note, PageViewModel page)
    {
        if (Doc is not { } doc) return;
        if (note.IsLocked) { doc.Status = L("ann.locked"); return; }
        OpenNote(note, page);
    }

    // ---- pictures / รูปภาพ ----

    private string PictureFilter => L("pic.files") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.svg;*.pdf";

    /// <summary>A picture file kept for a comment: a raster picture copied as it is, a PDF or an SVG made into a one-page PDF with its preview.</summary>
    private static string KeepPicture(string path)
    {
        string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".pdf" or ".svg")
        {
            var pdf = InsertSources.ToPdf(path);
            byte[]? png;
            lock (PdfRenderService.PdfiumLock) png = PdfStamps.RenderPng(pdf);
            return PdfStamps.Store(pdf, png);
        }
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torbeNor", "pictures");
        Directory.CreateDirectory(dir);
        string kept = System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
        File.Copy(path, kept);
        return kept;
    }

    /// <summary>A kept picture's size on the page (base units): a PDF's page size, a raster's pixels at 96 per inch.</summary>
    private static Size? PictureSize(string kept) => PdfPictureForm.IsPdf(kept)
        ? PdfPictureForm.SizeOf(kept) is { } pt ? new Size(pt.W * 4 / 3, pt.H * 4 / 3) : null
        : ImageSize(kept);

    /// <summary>The Comment tab's Picture: a picture put on the page in view as a comment, at its size (at most half the page), selected.</summary>
    private void Comment_Picture(object sender, RoutedEventArgs e)
    {
        if (Doc is not { Pages.Count: > 0 } doc) return;
        if (!doc.IsChangeAllowed(AnnotationKind.Image)) { doc.Status = L("ann.notallowed"); return; }
        var open = new OpenFileDialog { Filter = PictureFilter };
        if (open.ShowDialog(this) != true) return;
        var page = doc.Pages[Math.Clamp(doc.CurrentPage - 1, 0, doc.Pages.Count - 1)];
        try { PutPicture(page, KeepPicture(open.FileName)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            SoldadexDialog.Error(L("rb.picture"), L("pic.failed"), ex.Message);
        }
    }

    /// <summary>A kept picture put on the page as a comment, in the middle at its size (at most half the page), selected.</summary>
    private void PutPicture(PageViewModel page, string kept)
    {
        var size = PictureSize(kept) ?? throw new InvalidDataException();
        double scale = Math.Min(1, Math.Min(page.BaseWidth / 2 / size.Width, page.BaseHeight / 2 / size.Height));
        double w = size.Width * scale, h = size.Height * scale;
        FinishCreate(page, new Annotation
        {
            Kind = AnnotationKind.Image, X = (page.BaseWidth - w) / 2, Y = (page.BaseHeight - h) / 2, Width = w, Height = h, ImagePath = kept,
        });
    }

    /// <summary>The picture rows at the top of a picture's menu: another picture in its place, the picture cropped, or saved as a file.</summary>
    private void AddPictureItems(ContextMenu menu, Annotation hit)
    {
        if (hit.Kind is not (AnnotationKind.Image or AnnotationKind.Stamp or AnnotationKind.Signature) || hit.ImagePath is not { } path || !File.Exists(path)) return;
        if (!hit.IsLocked && hit.Kind == AnnotationKind.Image)
            menu.Items.Add(Mi(SymbolRegular.TabDesktopImage24, L("ctx.pic.replace"), () =>
            {
                var open = new OpenFileDialog { Filter = PictureFilter };
                if (open.ShowDialog(this) != true || Doc is not { } doc) return;
                try
                {
                    string kept = KeepPicture(open.FileName);
                    FlushEdit();
                    doc.PushUndo();
                    hit.ImagePath = kept;
                    doc.MarkDirty();
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
                {
                    SoldadexDialog.Error(L("rb.picture"), L("pic.failed"), ex.Message);
                }
            }));
        if (!hit.IsLocked && Doc?.PageOf(hit) is { } page)
            menu.Items.Add(Mi(SymbolRegular.CropRotate24, L("crop.docrop"), () => StartCrop(hit, page)));
        menu.Items.Add(Mi(SymbolRegular.Save24, L("ctx.pic.save"), () =>
        {
            string ext = System.IO.Path.GetExtension(path);
            var save = new SaveFileDialog { Filter = $"{ext.TrimStart('.').ToUpperInvariant()}|*{ext}", FileName = "picture" + ext };
            if (save.ShowDialog(this) != true) return;
            try { File.Copy(path, save.FileName, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SoldadexDialog.Error(L("rb.picture"), ex.Message); }
        }));
        menu.Items.Add(new Separator());
    }

    // ---- the page and its text / หน้าและข้อความ ----

    /// <summary>The page's submenu: its text or its picture to the clipboard.</summary>
    private MenuItem PageMenu(int pageIndex)
    {
        var menu = MenuIcon.With(new MenuItem { Header = string.Format(L("sum.page"), pageIndex + 1) }, SymbolRegular.DocumentText24);
        var text = Mi(SymbolRegular.Copy24, L("ctx.copypagetext"), () =>
        {
            if (Doc is { } doc) CopyToClipboard(ExportService.ToText(doc.WorkingBytesSnapshot, [pageIndex]));
        });
        text.IsEnabled = Doc?.CanCopyText ?? false;
        menu.Items.Add(text);
        var picture = Mi(SymbolRegular.TabDesktopImage24, L("ctx.copypageimage"), () =>
        {
            if (Doc is not { } doc) return;
            try { Clipboard.SetImage(doc.Renderer.RenderPage(pageIndex, PageImageCopyDpi / 96.0, 1).Image); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { doc.Status = ex.Message; }
        });
        picture.IsEnabled = Doc?.CanCopyText ?? false;
        menu.Items.Add(picture);
        return menu;
    }

    /// <summary>A form field selected in form design takes the right click on its widget: its stacking rows.</summary>
    private bool FieldContextMenu(PageViewModel page, Canvas cvs, Point pos, ContextMenu menu)
    {
        if (_fieldPick is not { } field || _fieldPage != page || !BoxOf(field).Contains(pos)) return false;
        foreach (var item in FieldArrangeItems()) menu.Items.Add(item);
        return true;
    }

    /// <summary>Puts text on the clipboard; a clipboard another program holds leaves a word in the status bar.</summary>
    private void CopyToClipboard(string text)
    {
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.COMException ex) { if (Doc != null) Doc.Status = ex.Message; }
    }

    /// <summary>Copies the selected page text, when the document allows it.</summary>
    private void CopySelectedText()
    {
        if (Doc is { CanCopyText: true } && _copyText.Length > 0) CopyToClipboard(_copyText);
    }

    /// <summary>The selected page text's area exported on its own, to Word or to Excel.</summary>
    private void ExportSelection(bool excel)
    {
        if (_markPage is not { } page || _selBands.Count == 0) return;
        var area = Rect.Empty;
        foreach (var b in _selBands) area.Union(b);
        var region = new PageRegion(page.Index, area.X, area.Y, area.Width, area.Height);
        if (excel)
        {
            if (ProGate.Require(ProFeature.ExcelExport, this, "Excel"))
                ExportTo(new object(), "Excel (*.xlsx)|*.xlsx", ".xlsx", (pdf, file) => ExportService.ToExcel(pdf, file, region: region));
        }
        else if (ProGate.Require(ProFeature.WordExport, this, "Word"))
            ExportTo(new object(), "Word (*.docx)|*.docx", ".docx", (pdf, file) => ExportService.ToWord(pdf, file, new WordExportOptions(Region: region)));
    }
}
