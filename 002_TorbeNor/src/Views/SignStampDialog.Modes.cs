using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Microsoft.Win32;

namespace TorbeNor.Views;

public partial class SignStampDialog
{
    /// <summary>Pen colour currently fed to the canvas.</summary>
    private Color _penColor = SignatureInks.Default.Colour;

    private readonly ObservableCollection<InkChoice> _inks = new();

    private readonly Stopwatch _strokeClock = new();

    public sealed record SavedSig(string Path, BitmapImage Thumb);
    private sealed record InkChoice(InkColour Ink, string Label)
    {
        public Brush Brush => Ink.Brush;
        public Brush Tick  => Ink.Tick;
        public override string ToString() => Label;
    }

    /// <summary>One installed face as the font list shows it.</summary>
    private sealed record FaceChoice(SignatureFace Face)
    {
        public string Name => Face.Name;
        public FontFamily Family => Face.Family;

        /// <summary>A Latin script has no Thai glyphs, so the list tags it.</summary>
        public Visibility LatinTag => Face.Thai ? Visibility.Collapsed : Visibility.Visible;
        public override string ToString() => Name;
    }

    private PenStyle _penStyle;

    private string? _imagePath;

    public SignStampDialog()
    {
        InitializeComponent();
        ApplyPen();
        Ink.Strokes.StrokesChanged += (_, _) => UpdateUse();

        // Capture from finger or pen-down to pen-up, whichever input draws.
        Ink.PreviewStylusDown   += (_, _) => { _strokeClock.Restart(); };
        // Mouse-down only restarts the clock when no stylus-down already started it; a pen raises
        // both events, so the duration is timed from the first contact.
        Ink.PreviewMouseLeftButtonDown += (_, _) => { if (!_strokeClock.IsRunning) _strokeClock.Restart(); };
        Ink.StrokeCollected += (_, e) =>
        {
            // The duration is read then reset right away so the next stroke's timing starts from
            // zero; a stroke collected with no press event measures zero time.
            TimeSpan took = _strokeClock.Elapsed;
            _strokeClock.Reset();
            // Weighting changes the stroke after it is collected, so it affects only that stroke;
            // strokes drawn under other styles keep their points.
            if (_penStyle == PenStyle.Weighted) ApplyWeighting(e.Stroke, took);
        };

        var pressureMeasured = PenHardware.HasPressureStylus();
        PressureItem.IsEnabled = pressureMeasured;
        // A pen that sends no pressure can't use the pressure style: the item
        // stays greyed out, and hovering it explains why.
        if (!pressureMeasured) PressureItem.ToolTip = Loc.Instance["sigstamp.pen.nopressure"];
        ShowPenStyle();

        foreach (var ink in SignatureInks.All)
            _inks.Add(new InkChoice(ink, Loc.Instance[ink.Key]));
        InkList.ItemsSource = _inks;
        InkList.SelectedIndex = 0;

        // The faces the user installed, not a fixed few - any of which may be Thai.
        FontBox.ItemsSource = SignatureFonts.Available.Select(f => new FaceChoice(f)).ToList();
        if (FontBox.Items.Count > 0) FontBox.SelectedIndex = 0;

        ReloadSaved();
        // Opens on Saved only if at least one saved file loaded; otherwise starts on New so the
        // first view isn't empty.
        Modes.SelectedItem = SavedList.Items.Count > 0 ? SavedTab : CreateTab;
        SyncMode();
    }

    // -------------------------------------------------------------- saved tab

    private void ReloadSaved()
    {
        // Each stored file is decoded now, so a file that can't be read or decoded is left out of
        // the list and the count.
        var list = SignatureStore.All()
            .Select(p =>
            {
                try { return new SavedSig(p, PngToBitmap(File.ReadAllBytes(p))); }
                catch { return null; }                 // one bad file shouldn't blank the page
            })
            .Where(x => x is not null)!
            .Cast<SavedSig>().ToList();
        SavedList.ItemsSource = list;
        SavedCount.Text = "(" + list.Count.ToString(CultureInfo.InvariantCulture) + ")";
        NoSaved.Visibility = list.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateUse();
    }

    /// <summary>The control isn't built until after the source-generated Initialize.</summary>
    private bool InSaved => Modes is not null && Modes.SelectedItem == SavedTab;

