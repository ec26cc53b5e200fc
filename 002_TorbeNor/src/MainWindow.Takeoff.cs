using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Measuring and takeoff (Edit tab): the scale set from a line of known length, then distances,
/// perimeters and areas drawn with the line, polyline and area tools and kept as takeoff
/// quantities; tags found in the page text; the takeoff checked, its untagged symbols found, and
/// its rows exported.
/// </summary>
public partial class MainWindow
{
    /// <summary>The document the next shapes drawn are for, and whether that shape sets the scale; null while drawing makes plain comments.</summary>
    private (DocumentViewModel Doc, bool Calibrating)? _measuring;

    private void Calibrate_Click(object sender, RoutedEventArgs e) => StartMeasuring(true, MeasureShape.Distance);
    private void Measure_Click(object sender, RoutedEventArgs e) => StartMeasuring(false, MeasureShape.Distance);
    private void MeasurePerimeter_Click(object sender, RoutedEventArgs e) => StartMeasuring(false, MeasureShape.Perimeter);
    private void MeasureArea_Click(object sender, RoutedEventArgs e) => StartMeasuring(false, MeasureShape.Area);

    /// <summary>
    /// Takes up the tool that draws the shape (line, polyline, area) for measuring, or a line for
    /// setting the scale, which comes first when the document has none. Measuring ends when
    /// another tool is taken up.
    /// </summary>
    private void StartMeasuring(bool calibrating, MeasureShape shape)
    {
        if (Doc is not { } doc) return;
        if (!calibrating && doc.DrawingScale == null) (calibrating, shape) = (true, MeasureShape.Distance);
        _measureShape = shape;
        doc.ActiveTool = MeasureTool();
        _measuring = (doc, calibrating);
        if (calibrating) doc.Status = L("ms.cal.start");
        PropertyChangedEventHandler? watch = null;
        watch = (_, args) =>
        {
            if (args.PropertyName != nameof(DocumentViewModel.ActiveTool) || doc.ActiveTool == MeasureTool()) return;
            doc.PropertyChanged -= watch;
            if (_measuring?.Doc == doc) _measuring = null;
        };
        doc.PropertyChanged += watch;
    }

    /// <summary>The tool that draws the shape being measured.</summary>
    private ToolMode MeasureTool() => _measureShape switch
    {
        MeasureShape.Perimeter => ToolMode.Polyline,
        MeasureShape.Area => ToolMode.Area,
        _ => ToolMode.Line,
    };

    /// <summary>
    /// A comment finished while measuring (from <see cref="FinishCreate"/>): a calibrating line is
    /// read for its length and not kept (false); a measuring shape gets its quantity in the
    /// drawing's scale, counted in the takeoff under its category's name, and is kept (true).
    /// Anything the measuring tool does not draw (a label) is kept as it is.
    /// </summary>
    private bool TakeMeasure(DocumentViewModel doc, bool calibrating, Annotation a)
    {
        if (a.Kind != KindOf(MeasureTool())) return true;
        var data = AnnotationRoundTrip.ToData(a);
        if (calibrating)
        {
            doc.ActiveTool = ToolMode.Hand;
            if (SoldadexDialog.Prompt(L("ms.cal.title"), L("ms.cal.ask"), "") is not { } typed) return false;
            if (MeasureScale.Calibrate(MeasureScale.PathPoints(AnnotationApText.Path(data)), typed, doc.DrawingScale?.Unit ?? "m") is { } scale)
            {
                doc.DrawingScale = scale;
                doc.Status = string.Format(L("ms.cal.done"), MeasureScale.Label(72 / 2.54 * scale.Factor, scale.Unit));
            }
            else doc.Status = L("ms.cal.bad");
            return false;
        }
        if (doc.DrawingScale?.Measure(data) is not { } measured) return true;
        (a.TakeoffQuantity, a.TakeoffUnit, a.TakeoffCategory) = (measured.Quantity, measured.Unit, measured.Category);
        a.TakeoffTag = TakeoffCategory.Label(measured.Category);
        a.TakeoffSource = "measure";
        doc.Status = MeasureScale.Label(measured.Quantity, measured.Unit);
        return true;
    }

