using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>
/// The comments: adding them, their review states and check marks, their layers, the layers of
/// the page content, a stamp being designed, takeoff marks and the redaction marks a search makes.
/// </summary>
public sealed partial class DocumentViewModel
{
    // ---- adding and removing / เพิ่มและลบ ----

    /// <summary>Puts a new comment on the page, on the default comment layer when it names none, as one undoable change.</summary>
    public void AddAnnotation(PageViewModel page, Annotation a)
    {
        PushUndo();
        if (a.Layer == null && DefaultCommentLayer != null) a.Layer = DefaultCommentLayer;
        if (a.Layer != null && CommentLayers.FirstOrDefault(r => r.Name == a.Layer) is { } row)
        {
            a.LayerHidden = !row.IsVisible;
            a.Unpickable = row.IsLocked;
        }
        page.Annotations.Add(a);
        RebuildCommentLayers();
        MarkDirty();
    }

    /// <summary>Takes comments off their pages as one undoable change; false when none was there.</summary>
    public bool RemoveAnnotations(IEnumerable<Annotation> which)
    {
        var gone = which.ToHashSet();
        var pages = Pages.Where(p => p.Annotations.Any(gone.Contains)).ToList();
        if (pages.Count == 0) return false;
        PushUndo();
        foreach (var p in pages)
            for (int i = p.Annotations.Count - 1; i >= 0; i--)
                if (gone.Contains(p.Annotations[i])) p.Annotations.RemoveAt(i);
        RebuildCommentLayers();
        MarkDirty();
        return true;
    }

    /// <summary>The page a comment sits on; null when it is on none.</summary>
    public PageViewModel? PageOf(Annotation a) => Pages.FirstOrDefault(p => p.Annotations.Contains(a));

    // ---- review / สถานะการตรวจ ----

    /// <summary>The review states a comment can be set to, "None" first (their names are the rv.* texts in lower case).</summary>
    public static readonly IReadOnlyList<string> ReviewStates = ["None", "Accepted", "Rejected", "Cancelled", "Completed"];

    /// <summary>Sets the review state of the comments, in the user's name, as one undoable change.</summary>
    public void SetReviewState(IReadOnlyCollection<Annotation> which, string state)
    {
        if (which.Count == 0 || !ReviewStates.Contains(state)) return;
        AddStates(which, state);
    }

    /// <summary>Sets or clears the user's own check mark on the comments, as one undoable change.</summary>
    public void SetMarked(IReadOnlyCollection<Annotation> which, bool marked)
    {
        if (which.Count == 0) return;
        AddStates(which, marked ? "Marked" : "Unmarked");
    }

    private void AddStates(IReadOnlyCollection<Annotation> which, string state)
    {
        PushUndo();
        var now = DateTime.Now;
        foreach (var a in which)
            a.States = [.. a.States, new ReviewState(Guid.NewGuid().ToString(), IdentityService.AuthorName, state, now)];
        MarkDirty();
    }

    // ---- comment layers / เลเยอร์คอมเมนต์ ----

    /// <summary>The comment layers the comments sit on, and those made for them.</summary>
    public ObservableCollection<CommentLayerRow> CommentLayers { get; } = [];

    private string? _defaultCommentLayer;
    /// <summary>The layer new comments go on; null for none.</summary>
    public string? DefaultCommentLayer
    {
        get => _defaultCommentLayer;
        set
        {
            if (!SetProperty(ref _defaultCommentLayer, value)) return;
            foreach (var row in CommentLayers) row.SetDefaultQuietly(row.Name == value);
        }
    }

    /// <summary>A row's shown and locked state reaches the comments on its layer.</summary>
    public void ApplyCommentLayerState(CommentLayerRow row)
    {
        foreach (var a in Pages.SelectMany(p => p.Annotations).Where(a => a.Layer == row.Name))
        {
            a.LayerHidden = !row.IsVisible;
            a.Unpickable = row.IsLocked;
            // A comment that goes out of sight or out of reach is no longer selected.
            if (a.LayerHidden || a.Unpickable) a.IsSelected = false;
        }
    }

