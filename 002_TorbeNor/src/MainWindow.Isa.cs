using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.Views;
using Image = System.Windows.Controls.Image;

namespace TorbeNor;

/// <summary>
/// ISA-5.1 instrument symbols (<see cref="IsaSymbols"/>) placed on a drawing as stamps, their tag
/// written in them and kept as the stamp's takeoff tag.
/// </summary>
public partial class MainWindow
{
    /// <summary>The symbols, dropped under the button; the one picked asks for its tag, then is placed like any stamp.</summary>
    private void IsaSymbols_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        foreach (var def in IsaSymbols.All)
        {
            var item = Mi(L("isa." + def.Key), () => PlaceIsaSymbol(def));
            item.Icon = new Image { Source = IsaPicture(def, "", ""), Height = 20, Stretch = Stretch.Uniform };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Asks for the tag (empty leaves the balloon empty) and places the symbol at its drawn size. A
    /// tagged instrument counts once in the takeoff under its tag, as an instrument or, for a final
    /// V, a valve.
    /// </summary>
    private void PlaceIsaSymbol(IsaSymbols.Def def)
    {
        if (SoldadexDialog.Prompt(L("isa.title"), L("isa.tag"), "") is not { } typed) return;
        var (letters, number) = IsaSymbols.Split(typed);
        var picture = IsaPicture(def, letters, number);
        var stamp = new Annotation
        {
            Kind = AnnotationKind.Stamp, ImagePath = KeepPng(picture), StampName = "ISA-" + def.Key,
            Text = (letters + " " + number).Trim(),
        };
        if (letters.Length > 0)
        {
            stamp.TakeoffTag = number.Length > 0 ? letters + "-" + number : letters;
            stamp.TakeoffCategory = TagPattern.CategoryFor(letters);
            (stamp.TakeoffQuantity, stamp.TakeoffUnit) = (1, "ea");
        }
        BeginStampPlacement(stamp, picture.Width);
    }

    /// <summary>
    /// Draws a symbol in black, 40 DIP (about 10.6 mm) high, at 300 dpi: its frame, the line across
    /// it, the tag's letters above the middle and its number below.
    /// </summary>
    private static BitmapSource IsaPicture(IsaSymbols.Def def, string letters, string number)
    {
        const double H = 40, Stroke = 1.2, Dpi = 300, Text = 10;
        double w = def.Frame == "computer" ? 46 : H, r = H / 2 - Stroke, m = Stroke / 2;
        var ink = new Pen(Brushes.Black, Stroke);
        var centre = new Point(w / 2, H / 2);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            Geometry Shape(params Point[] corners) => new PathGeometry([new PathFigure(corners[0], [new PolyLineSegment(corners.Skip(1), true)], true)]);
            if (def.Frame is "shared" or "plc") dc.DrawRectangle(null, ink, new Rect(m, m, w - Stroke, H - Stroke));
            switch (def.Frame)
            {
                case "circle" or "shared":
                    dc.DrawEllipse(null, ink, centre, r, r);
                    break;
                case "computer":
                    dc.DrawGeometry(null, ink, Shape(new(w * 0.25, m), new(w * 0.75, m), new(w - m, H / 2), new(w * 0.75, H - m), new(w * 0.25, H - m), new(m, H / 2)));
                    break;
                case "plc":
                    dc.DrawGeometry(null, ink, Shape(new(w / 2, m), new(w - m, H / 2), new(w / 2, H - m), new(m, H / 2)));
                    break;
            }
            if (def.Line != "none")
                dc.DrawLine(def.Line == "dashed" ? new Pen(Brushes.Black, Stroke) { DashStyle = DashStyles.Dash } : ink,
                    new Point(m, H / 2), new Point(w - m, H / 2));
            var face = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            foreach (var (text, above) in new[] { (letters, true), (number, false) })
            {
                if (text.Length == 0) continue;
                var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, Text, Brushes.Black, 1.0);
                dc.DrawText(ft, new Point((w - ft.Width) / 2, above ? H / 2 - 1.5 - ft.Height : H / 2 + 1.5));
            }
        }
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * Dpi / 96), (int)Math.Ceiling(H * Dpi / 96), Dpi, Dpi, PixelFormats.Pbgra32);
        bmp.Render(dv);
        bmp.Freeze();
        return bmp;
    }
}