    /// <summary>Writes the selected measurement's value beside it, as a text box.</summary>
    private void MeasureLabel_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        if (_selectedAnn is not { TakeoffSource: "measure", TakeoffQuantity: { } quantity, TakeoffUnit: { } unit } a
            || _selectedAnnPage is not { } page)
        {
            doc.Status = L("ms.label.none");
            return;
        }
        // Beside a line's last end, or in the middle of an area.
        var at = a.IsBox ? new Point(a.X + a.Width / 2, a.Y + a.Height / 2) : new Point(a.X2 + 4, a.Y2 - 12);
        FinishCreate(page, new Annotation
        {
            Kind = AnnotationKind.FreeText, X = at.X, Y = at.Y, Width = 60, Height = 24, Text = MeasureScale.Label(quantity, unit),
            Color = Colors.Black, BorderColor = a.Color, StrokeThickness = 1,
        });
    }

    /// <summary>
    /// Marks every instrument and valve tag in the page text (<see cref="TagPattern"/>) with a box
    /// counted in the takeoff, as one change; a tag already marked at its place is not marked twice.
    /// </summary>
    private void ExtractTags_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        if (!doc.IsChangeAllowed(AnnotationKind.Rectangle)) { doc.Status = L("ann.notallowed"); return; }
        FlushEdit();
        List<TagFind> tags;
        int suspects;
        try
        {
            using (RibbonBusy(sender))
                (tags, suspects) = Takeoff.FindTags(PageChars.Read(doc.WorkingBytesSnapshot));
        }
        catch (InvalidDataException ex)
        {
            SoldadexDialog.Error(L("to.tags.title"), ex.Message);
            return;
        }
        var marks = new Dictionary<int, List<Annotation>>();
        foreach (var (index, hit, box) in tags)
        {
            if (index >= doc.Pages.Count) continue;
            double x = box.X - 2, y = box.Y - 2;
            if (doc.Pages[index].Annotations.Any(a => a.TakeoffTag == hit.Key && Math.Abs(a.X - x) < 0.5 && Math.Abs(a.Y - y) < 0.5)) continue;
            if (!marks.TryGetValue(index, out var list)) marks[index] = list = [];
            list.Add(new Annotation
            {
                Kind = AnnotationKind.Rectangle, X = x, Y = y, Width = box.W + 4, Height = box.H + 4, Color = Colors.DarkOrange, StrokeThickness = 1,
                TakeoffTag = hit.Key, TakeoffCategory = TagPattern.CategoryFor(hit.Letters), TakeoffQuantity = 1, TakeoffUnit = "ea", TakeoffSource = "text",
            });
        }
        doc.Status = string.Format(L("to.tags.done"), doc.ImportComments(marks), suspects);
    }

    /// <summary>Walks the takeoff's rows one by one, from the selected mark's tag, to fix their names and categories or delete them.</summary>
    private void CheckTakeoff_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        FlushEdit();
        var rows = doc.TakeoffRows(AppSettings.Current.TakeoffPrices);
        if (rows.Count == 0) { doc.Status = L("to.none"); return; }
        new TakeoffEditDialog(doc, rows, _selectedAnn?.TakeoffTag ?? "") { Owner = this, Title = L("to.check.title") }.ShowDialog();
        if (_selectedAnn != null && doc.PageOf(_selectedAnn) == null) SelectAnnotation(null);
    }

    /// <summary>Selects and shows the next ISA symbol placed with its balloon left empty (no tag), so it is not missed in the takeoff.</summary>
    private void FindEmptyBalloons_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        var empty = doc.Pages.SelectMany(p => p.Annotations
            .Where(a => a.Kind == AnnotationKind.Stamp && a.StampName?.StartsWith("ISA-", StringComparison.Ordinal) == true && string.IsNullOrEmpty(a.TakeoffTag))
            .Select(a => (A: a, Page: p))).ToList();
        if (empty.Count == 0) { doc.Status = L("to.balloons.none"); return; }
        int next = (empty.FindIndex(x => ReferenceEquals(x.A, _selectedAnn)) + 1) % empty.Count;
        var (balloon, page) = empty[next];
        SelectAnnotation(balloon, page);
        ScrollToBox(page.Index, balloon.X, balloon.Y, balloon.Width, balloon.Height, 60);
        doc.Status = string.Format(L("to.balloons.at"), next + 1, empty.Count);
    }

    /// <summary>Asks each category's unit price (kept for the next time), then saves the takeoff's rows as a CSV file.</summary>
    private void ExportTakeoff_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        FlushEdit();
        var settings = AppSettings.Current;
        var categories = doc.TakeoffRows(settings.TakeoffPrices).Select(r => r.Category).Distinct().ToList();
        if (categories.Count == 0) { doc.Status = L("to.none"); return; }
        foreach (var category in categories)
        {
            var name = TakeoffCategory.All.Contains(category) ? TakeoffCategory.Label(category) : category;
            var now = settings.TakeoffPrices.GetValueOrDefault(category).ToString(CultureInfo.InvariantCulture);
            if (SoldadexDialog.Prompt(L("to.export.title"), string.Format(L("to.price.ask"), name), now) is not { } typed) return;
            if (decimal.TryParse(typed, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) && price >= 0) settings.TakeoffPrices[category] = price;
        }
        settings.Save();
        var save = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv", FileName = Path.GetFileNameWithoutExtension(doc.Title) + " - " + L("to.export.name") + ".csv",
        };
        if (save.ShowDialog(this) != true) return;
        var rows = doc.TakeoffRows(settings.TakeoffPrices);
        try
        {
            // With a byte-order mark, so a spreadsheet reads the Thai names as UTF-8.
            File.WriteAllText(save.FileName, Takeoff.Csv(rows), new UTF8Encoding(true));
            doc.Status = string.Format(L("to.export.done"), rows.Count, save.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("to.export.title"), ex.Message);
        }
    }
}