    /// <summary>Puts the comments on the named layer (none for an empty name), as one undoable change.</summary>
    public void MoveToCommentLayer(IEnumerable<Annotation> which, string? name)
    {
        var list = which.ToList();
        if (list.Count == 0) return;
        string? layer = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var row = CommentLayers.FirstOrDefault(r => r.Name == layer);
        PushUndo();
        foreach (var a in list)
        {
            a.Layer = layer;
            a.LayerHidden = row is { IsVisible: false };
            a.Unpickable = row is { IsLocked: true };
        }
        RebuildCommentLayers();
        MarkDirty();
    }

    /// <summary>A row for every layer a comment sits on, keeping the rows there were; their counts.</summary>
    private void RebuildCommentLayers()
    {
        var names = Pages.SelectMany(p => p.Annotations).Where(a => !a.IsTransient && a.Layer != null)
            .Select(a => a.Layer!).Distinct(StringComparer.Ordinal).ToList();
        foreach (var name in names.Where(n => CommentLayers.All(r => r.Name != n)))
        {
            var row = new CommentLayerRow(this, name);
            var on = Pages.SelectMany(p => p.Annotations).Where(a => a.Layer == name).ToList();
            row.SetVisibleQuietly(!on.All(a => a.LayerHidden));
            row.SetLockedQuietly(on.Count > 0 && on.All(a => a.Unpickable));
            row.SetDefaultQuietly(name == DefaultCommentLayer);
            CommentLayers.Add(row);
        }
        CountCommentLayers();
    }

    private void CountCommentLayers()
    {
        foreach (var row in CommentLayers)
            row.Count = Pages.Sum(p => p.Annotations.Count(a => a.Layer == row.Name && !a.IsTransient));
    }

    // ---- layers of the page content / เลเยอร์ของเนื้อหาหน้า ----

    /// <summary>The optional-content layers the file declares, as the layers panel lists them.</summary>
    public ObservableCollection<LayerRow> Layers { get; } = [];

    private HashSet<int> _hiddenLayers = [];
    private LayerFilter? _layerFilter;
    private List<PdfLayers.PageLayers> _layerPages = [];
    private bool _layersRead;

    /// <summary>Lists the file's layers; the first time, those off in its default view start hidden.</summary>
    private void ReadLayers()
    {
        Layers.Clear();
        if (!PdfLayers.MayHave(_working)) { _layerPages = []; _hiddenLayers.Clear(); _layerFilter = null; return; }
        var (entries, pages) = PdfLayers.ReadMap(_working);
        _layerPages = pages;
        var valid = entries.Where(e => !e.IsLabel).Select(e => e.Index).ToHashSet();
        _hiddenLayers = _layersRead ? _hiddenLayers.Where(valid.Contains).ToHashSet()
            : entries.Where(e => !e.IsLabel && !e.OnByDefault).Select(e => e.Index).ToHashSet();
        _layersRead = true;
        // Layers of one name at one depth are one row, switched together.
        foreach (var group in entries.GroupBy(e => (e.IsLabel ? "\0" + Layers.Count : e.Name, e.Depth)))
        {
            var first = group.First();
            var indices = group.Where(e => !e.IsLabel).Select(e => e.Index).ToList();
            var onPages = Enumerable.Range(0, pages.Count)
                .Where(i => pages[i].ByName.Values.Any(l => l.Any(indices.Contains))).ToList();
            Layers.Add(new LayerRow(this, first.Name, first.Depth, indices, Shown(indices), group.All(e => e.Locked), onPages));
        }
        _layerFilter = _hiddenLayers.Count > 0 ? new LayerFilter(_layerPages, _hiddenLayers) : null;
    }

    /// <summary>True when every given layer is shown, false when none is, null when some are.</summary>
    private bool? Shown(IReadOnlyCollection<int> indices) =>
        indices.Count == 0 || indices.All(i => !_hiddenLayers.Contains(i)) ? true
        : indices.All(_hiddenLayers.Contains) ? false : null;

