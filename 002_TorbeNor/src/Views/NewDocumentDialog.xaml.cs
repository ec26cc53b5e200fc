using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// Asks for the size, orientation and number of blank pages — for a new
/// document, or for pages to insert into an open one.
/// </summary>
public partial class NewDocumentDialog : FluentWindow
{
    /// <summary>The chosen size, portrait as typed — orientation lives in
    /// <see cref="Landscape"/>.</summary>
    public double WidthMm { get; private set; } = 210;   // A4
    public double HeightMm { get; private set; } = 297;
    public bool Landscape => LandscapeBtn.IsChecked == true;
    public int Pages { get; private set; } = 1;

    public (double Width, double Height) SizeInPoints =>
        BlankDocument.PageSize(WidthMm, HeightMm, Landscape);

    // False while the constructor fills the controls, so their change
    // events don't refresh yet.
    private bool _ready;

    /// <param name="insertingInto">The size of an existing page, when inserting
    /// rather than starting a document — which changes the wording everywhere.</param>
    public NewDocumentDialog((double Width, double Height)? insertingInto = null)
    {
        InitializeComponent();

        foreach (var size in BlankDocument.Sizes)
            SizeCombo.Items.Add(size.ToString());
        SizeCombo.Items.Add(Loc.Instance["nd.customsize"]);

        if (insertingInto is (double w, double h))
        {
            Title = Bar.Title = Loc.Instance["nd.inserttitle"];
            Lead.Text = Loc.Instance["nd.insertdesc"];
            OkBtn.Content = Loc.Instance["nd.insert"];
            CountLabel.Text = Loc.Instance["nd.howmany"];
            StartFrom(w, h);
        }
        else
        {
            SizeCombo.SelectedIndex = 0;         // A4, portrait
            WidthBox.Text = Fmt(210);
            HeightBox.Text = Fmt(297);
        }

        // Set before the first Refresh so later control edits update the preview and the Create
        // button.
        _ready = true;
        Refresh();
    }

    /// <summary>Sets the selection from an existing page — which may be
    /// landscape, and may be a standard size in landscape.</summary>
    private void StartFrom(double wMm, double hMm)
    {
        bool landscape = wMm > hMm;
        // The page is normalised to portrait (short side first) so a landscape page of a standard
        // size still matches its preset; orientation is carried by the radio button instead.
        double w = Math.Min(wMm, hMm);           // as portrait, like what you type
        double h = Math.Max(wMm, hMm);

        // Set while _ready is false, so Orient_Changed does not refresh before the boxes hold the
        // size.
        if (landscape) LandscapeBtn.IsChecked = true;
        var match = BlankDocument.Match(w, h);
        if (match != null) { w = match.WidthMm; h = match.HeightMm; }

        WidthBox.Text = Fmt(w);
        HeightBox.Text = Fmt(h);
        SizeCombo.SelectedIndex = match == null
            ? SizeCombo.Items.Count - 1          // Custom
            : BlankDocument.Sizes.ToList().IndexOf(match);
    }

    /// <summary>
    /// Rounds to one decimal and drops a trailing zero, so 210 shows as "210" and 215.94 as
    /// "215.9"; uses the current culture, matching the parse in Refresh.
    /// </summary>
    private static string Fmt(double mm) => Math.Round(mm, 1).ToString("0.#");

    /// <summary>
    /// The last item is always the custom entry, added after every preset in the constructor.
    /// </summary>
    private bool IsCustom => SizeCombo.SelectedIndex == SizeCombo.Items.Count - 1;

    // ---------- events ----------

    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (!IsCustom && SizeCombo.SelectedIndex >= 0)
        {
            // Preset indices line up with BlankDocument.Sizes because the combo was filled from it
            // in that order.
            var size = BlankDocument.Sizes[SizeCombo.SelectedIndex];
            WidthBox.Text = Fmt(size.WidthMm);
            HeightBox.Text = Fmt(size.HeightMm);
        }
        Refresh();
    }

    private void Orient_Changed(object sender, RoutedEventArgs e) { if (_ready) Refresh(); }
    private void Custom_Changed(object sender, TextChangedEventArgs e) { if (_ready) Refresh(); }

    private void Refresh()
    {
        // The boxes are parsed even for a preset, so a preset is validated the same way as typed
        // input.
        bool custom = IsCustom;
        CustomLabel.Visibility = CustomRow.Visibility =
            custom ? Visibility.Visible : Visibility.Collapsed;

        var problem = (string?)null;

        // The boxes hold either a preset's size or the typed one; parse them
        // either way.
        if (!double.TryParse(WidthBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double w) ||
            !double.TryParse(HeightBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double h))
        {
            problem = Loc.Instance["nd.badsize"];
        }
        // Sizes outside 10–5080 mm are refused.
        else if (w < 10 || h < 10 || w > 5080 || h > 5080)
        {
            problem = string.Format(Loc.Instance["nd.range"], 10d, 5080d);
        }
        else
        {
            // Only a fully valid size is stored; on bad input the last good size is kept, so
            // SizeInPoints stays computable.
            WidthMm = w;
            HeightMm = h;
        }

        if (problem == null)
        {
            // Checked only when the size is valid, so at most one problem is shown at a time.
            if (!int.TryParse(CountBox.Text, NumberStyles.Integer,
                    CultureInfo.CurrentCulture, out int n) || n < 1 || n > 500)
                problem = string.Format(Loc.Instance["nd.badcount"], 500);
            else
                Pages = n;
        }

        Problem.Text = problem ?? "";
        Problem.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        OkBtn.IsEnabled = problem == null;

        var (W, H) = SizeInPoints;
        Measured.Text = problem == null
            ? string.Format(Loc.Instance["nd.measured"], Math.Round(W, 1), Math.Round(H, 1))
            : "";
    }

    /// <summary>
    /// Enter triggers the default button even when it is disabled, so the check keeps an invalid
    /// entry from closing the dialog.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) { if (OkBtn.IsEnabled) DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
