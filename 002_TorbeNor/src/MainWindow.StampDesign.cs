/*
 * Runs the stamp-design tab and nearby window chrome. A design tab is a blank page sized from DIP,
 * with a StampDesignSession attached and the pieces loaded onto it. One shared dispatcher timer
 * keeps the stamp-area caption of every design tab current. A paper change copies the pieces onto
 * a new tab and closes the old one. Fields and ticklists come from dialogs, saved designs reopen
 * on a fresh canvas, and placed stamps are re-baked with new values off the dispatcher. The file
 * also positions the floating align bar and sets the start screen's column layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TorbeNor.Controls;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Docnet.Core.Models;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using Selector = System.Windows.Controls.Primitives.Selector;
using TextBox = System.Windows.Controls.TextBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace TorbeNor;

/// <summary>Main document window, themed with WPF-UI Fluent.</summary>
public partial class MainWindow : FluentWindow
{
    /// <summary>Screen position of the floating align bar, or null when it should be hidden
    /// (needs two or more selected boxes on one page; the page moved out of the viewport).
    /// Placed below the selection, above it if there is no room.</summary>
    private Point? SelBarPlace()
    {
        // The bar only serves ordinary tabs, not stamp designs, and only with the Hand or
        // SelectComments tool.
        var doc = Doc;
        var edit = doc != null && doc.StampDesign == null && doc.ActiveTool is ToolMode.Hand or ToolMode.SelectComments;
        if (!edit) return null;
        var group = SelectedGroup();
        // A selection of fewer than two boxes also clears the hide key, so the next group of two
        // or more shows the bar again.
        if (group.Count < 2) { _selBarHiddenFor = null; return null; }
        var page = group[0].Page;
        // The group must share one page, and that page must still belong to the document.
        if (group.Any(x => x.Page != page) || !doc.Pages.Contains(page)) return null;
        // The bar stays away while the pointer is pressed on the pages, a marquee is being drawn
        // or any text is being edited.
        if (PressOnPages()) return null;
        if (_marquee != null || _liveTextEdit != null || group.Any(x => x.A.IsEditing)) return null;
        // Once the bar is dismissed for a selection it stays hidden while SelBarKey still matches,
        // and is forgotten as soon as the selection differs.
        if (_selBarHiddenFor != null)
        {
            if (_selBarHiddenFor == SelBarKey()) return null;
            _selBarHiddenFor = null;
        }
        // A page scrolled out of the list has no realized container or overlay, so there is
        // nothing to place against.
        if (PagesList.ItemContainerGenerator.ContainerFromItem(page) is not FrameworkElement container
            || FindInputOverlay(container) is not { } overlay) return null;
        var rect = Rect.Empty;
        // Starting from Rect.Empty, the union grows to the joint bounds of every selected box in
        // the overlay's coordinates.
        foreach (var x in group) rect.Union(AlignTool.Bounds(x.A));
        if (rect.IsEmpty) return null;
        Point topLeft, bottomRight;
        try
        {
            // TransformToVisual throws InvalidOperationException when the two visuals share no
            // common ancestor, which is treated as not placeable.
            var t = overlay.TransformToVisual(SelBarLayer);
            topLeft = t.Transform(rect.TopLeft);
            bottomRight = t.Transform(rect.BottomRight);
        }
        catch (InvalidOperationException) { return null; }
        var width = SelBarLayer.ActualWidth;
        var height = SelBarLayer.ActualHeight;
        var bar = TopBars.ActualHeight;
        var onScreen = new Rect(topLeft, bottomRight);
        // The top limit is the bottom of TopBars rather than 0, so a selection hidden under the
        // bars counts as off screen.
        if (onScreen.Bottom < bar || onScreen.Top > height || onScreen.Right < 0 || onScreen.Left > width)
            return null;
        // A Collapsed element measures to zero size, so it is switched to Hidden (laid out but
        // invisible) to get a real DesiredSize.
        if (SelBar.Visibility == Visibility.Collapsed) SelBar.Visibility = Visibility.Hidden;
        SelBar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = SelBar.DesiredSize.Width;
        var h = SelBar.DesiredSize.Height;
        // The bar sits SelBarGap DIP below the selection and flips to SelBarGap DIP above it when it
        // would cross the bottom margin of 4.
        var y = onScreen.Bottom + SelBarGap;
        // With height 800 and h 40, a selection ending at 770 would put the bar past 796, so it
        // flips above; if that also lands under the bars, it is clamped to height - h - 12 = 748.
        if (y + h > height - 4)
        {
            y = onScreen.Top - SelBarGap - h;
            if (y < bar + 4)
                y = Math.Clamp(height - h - 12, bar + 4, Math.Max(bar + 4, height - h - 4));
        }
        // With width 1000 and w 300 the left edge is held within 4..696; Math.Max keeps the upper
        // bound at least 4 so Math.Clamp never gets min above max on a narrow layer.
        var left = Math.Round(Math.Clamp(onScreen.Left, 4, Math.Max(4, width - w - 4)));
        return new Point(left, Math.Round(y));
    }

    private void StampField_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the field kind, such as "date", "name", "text" or "tick".
        if (Doc is not { IsDocumentOpen: true }
            || (sender as FrameworkElement)?.Tag is not string kind) return;
        AddStampField(kind);
    }

    private void StampDesignClose_Click(object sender, RoutedEventArgs e) => _shell.CloseTab(Doc);

    /// <summary>Opens a fresh page of the chosen size and puts the stamp onto it like a
    /// pasted set: for editing that one stamp, or as the first piece of a new one.</summary>
    private void OpenStampDesignTab(StampDesignSession session, double widthDip, double heightDip,
        IReadOnlyList<Annotation> items)
    {
        // DIP to millimetres at 96 DIP per inch, so 793.7 DIP gives 210 mm; the landscape flag is
        // set when the sheet is wider than tall.
        var widthMm = Math.Round(widthDip * 25.4 / 96, 2);
        var heightMm = Math.Round(heightDip * 25.4 / 96, 2);
        byte[] pdf;
        try { pdf = BlankDocument.Create(widthMm, heightMm, widthMm > heightMm, 1); }
        catch (Exception ex)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message, null);
            return;
        }
        // A null result means the tab did not open, and nothing further is attached.
        var doc = _shell.OpenNewFromBytes(pdf, L("sd.made"), string.Format(L("sd.tab"), session.Title));
        if (doc == null) return;
        // Attaching the session is what makes the timer and UpdateStampEdge treat this tab as a
        // stamp design.
        doc.StampDesign = session;
        doc.LoadStampDesign(items);
        doc.ActiveTool = ToolMode.Hand;
        Ribbon.SelectedItem = CommentTab;
        // Starts the shared caption timer, or leaves the running one alone.
        StartStampEdge();
    }

    // ---- what the part will occupy ---------------------------------------

    /// <summary>Keeps every stamp-designing page's box caption true as the pieces are dragged.
    /// One shared timer rather than a hook per page; it stops once no tab is designing a stamp.</summary>
    private void StartStampEdge()
    {
        // Only one timer ever runs; later calls while it exists do nothing.
        if (_stampEdgeTimer != null) return;
        _stampEdgeTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250),
        };
        _stampEdgeTimer.Tick += (_, _) =>
        {
            var any = false;
            foreach (var d in _shell.Documents)
            {
                // Tabs without a design session or without pages are skipped.
                if (d.StampDesign is not { } session || d.Pages.Count == 0) continue;
                any = true;
                UpdateStampEdge(d);
            }
            // When no tab designs a stamp any more the timer stops and is dropped, so the next
            // StartStampEdge builds a fresh one.
            if (!any)
            {
                _stampEdgeTimer.Stop();
                _stampEdgeTimer = null;
            }
        };
        _stampEdgeTimer.Start();
    }

    private static void UpdateStampEdge(DocumentViewModel d)
    {
        // Whole millimetres: 378 DIP is 100.0 mm and prints as "100".
        static string Mm(double dip) => (dip * 25.4 / 96).ToString("0");

        var session = d.StampDesign!;
        var page = d.Pages[0];
        var size = new Size(page.BaseWidth, page.BaseHeight);
        var pieces = page.Annotations.Where(StampPiece);
        // BoxFor sizes the stamp area from the pieces under the session's layout mode, margin and
        // page size; a missing crop is passed as Rect.Empty.
        var area = PdfStampWriter.BoxFor(pieces, session.Mode, session.MarginMm, size,
            session.Crop ?? Rect.Empty);

        // Only a changed rectangle is written, so an idle page doesn't rebuild its box on every tick.
        if (area != page.StampEdge) page.StampEdge = area;
        // An empty or zero-width area gets the "none" caption; otherwise the mode picks the text,
        // filled with width and height in mm.
        d.StampEdgeCaption = area.IsEmpty || area.Width <= 0
            ? Loc.Instance["sd.edge.none"]
            : string.Format(Loc.Instance[session.Mode switch
            {
                StampLayout.Page => "sd.edge.page",
                StampLayout.Crop => "sd.edge.crop",
                _ => "sd.edge.fit",
            }], Mm(area.Width), Mm(area.Height));
    }

    // ---- a different paper for the same pieces ---------------------------

    private void StampPaper_Click(object sender, RoutedEventArgs e)
    {
        var d = Doc;
        // Only a design tab with a page can change paper.
        if (d is not { StampDesign: not null } || d.Pages.Count == 0) return;
        var page = d.Pages[0];
        const double MmPerDip = 25.4 / 96;
        // The dialog starts from the current sheet size converted to millimetres.
        var dlg = NewStampDesignDialog.ForPaper(page.BaseWidth * MmPerDip, page.BaseHeight * MmPerDip);
        dlg.Owner = this;
        if (dlg.ShowDialog() != true) return;
        ChangeStampPaper(dlg.WidthMm, dlg.HeightMm);
    }

    /// <summary>Moves the pieces to the middle of a new sheet of this size and opens that sheet
    /// in their place; a crop moves along with them.</summary>
    internal void ChangeStampPaper(double widthMm, double heightMm)
    {
        var d = Doc;
        if (d is not { StampDesign: { } session } || d.Pages.Count == 0) return;
        var page = d.Pages[0];
        const double MmPerDip = 25.4 / 96;
        // A size within half a millimetre of the current one on both sides is no change.
        if (Math.Abs(widthMm - page.BaseWidth * MmPerDip) < 0.5
            && Math.Abs(heightMm - page.BaseHeight * MmPerDip) < 0.5) return;

        // Pending edits are committed and the selection cleared before the pieces are copied.
        FlushEdit();
        SelectAnnotation(null);
        var tw = widthMm / MmPerDip;
        var th = heightMm / MmPerDip;
        var span = PdfStampWriter.Bounds(page.Annotations.Where(StampPiece));
        double dx = 0, dy = 0;
        if (!span.IsEmpty)
        {
            // Sheet 800 wide, span at X 100 and 300 wide: dx = (800 - 300) / 2 - 100 = 150, so the
            // span sits at 250..550; a span wider than the sheet is put at its left edge instead.
            dx = (span.Width <= tw ? (tw - span.Width) / 2 : 0) - span.X;
            dy = (span.Height <= th ? (th - span.Height) / 2 : 0) - span.Y;
        }
        var pieces = page.Annotations.Where(StampPiece).Select(a =>
        {
            // The serialize-and-deserialize round trip gives independent copies, so the source
            // tab's boxes stay as they are; ImagePath is carried over by hand.
            var copy = AnnotationRoundTrip.Deserialize(AnnotationRoundTrip.Serialize(a))!;
            copy.ImagePath = a.ImagePath;
            AlignTool.Move(copy, dx, dy);
            copy.ShiftCallout(dx, dy);
            return copy;
        }).ToList();
        // The previous crop is kept so it can be restored if the new tab fails to open.
        var oldCrop = session.Crop;
        if (session.Crop is { } crop)
            session.Crop = new Rect(crop.X + dx, crop.Y + dy, crop.Width, crop.Height);

        var unsaved = d.HasUnsavedChanges;
        OpenStampDesignTab(session, tw, th, pieces);
        // After OpenStampDesignTab the active document is the new tab; null or the same tab means
        // it did not open.
        var made = Doc;
        if (made == null || made == d)
        {
            session.Crop = oldCrop;                    // the source tab stays as it was
            return;
        }
        d.StampDesignHandedOver();                     // closing the tab must not discard
        _shell.CloseTab(d);                            // the source the new tab replaces
        if (unsaved) made.MarkDirty();                 // the new paper is still a change
        made.Status = string.Format(L("sd.paper.done"),
            widthMm.ToString("0.#"), heightMm.ToString("0.#"));
    }

    // ---- fillable stamp fields and ticklists ------------------------------

    /// <summary>The name a fillable field shows on the page being designed, since there is
    /// no legend over the stamp itself: where the value goes.</summary>
    internal static string FieldSample(Annotation f) => f.StampField switch
    {
        "date" => PdfStamps.FormatDate(DateTime.Today, f.StampFieldFormat),
        "name" when f.StampFieldMode != "ask" => IdentityService.AuthorName,
        "tick" => "",
        _ => "[" + f.StampFieldPrompt + "]",
    };

    /// <summary>A free-text box shaped as a stamp field: a dashed frame for text, a solid
    /// centred square for a tick, fixed in height.</summary>
    private static Annotation NewFieldBox(string kind, double x, double y, double w, double h) => new()
    {
        Kind = AnnotationKind.FreeText,
        X = x, Y = y, Width = w, Height = h,
        FontSize = 14, FontFamilyName = FieldFace,
        Color = FieldInk, HasFill = false,
        StrokeThickness = kind == "tick" ? 1.5 : 1,
        StrokeStyle = kind == "tick" ? StrokeStyleKind.Solid : StrokeStyleKind.Dashed,
        BorderColor = kind == "tick" ? FieldInk : FieldFrame,
        HAlignKind = kind == "tick" ? TextHAlignKind.Center : TextHAlignKind.Left,
        VAlignKind = TextVAlignKind.Middle,
        FixedHeight = true, AutoWidth = false, StampField = kind,
    };

    private void AddStampField(string kind)
    {
        // CurrentPage is one-based; the clamp keeps the index on a real page, e.g. 0 maps to the
        // first page.
        if (Doc == null || Doc.Pages.Count == 0) return;
        var page = Doc.Pages[Math.Clamp(Doc.CurrentPage - 1, 0, Doc.Pages.Count - 1)];
        var dlg = new Views.StampFieldDialog(kind) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        FlushEdit();
        var cx = page.BaseWidth / 2;
        var cy = page.BaseHeight / 3;               // the upper middle of the sheet
        if (kind != "tick")
        {
            // A 200 by 26 box centred on the point (cx, cy).
            var box = NewFieldBox(kind, cx - 100, cy - 13, 200, 26);
            box.StampFieldPrompt = dlg.Prompt;
            // Free-text fields always ask; the date format is stored only for dates.
            box.StampFieldMode = kind == "text" ? "ask" : dlg.Mode;
            box.StampFieldFormat = kind == "date" ? dlg.Format : "";
            box.Text = FieldSample(box);
            Doc.AddAnnotation(page, box);
            SelectAnnotation(box, page);
            Doc.Status = L("sf.added");
            return;
        }
        // A ticklist: one box per answer with its label beside it, all grouped under the
        // question, and the whole set left selected.
        var caption = dlg.Prompt.Length > 0 ? dlg.Prompt : L("sf.default.question");
        var pieces = new List<Annotation>();
        // Rows are 26 apart, starting half the stack above cy: three options start at cy - 39,
        // then cy - 13 and cy + 13.
        var y = cy - dlg.Options.Count * 13;
        foreach (var option in dlg.Options)
        {
            // An 18-square tick box at cx - 90; its label starts at cx - 64, leaving 8 DIP after
            // the box.
            var box = NewFieldBox("tick", cx - 90, y, 18, 18);
            box.StampFieldPrompt = option;
            box.StampFieldGroup = caption;
            box.StampFieldSingle = dlg.Single;
            box.StampFieldMark = dlg.Mark;
            box.FontSize = 8;
            // The label is plain borderless text, not a field, so it carries no StampField.
            var label = new Annotation
            {
                Kind = AnnotationKind.FreeText, X = cx - 64, Y = y - 2, Width = 180, Height = 22,
                Text = option, FontSize = 13, FontFamilyName = FieldFace, Color = FieldInk,
                StrokeThickness = 0, HasFill = false, VAlignKind = TextVAlignKind.Middle,
                FixedHeight = true,
            };
            Doc.AddAnnotation(page, box);
            Doc.AddAnnotation(page, label);
            pieces.Add(box);
            pieces.Add(label);
            y += 26;
        }
        // The first piece goes through SelectAnnotation and the rest join _extraSel flagged as
        // selected, so the whole list acts as one group.
        SelectAnnotation(pieces[0], page);
        foreach (var piece in pieces.Skip(1))
        {
            piece.IsSelected = true;
            _extraSel.Add((piece, page));
        }
        if (Doc != null) Doc.CommentSelectionCount = SelectedGroup().Count;
        Doc.Status = L("sf.added");
    }

    /// <summary>Re-opens a field's dialog to change what it asks or how it fills.</summary>
    private void EditStampField(Annotation f, PageViewModel page)
    {
        // Only boxes that carry a field kind have a dialog to reopen.
        if (Doc == null || f.StampField is not { } kind) return;
        var dlg = new Views.StampFieldDialog(kind, f) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        FlushEdit();
        // The undo snapshot is taken before any property changes.
        Doc.PushUndo();
        f.StampFieldPrompt = dlg.Prompt;
        // Mode applies only to date and name fields, and format only to dates.
        if (kind is "date" or "name") f.StampFieldMode = dlg.Mode;
        if (kind == "date") f.StampFieldFormat = dlg.Format;
        // Single and Mark are shared by every tick in the same group; a tick with no group matches
        // nothing but is still updated through Append.
        if (kind == "tick")
            foreach (var piece in page.Annotations.Where(a => a.StampField == "tick"
                                                              && a.StampFieldGroup == f.StampFieldGroup
                                                              && f.StampFieldGroup != null)
                                                  .Append(f))
            {
                piece.StampFieldSingle = dlg.Single;
                piece.StampFieldMark = dlg.Mark;
            }
        // The on-page sample is rebuilt from the new settings.
        f.Text = FieldSample(f);
        Doc.MarkDirty();
    }

    /// <summary>The pieces of a designed stamp: everything on the page except transient and
    /// hidden boxes, redactions and previews.</summary>
    private static bool StampPiece(Annotation a) => !a.IsTransient && !a.LayerHidden && a.Kind is
        not (AnnotationKind.Redact or AnnotationKind.SignaturePreview or AnnotationKind.CropPreview);

    private async void Comment_SaveAsStamp(object sender, RoutedEventArgs e) => await SaveAsStampAsync();

    /// <summary>Puts a designed stamp's pieces back on a tab of their own for editing.</summary>
    private void EditStampDesign(PdfStampDef def, string? group)
    {
        // The design is stored one serialized annotation per line; lines that fail to deserialize
        // are dropped by OfType.
        if (def.Design is not { } design) return;
        var items = design.Split('\n')
            .Select(AnnotationRoundTrip.Deserialize)
            .OfType<Annotation>()
            .ToList();
        if (items.Count == 0) return;
        // 72 points to the inch and 96 DIP to the inch, so 72 pt becomes 96 DIP.
        const double DipPerPoint = 96.0 / 72;                     // points to DIP
        var pageW = def.WidthPt * DipPerPoint;
        var pageH = def.HeightPt * DipPerPoint;
        double canvasW;
        double canvasH;
        double dx;
        double dy;
        // A stored layout brings back the original canvas and where the stamp sat on it.
        if (def.Layout is { } layout)
        {
            canvasW = layout.PageWidth;
            canvasH = layout.PageHeight;
            dx = layout.Box.X;
            dy = layout.Box.Y;
        }
        else
        {
            // Without a layout the canvas is at least A4 (210 by 297 mm in DIP) or the stamp plus
            // an inch on each side; a 266.7 DIP wide stamp on A4 gets dx = (793.7 - 266.7) / 2 =
            // 263.5.
            canvasW = Math.Max(793.7007874015749, pageW + 192);    // at least A4 portrait
            canvasH = Math.Max(1122.5196850393702, pageH + 192);
            dx = (canvasW - pageW) / 2;
            dy = 96;                                              // an inch from the top
        }
        foreach (var a in items)
        {
            // Each piece gets a new Id and loses its ForeignName before being moved into place
            // with its callout.
            a.Id = Guid.NewGuid();
            a.ForeignName = null;
            AlignTool.Move(a, dx, dy);
            a.ShiftCallout(dx, dy);
        }
        var session = new StampDesignSession
        {
            Title = def.Title,
            Group = group,
            CollectionPath = def.CollectionPath,
            Id = def.Id,
            Mode = def.Layout?.Mode ?? StampLayout.Fit,
            MarginMm = def.Layout?.MarginMm ?? 0,
            Crop = def.Layout?.Mode == StampLayout.Crop ? new Rect(dx, dy, pageW, pageH) : null,
        };
        OpenStampDesignTab(session, canvasW, canvasH, items);
    }

    private async Task RefillStampAsync(Annotation a, PageViewModel page)
    {
        if (Doc == null) return;
        var path = a.StampTemplatePath;
        // Refilling needs an existing template file and an unlocked stamp.
        if (path is null or "" || !File.Exists(path)) return;
        if (a.IsLocked)
        {
            Doc.Status = L("ann.locked");
            return;
        }

        byte[] template;
        PdfStampDef def;
        try
        {
            template = File.ReadAllBytes(path);
            // Only the collection's first definition is used; its Id and Title are replaced by the
            // placed stamp's name and subject when they are set.
            var (_, defs) = PdfStamps.ReadCollection(path);
            if (defs.FirstOrDefault() is not { } first) return;
            def = first with
            {
                Id = a.StampName ?? first.Id,
                Title = a.ForeignSubject.Length > 0 ? a.ForeignSubject : first.Title,
            };
        }
        catch (Exception ex)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message, null);
            return;
        }
        // The stamp's last values are offered again, or the definition's defaults for now.
        var was = a.StampValues ?? PdfStamps.Defaults(def, DateTime.Now);
        if (!def.Asks)
        {
            Doc.Status = L("stamp.fill.nothing");
            return;
        }
        var dlg = new Views.PdfStampFillDialog(def, template, was) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // An ordinal-keyed copy of the chosen values, used both for baking and for storing on the
        // stamp.
        var chosen = new Dictionary<string, string>(dlg.Values, StringComparer.Ordinal);
        try
        {
            // The bake and the render are native PDFium work: off the dispatcher,
            // behind the same lock every other PDF task takes.
            var imagePath = await Task.Run(() =>
            {
                byte[] fin, rend;
                lock (PdfRenderService.PdfiumLock)
                {
                    fin = PdfStamps.Bake(template, def, chosen);
                    rend = PdfStamps.RenderPng(fin, 4);
                }
                // Storing the baked PDF and its PNG happens after the lock is released.
                return PdfStamps.Store(fin, rend);
            });
            // The await resumes on the dispatcher, where the undo snapshot is taken before the
            // image and values are swapped.
            FlushEdit();
            Doc.PushUndo();
            a.ImagePath = imagePath;
            a.StampValues = chosen;
            Doc.MarkDirty();
        }
        catch (Exception ex)
        {
            SoldadexDialog.Error(L("stamp"), ex.Message, null);
        }
    }

    // ---- start screen columns ---------------------------------------------

    internal static StartColumns ColumnsFor(double width) =>
        width >= StartThreeColumnMin ? StartColumns.Three
        : width >= StartTwoColumnMin ? StartColumns.Two
        : StartColumns.One;

    private void StartLayout_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeStart(e.NewSize.Width);

    /// <summary>Lays the start screen out in one, two or three columns for this width.</summary>
    internal void ArrangeStart(double width)
    {
        // Three columns add a 290-wide left column with a 26 gap; SideFolders is tagged "left"
        // there so its side card is hidden.
        var columns = ColumnsFor(width);
        var three = columns == StartColumns.Three;
        var one = columns == StartColumns.One;
        StartLeftCol.Width = new GridLength(three ? 290 : 0);
        StartGapLeft.Width = new GridLength(three ? 26 : 0);
        StartLeft.Visibility = three ? Visibility.Visible : Visibility.Collapsed;
        SideFolders.Tag = three ? "left" : null;
        UpdateSideFolders();
        // In one column the main area spans all five grid columns and the side panel drops to row
        // 1 below it.
        StartGapCol.Width = new GridLength(one ? 0 : 28);
        StartSideCol.Width = new GridLength(one ? 0 : 320);
        Grid.SetColumn(StartMain, one ? 0 : 2);
        Grid.SetColumnSpan(StartMain, one ? 5 : 1);
        Grid.SetRow(StartSide, one ? 1 : 0);
        Grid.SetColumn(StartSide, one ? 0 : 4);
        Grid.SetColumnSpan(StartSide, one ? 5 : 1);
        StartSide.Margin = new Thickness(0, one ? 22 : 0, 0, 0);
        // The side cards go two-up only in the one-column layout, where the side panel has the
        // full width.
        PlaceSideCards(one);
    }

    /// <summary>
    /// The side folder card shows only when there are recent items and it is not tagged for the
    /// left column.
    /// </summary>
    private void UpdateSideFolders() =>
        SideFolders.Visibility = _shell.HasRecent && SideFolders.Tag == null
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>Stacks the visible side cards in one column, or two side by side.</summary>
    private void PlaceSideCards(bool twoUp)
    {
        // Each card's IsVisibleChanged is hooked once, guarded by _sideHooked, so cards reflow
        // when one appears or disappears, with the mode taken again from the current width.
        var cards = StartSide.Children.OfType<FrameworkElement>().ToList();
        if (!_sideHooked)
        {
            foreach (var card in cards)
                card.IsVisibleChanged += (_, _) =>
                    PlaceSideCards(ColumnsFor(StartLayout.ActualWidth) == StartColumns.One);
            _sideHooked = true;
        }
        var shown = cards.Where(c => c.Visibility == Visibility.Visible).ToList();
        StartSide.RowDefinitions.Clear();
        // Five shown cards two-up need (5 + 1) / 2 = 3 rows; at least one row is kept even when
        // none show.
        var rows = twoUp ? (shown.Count + 1) / 2 : shown.Count;
        for (var r = 0; r < Math.Max(1, rows); r++)
            StartSide.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < shown.Count; i++)
        {
            var card = shown[i];
            // Two-up, card 3 lands in row 1, column 1; single column, each card spans both columns
            // in its own row.
            Grid.SetRow(card, twoUp ? i / 2 : i);
            Grid.SetColumn(card, twoUp ? i % 2 : 0);
            Grid.SetColumnSpan(card, twoUp ? 1 : 2);
            // Two-up, the 14-DIP column gap is split as 7 on each side; every card keeps 14 below.
            card.Margin = twoUp
                ? new Thickness(i % 2 == 0 ? 0 : 7, 0, i % 2 == 0 ? 7 : 0, 14)
                : new Thickness(0, 0, 0, 14);
        }
    }
}