    /// <summary>Shows or hides page-content layers; the pages are drawn again and the text read again without them.</summary>
    public void SetLayersVisible(IReadOnlyList<int> indices, bool visible)
    {
        foreach (var i in indices)
            if (visible) _hiddenLayers.Remove(i); else _hiddenLayers.Add(i);
        _layerFilter = _hiddenLayers.Count > 0 ? new LayerFilter(_layerPages, _hiddenLayers) : null;
        foreach (var row in Layers.Where(r => r.Indices.Any(indices.Contains))) row.Refresh(Shown(row.Indices));
        RebuildDisplay();
    }

    // ---- a stamp being designed / ตรายางที่กำลังออกแบบ ----

    private StampDesignSession? _stampDesign;
    /// <summary>The stamp this tab designs; null for an ordinary document.</summary>
    public StampDesignSession? StampDesign { get => _stampDesign; set => SetProperty(ref _stampDesign, value); }

    private string _stampEdgeCaption = "";
    /// <summary>The size of what the stamp will take, shown under the design.</summary>
    public string StampEdgeCaption { get => _stampEdgeCaption; set => SetProperty(ref _stampEdgeCaption, value ?? ""); }

    /// <summary>Puts a stamp's pieces on the first page as they were: the tab starts with them, unchanged.</summary>
    public void LoadStampDesign(IReadOnlyList<Annotation> items)
    {
        if (Pages.Count == 0) return;
        foreach (var a in items) Pages[0].Annotations.Add(a);
        RebuildCommentLayers();
    }

    /// <summary>The design went on to another tab: closing this one loses nothing and asks nothing.</summary>
    public void StampDesignHandedOver() => ClosesQuietly = true;

    /// <summary>Closing the tab needs no question about unsaved changes.</summary>
    public bool ClosesQuietly { get; private set; }

    // ---- takeoff / การถอดปริมาณ ----

    private IEnumerable<Annotation> Takeoff(string tag) => Pages.SelectMany(p => p.Annotations).Where(a => a.TakeoffTag == tag);

    /// <summary>A picture of the page around the first mark of a takeoff tag; null when none is on a page.</summary>
    public ImageSource? CropAroundTakeoff(string tag)
    {
        foreach (var page in Pages)
            if (page.Annotations.FirstOrDefault(a => a.TakeoffTag == tag) is { } a)
            {
                var box = a.IsBox ? new Rect(a.X, a.Y, Math.Max(1, a.Width), Math.Max(1, a.Height)) : new Rect(new Point(a.X, a.Y), new Point(a.X2, a.Y2));
                box.Inflate(60, 60);
                box.Intersect(new Rect(0, 0, page.BaseWidth, page.BaseHeight));
                if (box.IsEmpty) return null;
                try { return Renderer.RenderRegion(page.Index, 2, DpiScale, box)?.Image; }
                catch (InvalidOperationException) { return null; }
            }
        return null;
    }

    /// <summary>Gives every mark of a takeoff tag a new name and category, as one undoable change.</summary>
    public void RetagTakeoff(string tag, string newTag, string category)
    {
        var marks = Takeoff(tag).ToList();
        if (marks.Count == 0) return;
        PushUndo();
        foreach (var a in marks) { a.TakeoffTag = newTag; a.TakeoffCategory = category; }
        MarkDirty();
    }

    /// <summary>Takes every mark of a takeoff tag off the pages, as one undoable change.</summary>
    public void RemoveTakeoff(string tag) => RemoveAnnotations(Takeoff(tag).ToList());

    // ---- redaction marks from a search / ทำเครื่องหมายปิดทับจากการค้นหา ----

