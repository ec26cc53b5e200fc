using System.Windows;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor.ViewModels;

/// <summary>
/// The page commands (the thumbnails' menu, the Pages tab): pages turned, mirrored, resized,
/// cropped and adjusted, copied, deleted and let in, a file attached, and pages taken out into a
/// PDF of their own. Each change is one undoable change; a page's comments turn and move with it.
/// </summary>
public sealed partial class DocumentViewModel
{
    /// <summary>Base units (1/96 inch) a point.</summary>
    private const double DipPerPoint = 96.0 / 72;

    /// <summary>Turns the pages by quarter turns, clockwise (negative: anticlockwise).</summary>
    public void RotatePages(IReadOnlyCollection<int> pages, int quarters) =>
        ChangePages(PageEdits.Rotate(_working, pages, quarters), pages, (a, p) => AnnotationTurn.Quarter(a, quarters, p.BaseWidth, p.BaseHeight));

    /// <summary>Mirrors the pages left to right (<paramref name="horizontal"/>) or top to bottom.</summary>
    public void FlipPages(IReadOnlyCollection<int> pages, bool horizontal) =>
        ChangePages(PageEdits.Flip(_working, pages, horizontal), pages, (a, p) => AnnotationTransform.Apply(a,
            horizontal ? q => new Point(p.BaseWidth - q.X, q.Y) : q => new Point(q.X, p.BaseHeight - q.Y)));

    /// <summary>Gives the pages another paper size (points, as shown): the content scaled to fit and centred.</summary>
    public void ResizePages(IReadOnlyCollection<int> pages, double widthPt, double heightPt)
    {
        var fits = PageEdits.ResizeFits(_working, pages, widthPt, heightPt);
        ChangePages(PageEdits.Resize(_working, pages, widthPt, heightPt), pages, (a, p) =>
        {
            var fit = fits[p.Index];
            AnnotationTransform.Apply(a, q => new Point(q.X * fit.Scale + fit.OffsetX, q.Y * fit.Scale + fit.OffsetY));
        });
    }

    /// <summary>Crops the pages by margins in points at their left, top, right and bottom as shown.</summary>
    public void CropPages(IReadOnlyCollection<int> pages, double left, double top, double right, double bottom) =>
        ChangePages(PageEdits.Crop(_working, pages, left, top, right, bottom), pages, (a, p) =>
        {
            // A page the margins would leave nothing of is not cropped.
            if (p.BaseWidth / DipPerPoint - left - right >= 1 && p.BaseHeight / DipPerPoint - top - bottom >= 1)
                AnnotationTransform.Apply(a, q => new Point(q.X - left * DipPerPoint, q.Y - top * DipPerPoint));
        });

    /// <summary>
    /// Adjusts the plan's pages: a photographed page straightened into its corners first (the quad
    /// is set on the page as it stands), then turned, mirrored, levelled (by the plan's angle, or
    /// each page by the lean measured on it) and trimmed by the margins (percent of the page as turned).
    /// </summary>
    public void AdjustPages(AdjustPlan plan)
    {
        var pages = plan.Pages;
        var bytes = _working;
        if (plan.Stretch is { } quad) bytes = PerspectiveService.Stretch(bytes, pages, quad);
        if (plan.Quarters % 4 != 0) bytes = PageEdits.Rotate(bytes, pages, plan.Quarters);
        if (plan.FlipH) bytes = PageEdits.Flip(bytes, pages, true);
        if (plan.FlipV) bytes = PageEdits.Flip(bytes, pages, false);
        var tilt = pages.Distinct().ToDictionary(i => i, i => plan.MeasureEach ? BookScanService.PageSkew(bytes, i) : plan.Tilt);
        bytes = PageEdits.Tilt(bytes, tilt);
        var c = plan.Crop;
        bytes = PageEdits.Crop(bytes, pages, c.Left, c.Top, c.Right, c.Bottom, percent: true);
        ChangePages(bytes, pages, (a, p) =>
        {
            double w = p.BaseWidth, h = p.BaseHeight;
            if (plan.Stretch is { } quad)
            {
                // The straightened picture fills the page: a point goes where the plan puts its part of the sheet.
                var sheet = BookScanService.PlanPage(quad, (int)Math.Round(w), (int)Math.Round(h));
                var back = sheet.ToSheet.Inverse();
                AnnotationTransform.Apply(a, q =>
                {
                    var (x, y) = back.Map(q.X, q.Y);
                    return new Point(x * w / (sheet.W - 1), y * h / (sheet.H - 1));
                });
            }
            AnnotationTurn.Quarter(a, plan.Quarters, w, h);
            if (plan.Quarters % 2 != 0) (w, h) = (h, w);
            if (plan.FlipH) AnnotationTransform.Apply(a, q => new Point(w - q.X, q.Y));
            if (plan.FlipV) AnnotationTransform.Apply(a, q => new Point(q.X, h - q.Y));
            double t = tilt[p.Index] * Math.PI / 180, cos = Math.Cos(t), sin = Math.Sin(t);
            // Anticlockwise as shown, with y running down the page.
            if (Math.Abs(tilt[p.Index]) >= 0.01)
                AnnotationTransform.Apply(a, q => new Point(w / 2 + (q.X - w / 2) * cos + (q.Y - h / 2) * sin, h / 2 - (q.X - w / 2) * sin + (q.Y - h / 2) * cos));
            if (w * (1 - (c.Left + c.Right) / 100) >= DipPerPoint && h * (1 - (c.Top + c.Bottom) / 100) >= DipPerPoint)
                AnnotationTransform.Apply(a, q => new Point(q.X - w * c.Left / 100, q.Y - h * c.Top / 100));
        });
    }