    /// <summary>Ignore the TabControl's own selection bubbling into the editor.</summary>
    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Modes)) return;
        SyncMode();
    }

    /// <summary>Save-to-library is meaningless for a signature already in it, and
    /// would just re-file it under a new random name every time it's reused.</summary>
    private void SyncMode()
    {
        SaveIt.Visibility = InSaved ? Visibility.Collapsed : Visibility.Visible;
        UpdateUse();
    }

    /// <summary>Checked fires while the layout is still loading, before the panels exist.</summary>
    private void Editor_Changed(object sender, RoutedEventArgs e)
    {
        if (DrawPanel is null) return;
        DrawPanel.Visibility  = ModeDraw.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TypePanel.Visibility  = ModeType.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ImagePanel.Visibility = ModeImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateUse();
    }

    private void UpdateUse()
    {
        if (UseBtn is null) return;
        UseBtn.IsEnabled = InSaved
            ? SavedList.SelectedItem is SavedSig
            : ModeDraw.IsChecked == true
                ? Ink.Strokes.Count > 0
                : ModeType.IsChecked == true
                    ? !string.IsNullOrWhiteSpace(TypeText.Text)
                    : _imagePath is not null;
    }

    // --------------------------------------------------------------- draw tab

    private void Clear_Click(object sender, RoutedEventArgs e) => Ink.Strokes.Clear();

    /// <summary>Picking an ink sets the colour every new stroke is drawn in.</summary>
    private void Ink_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Ink is null) return;
        if (InkList.SelectedItem is InkChoice c) { _penColor = c.Ink.Colour; ApplyPen(); }
    }

    private void MoreInk_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ColorPickerDialog(_penColor) { Owner = this };
        if (dlg.ShowDialog() == true) UseInk(dlg.SelectedColor);
    }

    /// <summary>A chosen colour selects its preset when it is one; otherwise it
    /// fills the single custom row after the presets.</summary>
    private void UseInk(System.Windows.Media.Color c)
    {
        int preset = -1;
        // Every preset is checked, so a colour matching more than one preset picks the last of
        // them.
        for (int i = 0; i < SignatureInks.All.Count; i++)
            if (SignatureInks.All[i].Colour == c) preset = i;

        if (preset >= 0) InkList.SelectedItem = _inks[preset];
        else
        {
            // The hex label leaves out alpha, so two custom colours that differ only in
            // transparency show the same text.
            string label = Loc.Instance["sigstamp.ink.custom"] + $"  #{c.R:X2}{c.G:X2}{c.B:X2}";
            var tab = new InkChoice(SignatureInks.Custom(c), label);
            int presets = SignatureInks.All.Count;
            // The custom ink is always the one row after the presets: a second custom colour
            // replaces it instead of adding another row, so the list holds at most presets + 1
            // items.
            if (_inks.Count > presets) _inks[presets] = tab; else _inks.Add(tab);
            InkList.SelectedItem = tab;
        }
        _penColor = c;
        ApplyPen();
    }

    private void PenStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (Ink is null) return;
        // SelectedIndex is -1 when nothing is selected; clamping makes that Plain instead of an
        // undefined enum value. The cast depends on the combo items' order matching PenStyle.
        _penStyle = (PenStyle)Math.Max(0, PenStyleBox.SelectedIndex);
        ApplyPen();
        ShowPenStyle();
    }

    /// <summary>Describes the chosen pen style under the picker.</summary>
    private void ShowPenStyle()
    {
        if (PenStyleWhat is null) return;
        // Same clamp as PenStyle_Changed, because this also runs from the constructor before any
        // selection event.
        var style = (PenStyle)Math.Max(0, PenStyleBox.SelectedIndex);
        var key = style switch
        {
            PenStyle.Fountain => "sigstamp.pen.fountain.what",
            PenStyle.Weighted => "sigstamp.pen.weighted.what",
            PenStyle.Pressure => "sigstamp.pen.pressure.what",
            _                 => "sigstamp.pen.plain.what",
        };
        PenStyleWhat.Text = Loc.Instance[key];
    }

    private void ApplyPen()
    {
        Ink.DefaultDrawingAttributes = PenStyles.Attributes(_penStyle, _penColor);
    }

    /// <summary>Gives each point of the stroke a pressure worked out from how fast
    /// it was drawn.</summary>
    private static void ApplyWeighting(Stroke stroke, TimeSpan took)
    {
        var points = stroke.StylusPoints;
        // With fewer than two points there is no distance to turn into a speed, so such a stroke
        // keeps its original pressure.
        if (points.Count < 2) return;

        var path = new List<Point>(points.Count);
        for (int i = 0; i < points.Count; i++)
            path.Add(new Point(points[i].X, points[i].Y));

        float[] pressures = PenStyles.SpeedPressures(path, took);
        // The new collection uses the original description so the points keep every property the
        // pen reported; a fresh collection is assigned because the points are values, and changing
        // a copy alone would not alter the stroke.
        var weighted = new StylusPointCollection(points.Description);
        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            point.PressureFactor = pressures[i];
            weighted.Add(point);
        }
        stroke.StylusPoints = weighted;
    }

    // --------------------------------------------------------------- type tab

    private void Type_Changed(object sender, RoutedEventArgs e)
    {
        if (TypePreview is null) return;
        TypePreview.Text = TypeText.Text;
        var face = FontBox.SelectedItem as FaceChoice;
        if (face is not null) TypePreview.FontFamily = face.Family;
        // A null face is passed when nothing is selected; the warning appears whenever at least
        // one character has no glyph in the face.
        ThaiWarn.Visibility = SignatureFonts.Missing(face?.Family, TypeText.Text).Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateUse();
    }

    // -------------------------------------------------------------- image tab

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.Instance["sigstamp.choose"],
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        _imagePath = dlg.FileName;
        ImageName.Text = Path.GetFileName(_imagePath);
        // Also called from the RemoveBg checkbox, so the preview is always rebuilt from the file
        // with the current background setting.
        ImagePreview_Refresh(sender, e);
        UpdateUse();
    }

    private void ImagePreview_Refresh(object sender, RoutedEventArgs e)
    {
        if (ImagePreview is null || _imagePath is null) return;
        byte[]? png = SignAppearance.LoadTransparentPng(_imagePath, RemoveBg.IsChecked == true ? 1 : 0);
        ImagePreview.Source = png is null ? null : PngToBitmap(png);
    }

}