    /// <summary>
    /// Marks for redaction every match of the kinds in the page text (a custom pattern from
    /// <paramref name="custom"/>), one mark per line a match runs over, as one undoable change;
    /// places already marked are not marked twice. The number of matches marked.
    /// </summary>
    public int MarkPatterns(IReadOnlyCollection<PatternSearch.Kind> kinds, string? custom)
    {
        var found = new List<(PageViewModel Page, List<Rect> Boxes)>();
        foreach (var page in Pages)
        {
            var chars = Renderer.GetChars(page.Index);
            if (chars.Count == 0) continue;
            string text = new(chars.Select(c => c.Char).ToArray());
            foreach (var hit in PatternSearch.Scan(text, kinds, custom))
            {
                var boxes = new List<Rect>();
                foreach (var c in chars.Skip(hit.Start).Take(hit.Length).Where(c => c.Right > c.Left))
                {
                    var r = new Rect(c.Left, c.Top, c.Right - c.Left, c.Bottom - c.Top);
                    // A character level with the last box's middle is on the same line.
                    int same = boxes.FindIndex(b => r.Top < b.Top + b.Height / 2 && r.Bottom > b.Top + b.Height / 2);
                    if (same >= 0) boxes[same] = Rect.Union(boxes[same], r); else boxes.Add(r);
                }
                boxes.RemoveAll(b => page.Annotations.Any(a => a.Kind == AnnotationKind.Redact
                    && Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5 && Math.Abs(a.Width - b.Width) < 0.5));
                if (boxes.Count > 0) found.Add((page, boxes));
            }
        }
        if (found.Count == 0) return 0;
        PushUndo();
        foreach (var (page, boxes) in found)
            foreach (var b in boxes)
                page.Annotations.Add(new Annotation
                {
                    Kind = AnnotationKind.Redact, X = b.X, Y = b.Y, Width = b.Width, Height = b.Height,
                    Color = Colors.Black, HasFill = true, FillColor = Colors.Black, StrokeThickness = 0, Layer = DefaultCommentLayer,
                });
        RebuildCommentLayers();
        MarkDirty();
        return found.Count;
    }

    // ---- pictures of stamps read back / ภาพของตรายางที่อ่านกลับจากไฟล์ ----

    /// <summary>
    /// Stamps, pictures and signatures read from a file carry no picture file of their own: each
    /// gets one made from its appearance in the file (a one-page PDF of it, with a PNG preview via
    /// <see cref="PdfStamps.RenderPng"/>), so it can be drawn, copied and written again.
    /// </summary>
    private static void RestorePictures(byte[] file, Dictionary<int, List<Annotation>> marks)
    {
        var want = marks.SelectMany(p => p.Value.Select(a => (Page: p.Key, A: a)))
            .Where(x => x.A.Kind is AnnotationKind.Stamp or AnnotationKind.Image or AnnotationKind.Signature
                        && x.A.ImagePath == null && x.A.ForeignName != null).ToList();
        if (want.Count == 0) return;
        using var doc = PdfReader.Open(new MemoryStream(file, false), PdfDocumentOpenMode.Import);
        foreach (var (index, a) in want)
        {
            if (index >= doc.PageCount || Resolve(doc.Pages[index].Elements["/Annots"]) is not PdfArray annots) continue;
            var dict = annots.Elements.Select(Resolve).OfType<PdfDictionary>()
                .FirstOrDefault(d => d.Elements.GetString("/NM") == a.ForeignName);
            if ((Resolve(dict?.Elements["/AP"]) as PdfDictionary)?.Elements["/N"] is not PdfReference normal
                || normal.Value is not PdfDictionary form || Resolve(form.Elements["/BBox"]) is not PdfArray { Elements.Count: 4 } bbox) continue;
            double x0 = bbox.Elements.GetReal(0), y0 = bbox.Elements.GetReal(1), x1 = bbox.Elements.GetReal(2), y1 = bbox.Elements.GetReal(3);
            if (x1 - x0 < 1 || y1 - y0 < 1) continue;
            using var one = new PdfDocument();
            var page = one.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(x1 - x0);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(y1 - y0);
            var xobjects = new PdfDictionary(one);
            xobjects.Elements["/Ap"] = PdfObjectCopy.Into(one, normal, []);
            page.Resources.Elements["/XObject"] = xobjects;
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(
                $"q 1 0 0 1 {PdfObjectCopy.Num(-x0)} {PdfObjectCopy.Num(-y0)} cm /Ap Do Q"));
            using var ms = new MemoryStream();
            one.Save(ms, false);
            byte[] pdf = ms.ToArray();
            byte[]? png;
            lock (PdfRenderService.PdfiumLock) png = PdfStamps.RenderPng(pdf);
            a.ImagePath = PdfStamps.Store(pdf, png);
        }
    }

    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;
}
