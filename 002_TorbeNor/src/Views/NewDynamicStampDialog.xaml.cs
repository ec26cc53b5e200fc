/*
 * Runs an editor window for a dynamic stamp template: the form fills from a given template or a
 * fresh default, and each edit rebuilds a Template through Current() and renders it with
 * DynamicStamp.RenderPreview. Token buttons and the ask prompt splice text into ContentBox at the
 * caret. Create validates the name and hands the template to DynamicStamp.Save, leaving the result
 * in Saved. The _ready flag keeps control events fired during setup from rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Template = TorbeNor.Services.DynamicStamp.Template;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = Wpf.Ui.Controls.TextBox;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// Custom-stamp editor. Every choice repaints the preview (the same
/// renderer used to stamp, so preview == stamp), and the tokens insert at the
/// caret so nobody has to memorise {date.be}/{ask:Who}.
/// </summary>
public partial class NewDynamicStampDialog : FluentWindow
{
    /// <summary>
    /// Holds the start template only when it is not built in; its FilePath goes into every
    /// Current() result, while a built-in start is saved with no file path.
    /// </summary>
    private readonly Template? _editing;
    private readonly string _group;
    private Color _color = Color.FromRgb(26, 62, 139);

    public Template? Saved { get; private set; }

    public NewDynamicStampDialog(Template? start = null, string? group = null)
    {
        InitializeComponent();
        // The explicit group wins, then the start template's group, then "Dynamic".
        _group = group ?? start?.Group ?? "Dynamic";
        // every installed family
        FontBox.ItemsSource = Fonts.SystemFontFamilies
            .Select(f => f.Source).OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase).ToList();
        SizeBox.ItemsSource = new[] { "12", "14", "16", "18", "20", "24", "28", "36", "48" };

        // Fresh templates start with a localised name, the "{date.be}" pattern, an installed font,
        // 20 pt and the same blue that ParseColor falls back to.
        _editing = start is { BuiltIn: false } ? start : null;
        var t = start ?? new Template(Loc.Instance["stamp.dyn.title"], "{date.be}",
                                      SelectFont("Noto Sans Thai"), 20, "#1A3E8B");
        NameBox.Text     = t.Name;
        ContentBox.Text  = t.Pattern;
        SelectComboText(FontBox, SelectFont(t.FontFamily));
        // The size box holds whole points, so 20.6 shows as "21".
        SizeBox.Text     = ((int)Math.Round(t.FontSizePt)).ToString(CultureInfo.InvariantCulture);
        _color           = ParseColor(t.ColorHex);
        ColorPreview.Background = new SolidColorBrush(_color);
        BoldBox.IsChecked = t.Bold;
        (t.Border == "ribbon" ? BRibbon : t.Border == "rect" ? BRect : BNone).IsChecked = true;
        _ready = true;
        // The first preview is drawn on Loaded, after the height clamp, because setup changes are
        // skipped while _ready is false.
        Loaded += (_, _) => { DialogSizer.ClampHeight(this);
                              UpdatePreview(); };
    }

    private bool _ready;  // don't repaint the blank preview while the form is being filled

    /// <summary>Keep a chosen font if installed, else use one that is.</summary>
    private static string SelectFont(string? wanted)
    {
        // Names are compared case-insensitively. With wanted null or uninstalled, the first
        // installed name from the fixed list wins; with none of those, the first installed family;
        // with no families at all, "Tahoma".
        var installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToList();
        if (installed.Any(s => string.Equals(s, wanted, StringComparison.OrdinalIgnoreCase)))
            return wanted!;
        foreach (var pref in new[] { "Tahoma", "Leelawadee UI", "Segoe UI", "Arial" })
            if (installed.Any(s => string.Equals(s, pref, StringComparison.OrdinalIgnoreCase)))
                return pref;
        return installed.FirstOrDefault() ?? "Tahoma";
    }

    private static void SelectComboText(ComboBox box, string value)
    {
        // If the value is not one of the items, nothing is selected and it is shown as free text,
        // so an uninstalled font still appears.
        box.SelectedItem = (box.ItemsSource as IEnumerable<string>)
            ?.FirstOrDefault(s => string.Equals(s, value, StringComparison.OrdinalIgnoreCase));
        if (box.SelectedItem == null) box.Text = value;
    }

    private Template Current()
    {
        var border = BRibbon.IsChecked == true ? "ribbon"
                   : BRect.IsChecked == true   ? "rect" : "none";
        // Unparsable text gives 40 pt, and the result is clamped to 8–200, so "300" becomes 200
        // and "abc" 40.
        var size = double.TryParse(SizeBox.Text, NumberStyles.Any,
                                   CultureInfo.InvariantCulture, out var s) ? s : 40;
        // A listed font comes from SelectedItem; typed text is used otherwise, and blank falls
        // back to "Tahoma".
        var font = FontBox.SelectedItem as string ?? FontBox.Text;
        return new Template(NameBox.Text?.Trim() ?? "",
                            ContentBox.Text ?? "",
                            string.IsNullOrWhiteSpace(font) ? "Tahoma" : font,
                            Math.Clamp(size, 8, 200),
                            Hex(_color), BoldBox.IsChecked == true,
                            border, false, _editing?.FilePath, _group);
    }

    private void UpdatePreview()
    {
        if (!_ready) return;
        try
        {
            var t = Current();
            // Any rendering failure blanks the preview rather than raising; the callback answers
            // null for every lookup.
            PreviewImg.Source = DynamicStamp.RenderPreview(t, DateTime.Now, _ => null);
        }
        catch { PreviewImg.Source = null; }
    }

    private void Option_Changed(object sender, System.Windows.RoutedEventArgs e) => UpdatePreview();

    private void InsertField_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is System.Windows.FrameworkElement f && f.Tag is string token)
            InsertAtCaret(token);
    }

    private void InsertAsk_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var label = SoldadexDialog.Prompt(Loc.Instance["stamp.dyn.title"],
                                     Loc.Instance["stamp.dyn.ask.label"], "");
        if (string.IsNullOrWhiteSpace(label)) return;
        // keep the caption brace-free
        var safe = label.Trim().Replace("{", "").Replace("}", "");
        InsertAtCaret("{ask:" + safe + "}");
    }

    private void InsertAtCaret(string token)
    {
        // The caret is read before Text is replaced. With text "AB", caret 1 and token "{x}", the
        // result is "A{x}B" with the caret at 4.
        var i = ContentBox.SelectionStart;
        var text = ContentBox.Text ?? "";
        ContentBox.Text = text.Insert(Math.Clamp(i, 0, text.Length), token);
        ContentBox.SelectionStart = i + token.Length;
        ContentBox.Focus();
        UpdatePreview();
    }

    private void Colour_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new ColorPickerDialog(_color) { Owner = this };
        // Colour and preview change only when the picker returns true.
        if (dlg.ShowDialog() == true)
        {
            _color = dlg.SelectedColor;
            ColorPreview.Background = new SolidColorBrush(_color);
            UpdatePreview();
        }
    }

    private void Create_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var t = Current();
        // A blank or whitespace name blocks saving and the dialog stays open.
        if (string.IsNullOrWhiteSpace(t.Name))
        {
            SoldadexDialog.Error(Loc.Instance["stamp.dyn.title"], Loc.Instance["stamp.dyn.noname"]);
            return;
        }
        try
        {
            // On a Save exception, the message is shown and the window stays open with Saved
            // unchanged.
            Saved = DynamicStamp.Save(t);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            SoldadexDialog.Error(Loc.Instance["stamp.dyn.title"], ex.Message);
        }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static Color ParseColor(string hex)
    {
        // A missing '#' is added; unparsable text, or null, falls back to the default blue.
        try { return (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex); }
        catch { return Color.FromRgb(26, 62, 139); }
    }

    /// <summary>
    /// Alpha is dropped: (26, 62, 139) gives "#1A3E8B".
    /// </summary>
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
}
