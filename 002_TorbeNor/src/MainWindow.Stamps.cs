using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Image = System.Windows.Controls.Image;

namespace TorbeNor;

/// <summary>
/// Stamps: the library under the Comment tab's Stamp button (text, dynamic, picture, designed and
/// fillable stamps in their groups, and a signature), placing a stamp with its ghost on a page,
/// keeping a selection or a stamp design as a stamp, and the crop box on a stamp design's page.
/// </summary>
public partial class MainWindow
{
    /// <summary>The ink of a designed stamp's fields and ticks, and the dashed frame of a text field.</summary>
    private static readonly Color FieldInk = Color.FromRgb(0x1A, 0x3E, 0x8B), FieldFrame = Color.FromRgb(0x7A, 0x8C, 0xA8);

    /// <summary>
    /// The stamp the ghost places, as it goes on the page; null while none is being placed. While it
    /// is set, left presses on the pages are the placement's (its own handlers take them first and
    /// mark them handled), and Esc gives it up.
    /// </summary>
    private Annotation? _stampProto;

    /// <summary>The group a stamp goes to when none is chosen.</summary>
    private static string DefaultStampGroup => Loc.Instance["ss.defaultgroup"];

    // ---- the library / คลังตราประทับ ----

    /// <summary>The stamp library, dropped under the button: each group's stamps to place or manage, a new design, a signature.</summary>
    private void Comment_Stamp(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        var groups = StampLibrary.Groups().ToList();
        if (!groups.Contains(DefaultStampGroup, StringComparer.CurrentCultureIgnoreCase)) groups.Insert(0, DefaultStampGroup);
        foreach (var group in groups) menu.Items.Add(StampGroupMenu(group, groups));
        menu.Items.Add(Mi(L("stamp.lib.newgroup"), () =>
        {
            if (SoldadexDialog.Prompt(L("stamp"), L("stamp.lib.groupname"), "") is { } name && name.Trim().Length > 0)
                StampLibrary.Folder(name);
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi(L("stamp.lib.design"), NewStampDesign));
        menu.Items.Add(Mi(L("stamp.lib.signature"), PlaceSignatureStamp));
        menu.IsOpen = true;
    }

    /// <summary>One group: its stamps (a click places one), making and adding stamps, and editing, moving and deleting them.</summary>
    private MenuItem StampGroupMenu(string group, IReadOnlyList<string> groups)
    {
        var menu = new MenuItem { Header = group };
        // F2 on the group, or anywhere in its part of the library, renames it.
        menu.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F2) return;
            e.Handled = true;
            if (menu.Parent is ContextMenu library) library.IsOpen = false;
            RenameStampGroup(group);
        };
        var stamps = LibraryStamps(group);
        foreach (var s in stamps)
        {
            var item = Mi(s.Name, () => PlaceLibraryStamp(s));
            if (s.Dynamic == null && (s.Pdf == null ? StampPicture(s.Path) : s.Pdf.PageIndex == 0 ? CollectionPicture(s.Path) : null) is { } thumb)
                item.Icon = new Image { Source = thumb, Width = 32, Height = 20, Stretch = Stretch.Uniform };
            menu.Items.Add(item);
        }
        if (stamps.Count == 0) menu.Items.Add(new MenuItem { Header = L("stamp.lib.empty"), IsEnabled = false });
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi(L("stamp.lib.text"), () =>
        {
            var dlg = new NewStampDialog(group) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Created is { } made) PlaceLibraryStamp(made);
        }));
        menu.Items.Add(Mi(L("stamp.lib.dynamic"), () =>
        {
            var dlg = new NewDynamicStampDialog(null, group) { Owner = this };
            if (dlg.ShowDialog() == true && dlg.Saved is { } t) PlaceDynamicStamp(t);
        }));
        menu.Items.Add(Mi(L("stamp.lib.add"), () => AddStampFiles(group)));
        if (stamps.Count > 0)
        {
            menu.Items.Add(StampChoices(L("stamp.lib.edit"), stamps.Where(s => s.Dynamic != null || s.Pdf?.Design != null), EditLibraryStamp));
            var move = new MenuItem { Header = L("stamp.lib.move"), IsEnabled = groups.Count > 1 };
            foreach (var s in stamps)
            {
                var to = new MenuItem { Header = s.Name };
                foreach (var g in groups.Where(g => g != group)) to.Items.Add(Mi(g, () => MoveLibraryStamp(s, g)));
                move.Items.Add(to);
            }
            menu.Items.Add(move);
            menu.Items.Add(StampChoices(L("stamp.lib.delete"), stamps, DeleteLibraryStamp));
        }
        menu.Items.Add(Mi(L("stamp.lib.rename"), () => RenameStampGroup(group)));
        return menu;
    }

    private static MenuItem StampChoices(string header, IEnumerable<StampItem> stamps, Action<StampItem> act)
    {
        var menu = new MenuItem { Header = header };
        foreach (var s in stamps) menu.Items.Add(Mi(s.Name, () => act(s)));
        menu.IsEnabled = menu.Items.Count > 0;
        return menu;
    }

    /// <summary>The stamps of a group: its pictures and dynamic stamps, and each page of its collections.</summary>
    private static List<StampItem> LibraryStamps(string group) =>
        StampLibrary.Files(group).SelectMany<StampFile, StampItem>(f => f.Kind switch
        {
            StampFileKind.Picture => [new StampItem(f.Name, f.Path, false, group)],
            StampFileKind.Dynamic => [new StampItem(f.Name, f.Path, false, group, f.Dynamic)],
            _ => PdfStamps.ReadCollection(f.Path).Stamps.Select(d => new StampItem(d.Title, f.Path, false, group, Pdf: d)),
        }).ToList();

    /// <summary>
    /// Files added to a group: a picture kept as it is; a PDF, or an SVG made one as vector art, written
    /// as a collection of the group as the designer writes one, each of its pages a stamp with an id of
    /// its own, so each can be deleted and moved.
    /// </summary>
    private void AddStampFiles(string group)
    {
        var pick = new OpenFileDialog { Filter = L("stamp.lib.files") + "|*.png;*.jpg;*.jpeg;*.pdf;*.svg", Multiselect = true };
        if (pick.ShowDialog(this) != true) return;
        try
        {
            foreach (var file in pick.FileNames)
            {
                string name = Path.GetFileNameWithoutExtension(file), ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is ".pdf" or ".svg")
                    PdfStampFile.Add(InsertSources.ToPdf(file), name, StampLibrary.FreeName(StampLibrary.Folder(group), name, ".pdf"), group);
                else File.Copy(file, StampLibrary.FreeName(StampLibrary.Folder(group), name, ext));
            }
        }
        // PDFsharp throws a plain Exception on a PDF cut short, an ArgumentOutOfRangeException on a bare header.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
                                   or PdfSharp.Pdf.IO.PdfReaderException or ArgumentOutOfRangeException || ex.GetType() == typeof(Exception))
        {
            SoldadexDialog.Error(L("stamp"), ex.Message);
        }
    }

    private void EditLibraryStamp(StampItem s)
    {
        if (s.Dynamic is { } t) new NewDynamicStampDialog(t, s.Group) { Owner = this }.ShowDialog();
        else if (s.Pdf is { } def) EditStampDesign(def, s.Group);
    }

    private void MoveLibraryStamp(StampItem s, string group)
    {
        try
        {
            // A stamp alone in its file goes with the file; one of several moves into the group's collection.
            if (s.Pdf is { } def && PdfStamps.ReadCollection(def.CollectionPath).Stamps.Count > 1)
                PdfStampFile.MoveStamp(def.CollectionPath, def.Id, StampLibrary.CollectionPath(group), group);
            else
                MoveStampFile(s.Path, StampLibrary.FreeName(StampLibrary.Folder(group),
                    Path.GetFileNameWithoutExtension(s.Path), Path.GetExtension(s.Path)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message);
        }
    }

    /// <summary>Moves a library file, with the preview a PDF stamp keeps beside it.</summary>
    private static void MoveStampFile(string from, string to)
    {
        File.Move(from, to);
        if (File.Exists(PdfPictureForm.PreviewPath(from))) File.Move(PdfPictureForm.PreviewPath(from), PdfPictureForm.PreviewPath(to));
    }

    private void DeleteLibraryStamp(StampItem s)
    {
        if (!SoldadexDialog.ConfirmDelete(L("stamp"), string.Format(L("stamp.lib.delask"), s.Name))) return;
        try
        {
            if (s.Pdf is { } def && PdfStamps.ReadCollection(def.CollectionPath).Stamps.Count > 1)
                PdfStampFile.RemoveStamp(def.CollectionPath, def.Id);
            else
            {
                File.Delete(s.Path);
                File.Delete(PdfPictureForm.PreviewPath(s.Path));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message);
        }
    }

    /// <summary>Gives a group another name: its files go to the group of that name (joining it when it exists), its collections take the name as their title.</summary>
    private void RenameStampGroup(string group)
    {
        if (SoldadexDialog.Prompt(L("stamp"), L("stamp.lib.groupname"), group) is not { } typed
            || typed.Trim() is not { Length: > 0 } name || name == group) return;
        try
        {
            var from = StampLibrary.Folder(group);
            var to = StampLibrary.Folder(name);
            // A name differing only in case is the same folder on Windows: nothing to move.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
            foreach (var file in Directory.GetFiles(from).Where(f => !f.EndsWith(".pdf.png", StringComparison.OrdinalIgnoreCase)))
            {
                var moved = StampLibrary.FreeName(to, Path.GetFileNameWithoutExtension(file), Path.GetExtension(file));
                MoveStampFile(file, moved);
                if (PdfPictureForm.IsPdf(moved)) PdfStampWriter.Rename(moved, name);
            }
            Directory.Delete(from, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message);
        }
    }

    /// <summary>A new stamp design on a tab of its own, on the paper the dialog gives; saved into its group's collection.</summary>
    private void NewStampDesign()
    {
        var dlg = new NewStampDesignDialog(StampLibrary.Groups(), DefaultStampGroup) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        const double DipPerMm = 96 / 25.4;
        var session = new StampDesignSession
        {
            Title = dlg.StampName,
            Group = dlg.Group,
            CollectionPath = StampLibrary.CollectionPath(dlg.Group),
        };
        OpenStampDesignTab(session, dlg.WidthMm * DipPerMm, dlg.HeightMm * DipPerMm, []);
    }

    // ---- picking a stamp to place / เลือกตราประทับเพื่อวาง ----

    private async void PlaceLibraryStamp(StampItem s)
    {
        if (s.Dynamic is { } t) PlaceDynamicStamp(t);
        else if (s.Pdf is { } def) await PlacePdfStampAsync(def);
        else BeginStampPlacement(new Annotation { Kind = AnnotationKind.Stamp, ImagePath = s.Path, StampName = s.Name }, null);
    }

    /// <summary>Fills a dynamic stamp now (each {ask:…} asked once; cancelling one places nothing) and places its picture.</summary>
    private void PlaceDynamicStamp(DynamicStamp.Template t)
    {
        var answers = new Dictionary<string, string>(StringComparer.Ordinal);
        bool cancelled = false;
        string? Ask(string label)
        {
            if (cancelled) return null;
            if (answers.TryGetValue(label, out var known)) return known;
            if (SoldadexDialog.Prompt(t.Name, label, "") is { } typed) return answers[label] = typed;
            cancelled = true;
            return null;
        }
        var text = StampTokens.Fill(t.Pattern, DateTime.Now, Ask);
        if (cancelled) return;
        var picture = Utils.StampService.Render(text, t.ColorHex, t.Border, t.FontFamily, t.FontSizePt, t.Bold);
        BeginStampPlacement(new Annotation { Kind = AnnotationKind.Stamp, ImagePath = KeepPng(picture), StampName = t.Name, Text = text }, null);
    }

    /// <summary>
    /// A designed or fillable stamp: filled in its dialog when it asks for anything (automatic dates
    /// and names filled for it), baked and placed at its own size; a fillable one keeps its template
    /// and values so it can be filled again.
    /// </summary>
    private async Task PlacePdfStampAsync(PdfStampDef def)
    {
        byte[] template;
        try { template = PdfStamps.Template(def); }
        catch (Exception ex)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message, null);
            return;
        }
        var values = PdfStamps.Defaults(def, DateTime.Now);
        if (def.Asks)
        {
            var dlg = new PdfStampFillDialog(def, template, values) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            values = new Dictionary<string, string>(dlg.Values, StringComparer.Ordinal);
        }
        try
        {
            // Native PDFium work: off the dispatcher, behind the lock every PDF task takes.
            var (picture, kept) = await Task.Run(() =>
            {
                byte[] baked;
                byte[]? png;
                lock (PdfRenderService.PdfiumLock)
                {
                    baked = PdfStamps.Bake(template, def, values);
                    png = PdfStamps.RenderPng(baked, 4);
                }
                return (PdfStamps.Store(baked, png), def.Asks ? PdfStamps.Store(template, null) : (string?)null);
            });
            BeginStampPlacement(new Annotation
            {
                Kind = AnnotationKind.Stamp, ImagePath = picture, StampName = def.Id, ForeignSubject = def.Title,
                StampTemplatePath = kept, StampValues = def.Asks ? values : null,
            }, def.WidthPt * 4 / 3);
        }
        catch (Exception ex)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message, null);
        }
    }

    /// <summary>A signature drawn, typed, imported or saved before (SignStampDialog), placed as a picture of it.</summary>
    private void PlaceSignatureStamp()
    {
        var dlg = new SignStampDialog { Owner = this };
        if (dlg.ShowDialog() == true && dlg.SignaturePath is { } path)
            BeginStampPlacement(new Annotation { Kind = AnnotationKind.Signature, ImagePath = path }, null);
    }

    /// <summary>A picture made for a stamp, kept as a PNG beside the baked PDF stamps.</summary>
    private static string KeepPng(BitmapSource picture)
    {
        string dir = Path.Combine(Path.GetTempPath(), "torbeNor", "stamps");
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "stamp_" + Guid.NewGuid().ToString("N") + ".png");
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(picture));
        using (var fs = File.Create(path)) png.Save(fs);
        return path;
    }

    /// <summary>
    /// The picture the library shows for a collection, on its first stamp: the blank picture of that
    /// stamp (<see cref="PdfStamps.PictureFrom"/>), kept beside the file as its preview and made again
    /// once the file is newer. Null when there is none.
    /// </summary>
    private static BitmapSource? CollectionPicture(string path)
    {
        var preview = PdfPictureForm.PreviewPath(path);
        try
        {
            if ((!File.Exists(preview) || File.GetLastWriteTimeUtc(preview) < File.GetLastWriteTimeUtc(path))
                && PdfStamps.PictureFrom(path).Path is { } picture && File.Exists(PdfPictureForm.PreviewPath(picture)))
            {
                File.Move(PdfPictureForm.PreviewPath(picture), preview, true);
                File.Delete(picture);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or PdfSharp.Pdf.IO.PdfReaderException)
        {
            // A collection that cannot be drawn shows the preview it had, if any.
        }
        return PdfPictureForm.ImageOf(path);
    }

    /// <summary>The picture a stamp shows: a PNG or JPEG itself, a PDF stamp its preview; null when it cannot be read.</summary>
    private static BitmapSource? StampPicture(string path) =>
        PdfPictureForm.IsPdf(path) ? PdfPictureForm.ImageOf(path) : CopyBurn.Picture(path);

    // ---- placing with the ghost / วางด้วยภาพเงา ----

    /// <summary>
    /// Starts placing <paramref name="stamp"/>: its ghost (<paramref name="width"/> DIP wide, the
    /// usual stamp width when null) follows the pointer over the pages; a click puts it there at that
    /// size, a drag across the size wanted. The page handlers (PagesList_PreviewMouse*) do not see
    /// those presses: the placement's own handlers take them first and mark them handled.
    /// </summary>
    private void BeginStampPlacement(Annotation stamp, double? width)
    {
        EndStampPlacement();
        var doc = Doc;
        if (doc == null || stamp.ImagePath is not { } path || StampPicture(path) is not { } picture) return;
        if (!doc.IsChangeAllowed(stamp.Kind))
        {
            doc.Status = L("stamp.notallowed");
            return;
        }
        _stampProto = stamp;
        _stampPath = path;
        _stampWidth = width ?? StampDefaultWidth;
        _dynNatural = new Size(_stampWidth.Value, _stampWidth.Value * picture.PixelHeight / Math.Max(1, picture.PixelWidth));
        _stampGhost = new Image
        {
            Source = picture, Width = _dynNatural.Width, Height = _dynNatural.Height,
            Opacity = 0.6, Stretch = Stretch.Fill, IsHitTestVisible = false,
        };
        PagesList.PreviewMouseMove += StampGhost_Move;
        PagesList.PreviewMouseLeftButtonDown += StampPlace_Down;
        PagesList.PreviewMouseLeftButtonUp += StampPlace_Up;
        PreviewKeyDown += StampPlace_Key;
        doc.Status = L("stamp.place");
    }

    private void EndStampPlacement()
    {
        if (_stampGhost != null) _stampGhostCanvas?.Children.Remove(_stampGhost);
        if (_placingHold != null) PagesList.ReleaseMouseCapture();
        (_stampProto, _stampPath, _stampWidth, _stampGhost, _stampGhostCanvas, _placingHold) = (null, null, null, null, null, null);
        PagesList.PreviewMouseMove -= StampGhost_Move;
        PagesList.PreviewMouseLeftButtonDown -= StampPlace_Down;
        PagesList.PreviewMouseLeftButtonUp -= StampPlace_Up;
        PreviewKeyDown -= StampPlace_Key;
    }

    /// <summary>The ghost follows the pointer onto the page under it; during a drag it spans the box being drawn.</summary>
    private void StampGhost_Move(object sender, MouseEventArgs e)
    {
        if (_stampGhost is not { } ghost) return;
        var canvas = _placingHold ?? PageCanvasUnder(e.OriginalSource as DependencyObject)?.Canvas;
        if (canvas != _stampGhostCanvas)
        {
            _stampGhostCanvas?.Children.Remove(ghost);
            _stampGhostCanvas = canvas;
            canvas?.Children.Add(ghost);
        }
        if (canvas is not { DataContext: PageViewModel page }) return;
        var at = e.GetPosition(canvas);
        var box = StampBox(_placingHold != null ? _dynDragStart : at, at, page);
        Canvas.SetLeft(ghost, box.X);
        Canvas.SetTop(ghost, box.Y);
        (ghost.Width, ghost.Height) = (box.Width, box.Height);
    }

    private void StampPlace_Down(object sender, MouseButtonEventArgs e)
    {
        if (_stampProto == null || PageCanvasUnder(e.OriginalSource as DependencyObject) is not { } hit) return;
        _placingHold = hit.Canvas;
        _dynDragStart = e.GetPosition(hit.Canvas);
        PagesList.CaptureMouse();
        e.Handled = true;   // the page's own tool does not see this press
    }

    /// <summary>Puts the stamp where the click or the drag ended, as one undoable change, and selects it.</summary>
    private void StampPlace_Up(object sender, MouseButtonEventArgs e)
    {
        if (_stampProto is not { } stamp || _placingHold is not { DataContext: PageViewModel page } canvas) return;
        e.Handled = true;
        var box = StampBox(_dynDragStart, e.GetPosition(canvas), page);
        EndStampPlacement();
        (stamp.X, stamp.Y, stamp.Width, stamp.Height) = (box.X, box.Y, box.Width, box.Height);
        FlushEdit();
        page.Owner.AddAnnotation(page, stamp);
        if (page.Owner == Doc) SelectAnnotation(stamp, page);
        page.Owner.Status = L("stamp.placed");
    }

    private void StampPlace_Key(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        EndStampPlacement();
        if (Doc != null) Doc.Status = L("stamp.cancelled");
        e.Handled = true;
    }

    /// <summary>
    /// Where the stamp goes: centred on a click at its own size, or across a drag from
    /// <paramref name="from"/> with its shape kept; always on the page.
    /// </summary>
    private Rect StampBox(Point from, Point to, PageViewModel page)
    {
        double w = Math.Abs(to.X - from.X), aspect = _dynNatural.Height / Math.Max(1, _dynNatural.Width);
        var box = w < 8
            ? new Rect(to.X - _dynNatural.Width / 2, to.Y - _dynNatural.Height / 2, _dynNatural.Width, _dynNatural.Height)
            : new Rect(Math.Min(from.X, to.X), to.Y < from.Y ? from.Y - w * aspect : from.Y, w, w * aspect);
        box.X = Math.Clamp(box.X, 0, Math.Max(0, page.BaseWidth - box.Width));
        box.Y = Math.Clamp(box.Y, 0, Math.Max(0, page.BaseHeight - box.Height));
        return box;
    }

    // ---- keeping a stamp / บันทึกเป็นตราประทับ ----

    /// <summary>
    /// Keeps a stamp in the library: on a stamp design's tab its pieces, into its group's collection
    /// (the stamp it was opened from replaced); elsewhere the selected comments of one page, under a
    /// name asked for, in the usual group.
    /// </summary>
    private async Task SaveAsStampAsync()
    {
        var doc = Doc;
        if (doc is not { IsDocumentOpen: true }) return;
        FlushEdit();
        var session = doc.StampDesign;
        List<Annotation> pieces;
        StampLayout? layout = null;
        string title, group;
        if (session != null)
        {
            var page = doc.Pages[0];
            pieces = page.Annotations.Where(StampPiece).ToList();
            var area = PdfStampWriter.BoxFor(pieces, session.Mode, session.MarginMm,
                new Size(page.BaseWidth, page.BaseHeight), session.Crop ?? Rect.Empty);
            layout = new StampLayout(session.Mode, session.MarginMm, page.BaseWidth, page.BaseHeight, area);
            (title, group) = (session.Title, session.Group);
        }
        else
        {
            var chosen = SelectedGroup();
            if (chosen.Count == 0)
            {
                doc.Status = L("stamp.save.none");
                return;
            }
            pieces = chosen.Where(x => x.Page == chosen[0].Page).Select(x => x.A).Where(StampPiece).ToList();
            if (SoldadexDialog.Prompt(L("stamp"), L("stamp.save.name"), L("ss.defaultname")) is not { } typed
                || typed.Trim().Length == 0) return;
            (title, group) = (typed.Trim(), DefaultStampGroup);
        }
        var path = session?.CollectionPath ?? StampLibrary.CollectionPath(group);
        var replace = session?.Id;
        // Copies taken here, on the dispatcher, are what the writer reads on its own thread.
        var copies = pieces.Select(a =>
        {
            var c = AnnotationRoundTrip.Deserialize(AnnotationRoundTrip.Serialize(a))!;
            c.ImagePath = a.ImagePath;
            return c;
        }).ToList();
        try
        {
            // The art is drawn through WPF (an STA thread) and flattened by PDFium (its lock).
            var box = layout?.Box ?? PdfStampWriter.Bounds(copies);
            var id = await StaThread.Run(() =>
            {
                lock (PdfRenderService.PdfiumLock)
                {
                    var saved = PdfStampWriter.Save(path, group, title, copies, replace, layout);
                    // A collection of this stamp alone shows it in the library: its preview, the pieces
                    // drawn where they sit on the stamp.
                    if (PdfStamps.ReadCollection(path).Stamps is [{ } only] && only.Id == saved)
                    {
                        foreach (var c in copies)
                        {
                            AlignTool.Move(c, -box.X, -box.Y);
                            c.ShiftCallout(-box.X, -box.Y);
                        }
                        if (PdfStampWriter.PreviewPng(copies, box.Size) is { } png) File.WriteAllBytes(PdfPictureForm.PreviewPath(path), png);
                    }
                    return saved;
                }
            });
            if (session != null)
            {
                (session.Id, session.CollectionPath) = (id, path);
                doc.StampSaved();
            }
            doc.Status = string.Format(L("stamp.saved"), title, group);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message);
        }
    }

    // ---- the stamp's crop box / กรอบครอปของตราประทับ ----

    /// <summary>
    /// A drag of the crop box on a page designing a stamp: the page and its canvas, where the press
    /// was, which edges follow the pointer, and the crop the stamp had before. Null when none.
    /// </summary>
    private (PageViewModel Page, Canvas Canvas, Point From, bool Left, bool Top, bool Right, bool Bottom, Rect? Was)? _stampCropDrag;

    /// <summary>
    /// A press with the Hand tool on a page designing a stamp, taken by the box the stamp will take
    /// (<see cref="PageViewModel.StampEdge"/>): with Ctrl inside the box it moves the box; on an
    /// edge, off the pieces, it resizes it; elsewhere off the pieces it draws a new one. Once it
    /// changes, the stamp is cropped to it when saved. False when the press is the pieces'.
    /// </summary>
    private bool PressStampCrop(DocumentViewModel doc, PageViewModel page, Canvas cvs, Point pos)
    {
        if (doc.StampDesign is not { } session || doc.ActiveTool != ToolMode.Hand) return false;
        var box = page.StampEdge;
        // Ctrl moves the box from inside it; any other key held leaves the press to the pieces.
        bool move = Keyboard.Modifiers == ModifierKeys.Control && box.Contains(pos);
        if (!move && (Keyboard.Modifiers != ModifierKeys.None || HitAnnotation(page, pos, out _, true) != null)) return false;
        var (left, top, right, bottom) = move ? (true, true, true, true) : StampCropEdges(box, pos);
        if (!(left || top || right || bottom))
        {
            // A new box, from the press to where the pointer goes.
            SelectAnnotation(null);
            box = new Rect(pos, pos);
            (right, bottom) = (true, true);
        }
        _stampCrop = (box.Left, box.Top, box.Right, box.Bottom);
        _stampCropDrag = (page, cvs, pos, left, top, right, bottom, session.Crop);
        PagesList.CaptureMouse();
        return true;
    }

    /// <summary>The edges taken follow the pointer; the stamp is cropped to the box from then on (a box too small to hold anything changes nothing).</summary>
    private void DragStampCrop(Point at)
    {
        if (_stampCropDrag is not { } drag || drag.Page.Owner.StampDesign is not { } session) return;
        var (l, t, r, b) = _stampCrop;
        var d = at - drag.From;
        // A click that slips a pixel or two is no drag.
        if (session.Crop == drag.Was && d.Length * ViewZoom < 3) return;
        var box = new Rect(new Point(l + (drag.Left ? d.X : 0), t + (drag.Top ? d.Y : 0)),
            new Point(r + (drag.Right ? d.X : 0), b + (drag.Bottom ? d.Y : 0)));
        if (box.Width * ViewZoom < 4 || box.Height * ViewZoom < 4) return;
        (session.Mode, session.Crop) = (StampLayout.Crop, box);
        UpdateStampEdge(drag.Page.Owner);
    }

    /// <summary>The drag ends; a crop that changed is a change to the design.</summary>
    private void EndStampCrop()
    {
        if (_stampCropDrag is not { } drag) return;
        _stampCropDrag = null;
        PagesList.ReleaseMouseCapture();
        if (drag.Page.Owner.StampDesign is { } session && session.Crop != drag.Was) drag.Page.Owner.MarkDirty();
    }

    /// <summary>The edges of <paramref name="box"/> within a few screen pixels of <paramref name="at"/>.</summary>
    private (bool Left, bool Top, bool Right, bool Bottom) StampCropEdges(Rect box, Point at)
    {
        double near = 5 / ViewZoom;
        bool across = at.Y > box.Top - near && at.Y < box.Bottom + near, along = at.X > box.Left - near && at.X < box.Right + near;
        return (across && Math.Abs(at.X - box.Left) < near, along && Math.Abs(at.Y - box.Top) < near,
            across && Math.Abs(at.X - box.Right) < near, along && Math.Abs(at.Y - box.Bottom) < near);
    }

    /// <summary>What a press off the pieces would do to the crop box: move it (Ctrl, inside), resize it at an edge or a corner, or draw a new one.</summary>
    private Cursor StampCropCursor(Rect box, Point at) =>
        Keyboard.Modifiers == ModifierKeys.Control && box.Contains(at) ? Cursors.SizeAll : StampCropEdges(box, at) switch
        {
            (true, true, _, _) or (_, _, true, true) => Cursors.SizeNWSE,
            (true, _, _, true) or (_, true, true, _) => Cursors.SizeNESW,
            (true, _, _, _) or (_, _, true, _) => Cursors.SizeWE,
            (_, true, _, _) or (_, _, _, true) => Cursors.SizeNS,
            _ => Cursors.Cross,
        };
}