    /// <summary>Puts a copy of each of the pages right after it; the copies carry copies of its comments.</summary>
    public void DuplicatePages(IReadOnlyCollection<int> pages) =>
        ArrangePages(Enumerable.Range(0, Pages.Count).SelectMany(i => pages.Contains(i) ? new[] { i, i } : [i]).ToList());

    /// <summary>Deletes the pages with their comments; false when none would be left (or none goes).</summary>
    public bool DeletePages(IReadOnlyCollection<int> pages)
    {
        var order = Enumerable.Range(0, Pages.Count).Where(i => !pages.Contains(i)).ToList();
        if (order.Count == 0 || order.Count == Pages.Count) return false;
        ArrangePages(order);
        return true;
    }

    /// <summary>
    /// The pages in a new order (<see cref="PageEdits.Arrange"/>: each entry the page, from 0, that
    /// stands there; one named twice is copied, one not named goes), each page's comments with it.
    /// </summary>
    public void ArrangePages(IReadOnlyList<int> order) => TakePages(PageEdits.Arrange(_working, order), order);

    /// <summary>Lets a PDF's pages in before the page at <paramref name="at"/> (the page count: at the end); its comments come in as comments.</summary>
    public void InsertPages(int at, byte[] pdf)
    {
        var prepared = Prepare(pdf);
        int count = prepared.Renderer.PageCount;
        prepared.Renderer.Dispose();
        at = Math.Clamp(at, 0, Pages.Count);
        var order = Enumerable.Range(0, at).Concat(Enumerable.Repeat(-1, count)).Concat(Enumerable.Range(at, Pages.Count - at)).ToList();
        TakePages(PageEdits.Insert(_working, at, prepared.Working), order, prepared.Marks.ToDictionary(m => at + m.Key, m => m.Value));
    }

    /// <summary>
    /// The pages, in the order given, as a PDF of their own (<see cref="PageEdits.Extract"/>), their
    /// comments kept as comments, painted in or left out as <paramref name="options"/> say.
    /// </summary>
    public byte[] ExtractPages(IReadOnlyList<int> pages, ExtractOptions options)
    {
        var bytes = PageEdits.Extract(_working, pages, options);
        var marks = pages.Select((old, at) => (At: at, List: Pages[old].Annotations.Where(a => !a.IsTransient).ToList()))
            .Where(m => m.List.Count > 0).ToList();
        if (marks.Count == 0 || options.Comments == ExtractCopy.None) return bytes;
        return options.Comments == ExtractCopy.Flatten
            ? PdfAnnotationWriter.Burn(bytes, marks.Select(m => new PdfAnnotationWriter.PageAnnotations(m.At, m.List.Where(a => !a.LayerHidden).ToList())).ToList(), false)
            : PdfMarkupWriter.Write(bytes, marks.Select(m => new PdfMarkupWriter.PageAnnotations(m.At, m.List)).ToList());
    }

    /// <summary>Attaches a file to the document (carried inside it), as one undoable change.</summary>
    public void AttachFile(string name, byte[] content) => ReplaceBytes(FileAttachments.Add(_working, name, content));

    /// <summary>New content in which <paramref name="pages"/> changed in place; <paramref name="move"/> takes each of their comments along (given the page as it was).</summary>
    private void ChangePages(byte[] bytes, IReadOnlyCollection<int> pages, Action<Annotation, PageViewModel> move) =>
        TakePages(bytes, Enumerable.Range(0, Pages.Count).ToList(), move: (a, p) => { if (pages.Contains(p.Index)) move(a, p); });

    /// <summary>
    /// Takes new page content as one undoable change: its page i shows what page order[i] showed
    /// (-1: a page new to the document, with the comments <paramref name="brought"/> gives it). Each
    /// page's comments go with it, moved by <paramref name="move"/> first; a page shown twice gets copies.
    /// </summary>
    private void TakePages(byte[] bytes, IReadOnlyList<int> order, IReadOnlyDictionary<int, List<Annotation>>? brought = null,
        Action<Annotation, PageViewModel>? move = null)
    {
        PushUndo();
        var lists = Pages.Select(p => p.Annotations.ToList()).ToList();
        if (move != null)
            foreach (var page in Pages)
                foreach (var a in lists[page.Index]) move(a, page);
        var taken = new HashSet<int>();
        var now = order.Select((from, at) => from < 0 ? brought?.GetValueOrDefault(at) ?? []
            : taken.Add(from) ? lists[from] : lists[from].Where(a => !a.IsTransient).Select(CopyOf).ToList()).ToList();
        // One by one, so each leaves with its change handler and comes with it again.
        foreach (var page in Pages)
            for (int k = page.Annotations.Count - 1; k >= 0; k--) page.Annotations.RemoveAt(k);
        SetWorking(bytes);
        for (int i = 0; i < Pages.Count && i < now.Count; i++)
            foreach (var a in now[i]) Pages[i].Annotations.Add(a);
        RebuildCommentLayers();
        MarkDirty();
    }
}
