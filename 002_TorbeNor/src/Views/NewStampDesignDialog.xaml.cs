/*
 * Runs a dialog that names a new template, picks its collection and sets its paper size in
 * millimetres, either from four preset radio buttons or from custom width and height boxes.
 * ReadSize turns the current choice into WidthMm/HeightMm, shows a problem text when a custom size
 * is invalid and enables Create only when the size is usable. Static fields carry the last preset
 * and custom size into the next dialog once Create succeeds. ForPaper reuses the same window to
 * change only the size, hiding the name and group rows and skipping their checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = Wpf.Ui.Controls.TextBox;
using Wpf.Ui.Controls;
using CheckBox = System.Windows.Controls.CheckBox;
using Image = System.Windows.Controls.Image;
using DataGrid = System.Windows.Controls.DataGrid;

namespace TorbeNor.Views;

/// <summary>
/// Create a template: how it's named/collected and what size it is.
/// The size defaults to A4 portrait; a custom size must lie within the
/// accepted range before it can be confirmed.
/// </summary>
public partial class NewStampDesignDialog : FluentWindow
{
    // remembered across opens, so the second template doesn't repeat
    // the work of picking the size again
    private static string _lastSize = "a4p";
    /// <summary>
    /// Fills the custom boxes until a custom size is confirmed.
    /// </summary>
    private static (double W, double H) _lastCustom = (100, 50);

    /// <summary>
    /// Set only by ForPaper; Create then checks the size alone.
    /// </summary>
    private bool _paperOnly;

    public string StampName => NameBox.Text.Trim();
    public string Group => (GroupBox.Text ?? "").Trim();
    /// <summary>
    /// Stays A4 portrait until ReadSize runs; afterwards it tracks the checked option.
    /// </summary>
    public double WidthMm { get; private set; } = 210;
    public double HeightMm { get; private set; } = 297;

    /// <summary>Create one: a name, where its collection sits.</summary>
    public NewStampDesignDialog(IEnumerable<string> collections, string? group)
    {
        InitializeComponent();
        var existing = collections.ToList();
        GroupBox.ItemsSource = existing;
        GroupBox.Text        = group ?? Loc.Instance["ss.defaultgroup"];
        NameBox.Text         = Loc.Instance["ss.defaultname"];
        // Invariant "0.#" writes 100 as "100" and 12.34 as "12.3".
        WidthBox.Text  = _lastCustom.W.ToString("0.#", CultureInfo.InvariantCulture);
        HeightBox.Text = _lastCustom.H.ToString("0.#", CultureInfo.InvariantCulture);
        (_lastSize switch { "a4l" => A4l, "a5" => A5, "small" => Small, "custom" => Custom, _ => A4p })
            .IsChecked = true;
        // Called directly so the custom row and size text match the preset just checked, even if
        // its Checked event ran before the named parts existed.
        Size_Changed(this, new System.Windows.RoutedEventArgs());
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>Change an existing template's paper size — nothing else.</summary>
    public static NewStampDesignDialog ForPaper(double widthMm, double heightMm)
    {
        // The tolerance is 0.6 mm, so 209.5 × 297 still counts as A4 portrait.
        bool Near(double a, double b) => Math.Abs(a - b) < 0.6;

        var d = new NewStampDesignDialog(Array.Empty<string>(), null) { _paperOnly = true };
        d.WhoRows.Visibility     = System.Windows.Visibility.Collapsed;
        d.Title = d.Bar.Title    = Loc.Instance["nsd.paper.title"];
        d.CreateBtn.Content      = Loc.Instance["nsd.paper.apply"];

        var pick = Near(widthMm, 210) && Near(heightMm, 297) ? d.A4p
                 : Near(widthMm, 297) && Near(heightMm, 210) ? d.A4l
                 : Near(widthMm, 148) && Near(heightMm, 210) ? d.A5
                 : Near(widthMm, 100) && Near(heightMm, 50)  ? d.Small
                 : d.Custom;
        // Only a non-preset size overwrites the boxes; for presets they keep the remembered custom
        // values.
        if (pick == d.Custom)
        {
            d.WidthBox.Text  = widthMm.ToString("0.#", CultureInfo.InvariantCulture);
            d.HeightBox.Text = heightMm.ToString("0.#", CultureInfo.InvariantCulture);
        }
        pick.IsChecked = true;
        d.Size_Changed(d, new System.Windows.RoutedEventArgs());
        d.Loaded += (_, _) => pick.Focus();
        return d;
    }

    /// <summary>
    /// With nothing checked, this gives "a4p".
    /// </summary>
    private string Chosen =>
        A4l.IsChecked == true ? "a4l" : A5.IsChecked == true ? "a5"
      : Small.IsChecked == true ? "small" : Custom.IsChecked == true ? "custom" : "a4p";

    private void Size_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Events can fire during InitializeComponent before CustomRow exists.
        if (CustomRow == null) return;   // XAML initialisation order
        CustomRow.Visibility = Custom.IsChecked == true ? System.Windows.Visibility.Visible
                                                        : System.Windows.Visibility.Collapsed;
        ReadSize();
    }

    private void Custom_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => ReadSize();

    /// <summary>
    /// The size the OK will get, or the reason it can't be used.
    /// </summary>
    private bool ReadSize()
    {
        if (SizeText == null) return false;   // XAML initialisation order
        string? problem = null;
        switch (Chosen)
        {
            case "a4l":   WidthMm = 297; HeightMm = 210; break;
            case "a5":    WidthMm = 148; HeightMm = 210; break;
            case "small": WidthMm = 100; HeightMm = 50; break;
            case "custom":
                // Values parse with invariant culture and must lie within 10–5080 inclusive, so
                // "5080" passes while "9.9" or "12,5" fail.
                if (double.TryParse(WidthBox.Text,  NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                    && double.TryParse(HeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
                    && w >= 10 && h >= 10 && w <= 5080 && h <= 5080)
                { WidthMm = w; HeightMm = h; }
                else problem = string.Format(Loc.Instance["nsd.badsize"], 10, 5080);
                break;
            default:      WidthMm = 210; HeightMm = 297; break;
        }
        Problem.Text = problem ?? "";
        Problem.Visibility = problem == null ? System.Windows.Visibility.Collapsed
                                             : System.Windows.Visibility.Visible;
        // The confirmed size is shown with current-culture formatting.
        SizeText.Text = problem == null ? string.Format(Loc.Instance["ss.result"],
                            WidthMm.ToString("0.#"), HeightMm.ToString("0.#")) : "";
        CreateBtn.IsEnabled = problem == null;
        return problem == null;
    }

    private void Create_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checks run in order: name, then group, then size, and focus moves to the first empty
        // field.
        if (!_paperOnly && StampName.Length == 0) { NameBox.Focus(); return; }
        if (!_paperOnly && Group.Length == 0) { GroupBox.Focus(); return; }
        if (!ReadSize()) return;    // already explained above
        // Only a successful Create updates the remembered choice, and the custom size is kept only
        // when Custom was chosen.
        _lastSize = Chosen;
        if (_lastSize == "custom") _lastCustom = (WidthMm, HeightMm);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
