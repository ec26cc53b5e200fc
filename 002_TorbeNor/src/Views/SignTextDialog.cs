/*
 * Edits which signature lines print, and their order, font, colour and date format, with a live
 * preview. The constructor fills the pickers, and Load copies a spec into the rows and widgets.
 * Every later edit (text, checkbox, selection, row toggle, reorder, colour pick) ends in Refresh,
 * which builds a fresh spec with Current and renders it; Refresh does nothing while _loading is
 * set. OK builds the spec once more into Result. Font size and alignment are copied from the
 * loaded spec and are not edited here.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Signature text settings: which lines print, font, colour, date format and the order they stack in,
/// with a live preview.
/// </summary>
public partial class SignTextDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Stays a default spec unless OK is clicked, so after Cancel it holds defaults, not the spec
    /// passed in.
    /// </summary>
    public SignTextSpec Result { get; private set; } = new();

    /// <summary>
    /// Rows in display order; Current turns this order into the spec's Order list.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    private readonly SignFacts _facts;
    /// <summary>
    /// Comes from the loaded spec or from the picker as #RRGGBB; it is written into ColorHex
    /// unchanged.
    /// </summary>
    private string _colour = "#000000";
    private SignTextSpec _kept = new();   // carries the alignment and base size, which this form does not edit

    // set while the form is being (re)built, so a widget firing mid-load cannot read a half-made list
    private bool _loading = true;

    public SignTextDialog(SignTextSpec spec, SignFacts facts)
    {
        InitializeComponent();
        _facts = facts;

        foreach (var f in SignText.DateFormats) DateCombo.Items.Add(f);
        // Index 0 is the localized automatic entry; Current maps index 0 to an empty FontFamily.
        FontCombo.Items.Add(Loc.Instance["st.font.auto"]);
        // Only fonts installed on this machine are offered, matched case-insensitively on the
        // family Source name.
        foreach (var f in new[] { "Tahoma", "Leelawadee UI", "Sarabun", "TH Sarabun New", "Angsana New",
                                  "Cordia New", "Segoe UI", "Arial", "Times New Roman", "Courier New" })
            if (System.Windows.Media.Fonts.SystemFontFamilies.Any(x => string.Equals(x.Source, f, System.StringComparison.OrdinalIgnoreCase)))
                FontCombo.Items.Add(f);

        FieldList.ItemsSource = _rows;
        // A null spec is replaced by defaults.
        Load(spec ?? new SignTextSpec());
        _loading = false;
        // Widget events raised during Load were ignored, so this first call draws the initial
        // preview.
        Refresh();
    }

    // If the dialog comes out taller than the work area, pin its height to the screen once.
    private void Dialog_Loaded(object sender, RoutedEventArgs e)
    {
        var wa = SystemParameters.WorkArea;
        // Example: a 1040-pixel work area gives 1000; a 1100-pixel dialog is cut to 1000 and
        // placed 20 below the work area top, leaving 20 at each edge.
        var avail = wa.Height - 40;
        if (ActualHeight <= avail) return;
        // Switched to Manual so the fixed height set next applies instead of sizing to content.
        SizeToContent = SizeToContent.Manual;
        Height = avail;
        Top = wa.Top + 20;
    }

    private void Load(SignTextSpec s)
    {
        _loading = true;
        _rows.Clear();
        // Labels and hints are looked up under "st.f." and "st.h." plus the field id.
        foreach (var id in SignText.OrderedFields(s))
            _rows.Add(new Row { Id = id, Label = Loc.Instance["st.f." + id], Hint = Loc.Instance["st.h." + id], On = IsOn(s, id) });
        // Handlers are attached after all rows are added, so each later toggle refreshes the
        // preview.
        foreach (var r in _rows) r.PropertyChanged += (_, _) => Refresh();

        LabelsChk.IsChecked = s.ShowLabels;
        CustomLabelBox.Text = s.CustomLabel ?? "";
        CustomValueBox.Text = s.CustomValue ?? "";
        DateCombo.Text = s.DateFormat;
        ThaiDateChk.IsChecked = s.ThaiDate;
        // Blank picks the automatic entry.
        FontCombo.SelectedItem = string.IsNullOrWhiteSpace(s.FontFamily) ? FontCombo.Items[0] : (object)s.FontFamily;
        // A saved font that is not in the list leaves nothing selected, so the automatic entry is
        // used.
        if (FontCombo.SelectedItem == null) FontCombo.SelectedIndex = 0;
        _colour = string.IsNullOrWhiteSpace(s.ColorHex) ? "#000000" : s.ColorHex;
        ColorSwatch.Background = Brush(_colour);
        SplitDnChk.IsChecked = s.SplitDn;
        // Kept for its FontSize and Align, which Current copies through.
        _kept = s;
        _loading = false;
    }

    /// <summary>
    /// Mirror of Set: both must list the same ids; an unknown id reads as off here and is ignored
    /// there.
    /// </summary>
    private static bool IsOn(SignTextSpec s, string id) => id switch
    {
        "name"     => s.ShowName,
        "dn"       => s.ShowDn,
        "reason"   => s.ShowReason,
        "location" => s.ShowLocation,
        "contact"  => s.ShowContact,
        "custom"   => s.ShowCustom,
        "date"     => s.ShowDate,
        "app"      => s.ShowAppVersion,
        _          => false,
    };

    private SignTextSpec Current()
    {
        // Blank texts become null through Nn, and a blank date format falls back to the default
        // pattern.
        var s = new SignTextSpec
        {
            ShowLabels  = LabelsChk.IsChecked == true,
            CustomLabel = Nn(CustomLabelBox.Text),
            CustomValue = Nn(CustomValueBox.Text),
            DateFormat  = string.IsNullOrWhiteSpace(DateCombo.Text) ? "yyyy.MM.dd HH:mm:ss zzz" : DateCombo.Text.Trim(),
            ThaiDate    = ThaiDateChk.IsChecked == true,
            SplitDn     = SplitDnChk.IsChecked == true,
            FontFamily  = FontCombo.SelectedIndex <= 0 ? "" : (string)FontCombo.SelectedItem,
            ColorHex    = _colour,
            FontSize    = _kept.FontSize,
            Align       = _kept.Align,
            Order       = _rows.Select(r => r.Id).ToList(),   // the order the user arranged, not the template's
        };
        // Visibility flags are filled in from the rows after the rest of the spec is built.
        foreach (var r in _rows) Set(s, r.Id, r.On);
        return s;
    }

    private static void Set(SignTextSpec s, string id, bool on)
    {
        switch (id)
        {
            case "name": s.ShowName = on; break;
            case "dn": s.ShowDn = on; break;
            case "reason": s.ShowReason = on; break;
            case "location": s.ShowLocation = on; break;
            case "contact": s.ShowContact = on; break;
            case "custom": s.ShowCustom = on; break;
            case "date": s.ShowDate = on; break;
            case "app": s.ShowAppVersion = on; break;
        }
    }

    private void Refresh()
    {
        if (_loading) return;

        var s = Current();
        // Preview bitmap size in pixels.
        const int W = 560, H = 196;

        // Text only, in one box filling almost the whole preview.
        var stub = new SignAppearanceSpec(null, null, 0.20, 0, SignText.Build(s, _facts), 0, 0, 40, 40, null, null,
                                          new ElemBox(0.02, 0.04, 0.96, 0.92, 0),
                                          s.FontFamily, s.FontSize, s.ColorHex, s.Align);
        // A failed render keeps the previous image.
        try { PreviewImage.Source = SignAppearance.RenderBitmap(W, H, stub, withText: true); }
        catch { /* a half-built form renders nothing — the last good preview stays */ }
    }

    private void Any_Changed(object sender, RoutedEventArgs e) => Refresh();
    private void Any_Changed(object sender, SelectionChangedEventArgs e) => Refresh();
    private void Any_Changed(object sender, TextChangedEventArgs e) => Refresh();

    private void Move(int delta)
    {
        // Example with 5 rows: row 0 with delta -1 gives j = -1, and row 4 with +1 gives j = 5;
        // both return, as does no selection (i = -1).
        int i = FieldList.SelectedIndex, j = i + delta;
        if (i < 0 || j < 0 || j >= _rows.Count) return;
        _rows.Move(i, j);
        // Reselects the moved row so repeated presses keep moving the same row.
        FieldList.SelectedIndex = j;
        Refresh();
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    private void FieldList_KeyDown(object sender, KeyEventArgs e)
    {
        // While Alt is held, WPF reports the arrow key in SystemKey rather than Key.
        if ((Keyboard.Modifiers & ModifierKeys.Alt) == 0) return;   // Alt+Up/Down moves the selected row
        // Handled stops the list from also moving its selection.
        if (e.SystemKey == Key.Up) { Move(-1); e.Handled = true; }
        else if (e.SystemKey == Key.Down) { Move(1); e.Handled = true; }
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        Color cur;
        // An unparsable colour starts the picker at black.
        try { cur = (Color)ColorConverter.ConvertFromString(_colour); }
        catch { cur = Colors.Black; }

        var dlg = new ColorPickerDialog(cur) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var c = dlg.SelectedColor;
        // Alpha is dropped; only red, green and blue are stored as two hex digits each.
        _colour = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        ColorSwatch.Background = Brush(_colour);
        Refresh();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Also resets _kept, so font size and alignment return to defaults too.
        Load(new SignTextSpec());
        Refresh();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Read from the widgets at click time.
        Result = Current();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Example: "  x " becomes "x"; "   " becomes null.
    /// </summary>
    private static string? Nn(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static System.Windows.Media.Brush Brush(string hex)
    {
        // An invalid hex string shows as black.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return System.Windows.Media.Brushes.Black; }
    }

    // One row of the order list; toggling its switch raises PropertyChanged so the preview follows.
    public sealed class Row : INotifyPropertyChanged
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        public string? Hint { get; init; }

        private bool _on;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool On { get => _on; set { if (_on != value) { _on = value; Changed(); } } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Changed([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    }
}
