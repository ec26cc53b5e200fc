/*
 * Lets the user pick an RGB colour through four linked inputs: a hex text box, three sliders, a
 * fixed preset row and a generated palette. Every input funnels into SetColor, which stores
 * SelectedColor, repaints the preview and writes the colour back to the hex box and sliders,
 * skipping the input the change came from. The _sync flag stops those write-backs from re-entering
 * through the text and slider change handlers. Ok and Cancel only set DialogResult, and
 * SelectedColor keeps the last chosen colour either way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfSlider = System.Windows.Controls.Slider;

namespace TorbeNor.Views;

/// <summary>Colour picker: hex entry, RGB sliders, preset row and a hue/brightness palette.</summary>
public partial class ColorPickerDialog : FluentWindow
{
    private static readonly string[] Presets =
    [
        "#E53935", "#D32F2F", "#C62828", "#F9A825", "#FB8C00", "#FDD835",
        "#43A047", "#2E7D32", "#00897B", "#1E88E5", "#1565C0", "#3949AB",
        "#8E24AA", "#6D4C41", "#000000", "#5F6368", "#BDBDBD", "#FFFFFF"
    ];

    /// <summary>
    /// True while SetColor writes to the controls, so the change handlers return early and the
    /// programmatic updates don't loop back into SetColor.
    /// </summary>
    private bool _sync;

    public Color SelectedColor { get; private set; } = Colors.Gold;

    public ColorPickerDialog(Color initial)
    {
        InitializeComponent();
        BuildPresets();
        BuildPalette();
        // Passing null as the source syncs both the hex box and the sliders to the initial colour,
        // replacing the Gold default.
        SetColor(initial, null);
    }

    private void BuildPresets()
    {
        foreach (var hex in Presets)
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            var sw = new Border
            {
                Width = 26, Height = 26, Margin = new Thickness(3), CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(c), Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush = (WpfBrush)FindResource("ControlStrokeColorDefaultBrush"),
                ToolTip = hex
            };
            // The lambda captures this iteration's colour, because each foreach iteration has its
            // own variable.
            sw.MouseLeftButtonDown += (_, _) => SetColor(c, null);
            PresetRow.Children.Add(sw);
        }
    }

    private void BuildPalette()
    {
        // grayscale row, then 12 hues × 5 brightness levels
        for (var i = 0; i < 12; i++)
        {
            // Integer arithmetic spreads 12 grays from 0 to 255: i=0 gives 0, i=5 gives 1275/11 =
            // 115, and i=11 gives 255.
            var v = (byte)(i * 255 / 11);
            AddSwatch(Color.FromRgb(v, v, v));
        }
        // Each of these five brightness levels loops over 12 hues at 30-degree steps with
        // saturation 0.85, adding 60 swatches after the 12 grays.
        double[] rows = [1.0, 0.82, 0.64, 0.46, 0.30];
        foreach (var br in rows)
            for (var h = 0; h < 12; h++)
                AddSwatch(FromHsv(h * 30, 0.85, br));
    }

    private static Color FromHsv(double h, double s, double v)
    {
        // HSV to RGB: c is the chroma, x is the secondary component for the hue's 60-degree
        // sector, and m lifts all channels to the target value. For h=0, s=0.85, v=1 this gives
        // c=0.85, x=0 and m=0.15, so the result is 255, 38, 38 after truncation.
        var c = v * s;
        var x = c * (1 - Math.Abs(((h / 60) % 2) - 1));
        var m = v - c;
        double r1 = 0, g1 = 0, b1 = 0;
        if (h < 60) { r1 = c; g1 = x; }
        else if (h < 120) { r1 = x; g1 = c; }
        else if (h < 180) { g1 = c; b1 = x; }
        else if (h < 240) { g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; b1 = c; }
        else { r1 = c; b1 = x; }
        return Color.FromRgb((byte)((r1 + m) * 255), (byte)((g1 + m) * 255), (byte)((b1 + m) * 255));
    }

    private void AddSwatch(Color c)
    {
        var sw = new Border
        {
            Height = 20, Margin = new Thickness(1), CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(c), Cursor = Cursors.Hand,
            ToolTip = $"#{c.R:X2}{c.G:X2}{c.B:X2}"
        };
        sw.MouseLeftButtonDown += (_, _) => SetColor(c, null);
        PaletteGrid.Children.Add(sw);
    }

    private void SetColor(Color c, string? from)
    {
        // Writing HexBox.Text or the slider values below raises their change handlers, which would
        // otherwise call back in here.
        if (_sync) return;
        _sync = true;
        SelectedColor = c;
        Preview.Background = new SolidColorBrush(c);
        // The source input is left untouched, so the user's own text or slider drag isn't
        // rewritten mid-edit.
        if (from != "hex") HexBox.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        if (from != "rgb")
        {
            RSlider.Value = c.R;
            GSlider.Value = c.G;
            BSlider.Value = c.B;
        }
        _sync = false;
    }

    private void Hex_Changed(object sender, TextChangedEventArgs e)
    {
        if (_sync) return;
        var t = HexBox.Text?.Trim() ?? "";
        // A missing leading # is added, so 1E88E5 and #1E88E5 both parse.
        if (!t.StartsWith('#')) t = "#" + t;
        // ConvertFromString throws on partial or invalid text; the exception is swallowed and the
        // last valid colour stays selected until the text parses.
        try { SetColor((Color)ColorConverter.ConvertFromString(t), "hex"); }
        catch { /* wait for a valid colour */ }
    }

    private void Rgb_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Slider change events can fire while InitializeComponent is still assigning the named
        // sliders, so the handler ignores the call until all three exist.
        if (_sync || RSlider == null || GSlider == null || BSlider == null) return;
        // Casting to byte truncates any fractional slider position.
        SetColor(Color.FromRgb((byte)RSlider.Value, (byte)GSlider.Value, (byte)BSlider.Value), "rgb");
    }

    private void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
