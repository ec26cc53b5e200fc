using TorbeNor.Models;
using TorbeNor.Services;
using static TorbeNor.Tests.TestPdf;
using Annot = TorbeNor.Services.IncrementalAnnotService.Annot;
using Page = TorbeNor.Services.IncrementalAnnotService.Page;

namespace TorbeNor.Tests;

/// <summary>The WPF-free work under measuring and takeoff: the scale, measured quantities through a save, tags in the page text, the export.</summary>
[Collection("Environment")]
public sealed class TakeoffTests
{
    static AnnotationData Shape(AnnotationKind kind, double x, double y, double x2 = 0, double y2 = 0)
        => new() { Id = Guid.NewGuid(), Kind = kind, X = x, Y = y, X2 = x2, Y2 = y2, Width = 1, Height = 1, Color = "#FFFF0000" };

    [Fact]
    public void CalibratedDistancePerimeterAndAreaComeOutInTheScalesUnitsAndSurviveSaveAndReopen()
    {
        // A line 400 Base units (300 pt) long said to be 6 m: 1 pt is 0.02 m.
        var scale = MeasureScale.Calibrate(MeasureScale.PathPoints(AnnotationApText.Path(Shape(AnnotationKind.Line, 0, 0, 400, 0))), "6 m")!;
        Assert.Equal(("m", 0.02), (scale.Unit, Math.Round(scale.Factor, 6)));

        var distance = Shape(AnnotationKind.Line, 100, 100, 100, 500);
        var perimeter = Shape(AnnotationKind.Line, 100, 600, 300, 600);
        perimeter.Bends = [0, 200, 200, 200];                         // down 200, across 200, up 200
        var area = Shape(AnnotationKind.Cloud, 300, 100);
        (area.StraightPoly, area.CloudPoints) = (true, [0, 0, 200, 0, 200, 200, 0, 200]);
        var measured = new[] { distance, perimeter, area };
        // What the editor's measuring tool (MainWindow.TakeMeasure) counts each shape as in the takeoff.
        Assert.Equal([(6.0, "m", "cable"), (9.0, "m", "cable"), (9.0, "m2", "area")],
            measured.Select(d => scale.Measure(d)!.Value).Select(m => (Math.Round(m.Quantity, 6), m.Unit, m.Category)));
        Assert.Null(scale.Measure(Shape(AnnotationKind.Rectangle, 0, 0)));   // a box measures nothing

        var reopened = PdfAnnotationReader.Read(IncrementalAnnotService.Save(Pdf(""), [new Page(0, measured.Select(d => new Annot(d, d)).ToList())]))[0]
            .Select(f => f.Data).ToList();
        // The shapes come back as they were, so they still measure the same in the scale.
        Assert.Equal([6.0, 9.0, 9.0], reopened.Select(d => Math.Round(scale.Measure(d)!.Value.Quantity, 6)));
    }

    [Fact]
    public void CalibrationTakesAPositiveNumberInAKnownUnit()
    {
        Assert.Equal(new MeasureScale(2.5, "mm"), MeasureScale.Calibrate(1000, "2,500 MM"));
        Assert.Equal(new MeasureScale(1.6, "ft"), MeasureScale.Calibrate(10, "16", "ft"));   // a bare number is in the unit given
        Assert.Null(MeasureScale.Calibrate(10, "0 m"));
        Assert.Null(MeasureScale.Calibrate(10, "5 km"));
        Assert.Null(MeasureScale.Calibrate(10, "five m"));
        Assert.Null(MeasureScale.Calibrate(0, "5 m"));                  // a line with no length
    }

    [Fact]
    public void TagsAreFoundByPatternWithTheirPagesAndLookAlikesAreOnlyCounted()
    {
        var pages = PageChars.Read(Pdf(Line(700, "FIC-101 and PV 2301 per REV-12"), "", Line(700, "see TJ-100 for FIC-101")));
        var (tags, suspects) = Takeoff.FindTags(pages);

        Assert.Equal([(0, "FIC-101"), (0, "PV-2301"), (2, "FIC-101")], tags.Select(t => (t.PageIndex, t.Hit.Key)));
        Assert.Equal(["instrument", "valve"], tags.Take(2).Select(t => TagPattern.CategoryFor(t.Hit.Letters)));
        Assert.Equal(1, suspects);                                       // TJ-100: J may only lead
        Assert.All(tags, t => Assert.True(t.Box.W > 20 && t.Box.H > 5 && t.Box.Y < 200));
    }

    [Fact]
    public void ExportListsEachTagOnceWithItsQuantityPagesAndPrice()
    {
        var rows = Takeoff.Rows(
        [
            new("FIC-101", "instrument", null, 1, "ea", 1),             // its symbol
            new("FIC-101", "instrument", "text", 1, "ea", 1),           // and its tag in the text, twice
            new("FIC-101", "instrument", "text", 1, "ea", 3),
            new("Cable", "cable", "measure", 12.5, "m", 2),
            new("Cable", "cable", "measure", 7.5, "m", 1),
            new("Area", "area", "measure", 30, "m2", 2),
        ], new Dictionary<string, decimal> { ["instrument"] = 1500m, ["cable"] = 42.5m });

        Assert.Equal([("FIC-101", 1m, 1500m, "1 3", 3), ("Cable", 20m, 850m, "1 2", 2), ("Area", 30m, 0m, "2", 1)],
            rows.Select(r => (r.Tag, r.Quantity, r.Total, string.Join(" ", r.Pages), r.Marks)));
        Assert.Equal("text", rows[0].Source);

        var lines = Takeoff.Csv(rows).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Tag,Category,Source,Quantity,Unit,Unit price,Total,Pages,Marks", lines[0]);
        Assert.Equal(["FIC-101,Instrument,text,1,ea,1500,1500,1 3,3", "Cable,Cable,measure,20,m,42.5,850,1 2,2", "Area,Area,measure,30,m2,0,0,2,1"], lines[1..]);
    }
}
