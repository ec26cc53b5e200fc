using System.Globalization;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Change the paper size of pages, like Acrobat's "Resize Pages" — standard sizes or a
/// custom width × height, portrait/landscape, and what to apply it to. The content is
/// scaled (with a small margin so nothing is clipped) rather than cropped. After ShowDialog
/// the caller reads <see cref="WidthPt"/>/<see cref="HeightPt"/>/<see cref="AllPages"/>.
/// </summary>
public partial class ResizePagesDialog
{
    private readonly double _fromW;
    private readonly double _fromH;
    private readonly int _selectedCount;
    private readonly int _pageCount;

    /// <summary>Millimetres → PDF points.</summary>
    private static double Mm(double mm) => mm * 72.0 / 25.4;

    /// <summary>
    /// The picker's sizes in millimetres, ISO 216 first and the US ones after — nobody spells
    /// "Letter is 215.9 × 279.4" out, but everybody asks their printer for it.
    /// </summary>
    private static readonly Sheet[] Sheets =
    {
        new("A0", Mm(841), Mm(1189)),      new("A1", Mm(594), Mm(841)),
        new("A2", Mm(420), Mm(594)),       new("A3", Mm(297), Mm(420)),
        new("A4", Mm(210), Mm(297)),       new("A5", Mm(148), Mm(210)),
        new("Letter", Mm(215.9), Mm(279.4)), new("Legal", Mm(215.9), Mm(355.6)),
        new("Tabloid", Mm(279.4), Mm(431.8)),
        new("ARCH C", Mm(457.2), Mm(609.6)), new("ARCH D", Mm(609.6), Mm(914.4)),
        new("ARCH E", Mm(914.4), Mm(1219.2)),
    };

    private sealed record Sheet(string Name, double W, double H);

    /// <summary>The new width of the page, in points.</summary>
    public double WidthPt { get; private set; }

    /// <summary>The new height of the page, in points.</summary>
    public double HeightPt { get; private set; }

    /// <summary>True when the resize should cover every page rather than just the selection.</summary>
    public bool AllPages { get; private set; }

    public ResizePagesDialog(double fromWidthPt, double fromHeightPt, int selectedCount, int pageCount)
    {
        InitializeComponent();
        _fromW = fromWidthPt;
        _fromH = fromHeightPt;
        // A count below one is raised to one so the scope labels never read zero pages.
        _selectedCount = Math.Max(1, selectedCount);
        _pageCount = Math.Max(1, pageCount);

        string now = PaperSizes.Describe(fromWidthPt, fromHeightPt);
        NowText.Text = string.Format(Mvvm.Loc.Instance["rs.now"],
            now.Length > 0 ? now : Mvvm.Loc.Instance["paper.custom"],
            $"{fromWidthPt * 25.4 / 72:0.0} × {fromHeightPt * 25.4 / 72:0.0} mm");

        foreach (var s in Sheets)
            SizeBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = $"{s.Name}   ({s.W * 25.4 / 72:0} × {s.H * 25.4 / 72:0} mm)",
                Tag = s,
            });
        SizeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Mvvm.Loc.Instance["rs.custom"], Tag = null });
        // Preselect A4, or A3 when the pages are A4 already.
        int pick = Array.FindIndex(Sheets, s => s.Name == (now.StartsWith("A4") ? "A3" : "A4"));
        SizeBox.SelectedIndex = pick >= 0 ? pick : 0;

        ScopeSelected.Content = string.Format(Mvvm.Loc.Instance["rs.scope.selected"], _selectedCount);
        ScopeAll.Content = string.Format(Mvvm.Loc.Instance["rs.scope.all"], _pageCount);
        Describe();
    }

    /// <summary>The chosen size as given (before portrait/landscape): a standard sheet or the custom one.</summary>
    private (double W, double H)? Chosen()
    {
        // Null while nothing is selected, and also for a custom entry whose text does not parse or
        // falls outside 5–5000 mm on either side; every caller reads null as "no usable size yet".
        if (SizeBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item)
            return null;

        if (item.Tag is not Sheet sheet)
        {
            // Parsing uses the current culture, so "210,5" is accepted where a comma is the
            // decimal separator.
            if (!double.TryParse(CustomW.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double cw)
                || !double.TryParse(CustomH.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double ch)
                || cw < 5 || ch < 5 || cw > 5000 || ch > 5000)
                return null;
            return (Mm(cw), Mm(ch));
        }
        return (sheet.W, sheet.H);
    }

    /// <summary>The chosen size oriented the way the user asked (Auto keeps the current page's orientation).</summary>
    private (double W, double H)? Oriented()
    {
        if (Chosen() is not var (w, h)) return null;
        // Auto follows the current page, and a square page counts as portrait.
        bool wantLandscape = OriLandscape.IsChecked == true || (OriAuto.IsChecked == true && _fromW > _fromH);
        // Sides are reordered rather than swapped, so a custom 300 × 200 under Portrait gives 200
        // × 300 and under Landscape stays 300 × 200.
        return wantLandscape ? (Math.Max(w, h), Math.Min(w, h)) : (Math.Min(w, h), Math.Max(w, h));
    }

    /// <summary>Refreshes the size/scale line, and only offers OK when the size is usable.</summary>
    private void Describe()
    {
        // XAML hooks such as Checked="Option_Changed" on the preselected radio button can fire
        // during InitializeComponent, before these fields are set.
        if (ResultText == null || OkButton == null) return;
        if (Oriented() is not var (w, h))
        {
            ResultText.Text = Mvvm.Loc.Instance["rs.needsize"];
            OkButton.IsEnabled = false;
            return;
        }
        var fit = Services.PageResizeService.Fit(_fromW, _fromH, w, h);
        string pickName = PaperSizes.Describe(w, h);
        int targets = ScopeAll.IsChecked == true ? _pageCount : _selectedCount;
        string line = string.Format(Mvvm.Loc.Instance["rs.result"], targets,
            pickName.Length > 0 ? pickName : $"{w * 25.4 / 72:0.0} × {h * 25.4 / 72:0.0} mm",
            (fit.Scale * 100).ToString("0.#"));
        // Offsets under one point (about 0.35 mm) are treated as no margin and not shown.
        if (fit.OffsetX > 1 || fit.OffsetY > 1)
            line += " " + string.Format(Mvvm.Loc.Instance["rs.margin"], $"{fit.OffsetX * 25.4 / 72:0.0}", $"{fit.OffsetY * 25.4 / 72:0.0}");
        // The small tolerance keeps a scale that is 1.0 apart from rounding from being reported as
        // enlarging.
        if (fit.Scale > 1.005) line += " " + Mvvm.Loc.Instance["rs.enlarging"];
        ResultText.Text = line;
        OkButton.IsEnabled = true;
    }

    private void Size_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The SelectedIndex set in the constructor raises this before the custom row exists.
        if (CustomRow == null) return;
        // Only the custom entry has a null Tag, so a null Tag shows the width and height boxes.
        bool isCustom = (SizeBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag == null;
        CustomRow.Visibility = isCustom ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        Describe();
    }

    private void Custom_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Describe();

    private void Option_Changed(object sender, System.Windows.RoutedEventArgs e) => Describe();

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Repeats the check in Describe, since OK is IsDefault and Enter could reach it.
        if (Oriented() is not var (w, h)) return; // the button is off; nothing to commit
        WidthPt = w;
        HeightPt = h;
        AllPages = ScopeAll.IsChecked == true;
        // Setting DialogResult closes the dialog; the size and scope properties are filled in only
        // on this path.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
