using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// The side panel of properties: for the selected comment its colour, opacity, line width and
/// text size (each change one undoable change of the document), or for page text being edited
/// in place the face and size it is set in.
/// แผงคุณสมบัติของคอมเมนต์ที่เลือก หรือของข้อความที่กำลังแก้ไขบนหน้า
/// </summary>
public partial class PropertiesPanel : UserControl
{
    /// <summary>Page text being edited in place: its style, the family it is written in (null when unknown) and its size in DIP.</summary>
    public sealed record ContentTextEdit(PdfTextStyle Style, string? Family, double SizeDip);

    private Annotation? _ann;
    private DocumentViewModel? _doc;
    private bool _filling;

    public PropertiesPanel() => InitializeComponent();

    /// <summary>The comment shown (null for none), of the document it belongs to.</summary>
    public Annotation? Shown => _ann;

    /// <summary>Shows a comment's properties; null shows that nothing is selected.</summary>
    public void ShowAnnotation(Annotation? a, DocumentViewModel? doc)
    {
        _ann = a;
        _doc = doc;
        _filling = true;
        TextPart.Visibility = Visibility.Collapsed;
        CommentPart.Visibility = a == null ? Visibility.Collapsed : Visibility.Visible;
        Heading.Text = a == null ? Loc.Instance["pp.none"] : AnnotationNames.Of(a);
        if (a != null)
        {
            ColourBox.Text = a.Color.ToString(CultureInfo.InvariantCulture);
            OpacitySlider.Value = a.Opacity;
            WidthSlider.Value = a.StrokeThickness;
            FontSizeBox.Text = a.FontSize.ToString("0.#", CultureInfo.CurrentCulture);
            bool text = a.Kind is AnnotationKind.FreeText or AnnotationKind.Note;
            FontLabel.Visibility = FontSizeBox.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
            CommentPart.IsEnabled = !a.IsLocked;
        }
        _filling = false;
    }

    /// <summary>Shows the style of page text being edited; null shows that nothing is selected.</summary>
    public void ShowText(ContentTextEdit? edit)
    {
        _ann = null;
        CommentPart.Visibility = Visibility.Collapsed;
        TextPart.Visibility = edit == null ? Visibility.Collapsed : Visibility.Visible;
        Heading.Text = Loc.Instance[edit == null ? "pp.none" : "pp.text"];
        if (edit == null) return;
        var s = edit.Style;
        TextFont.Text = (edit.Family ?? s.FontName) + (s.Bold ? " · B" : "") + (s.Italic ? " · I" : "");
        TextSize.Text = string.Format(Loc.Instance["pp.textsize"], Math.Round(s.SizePt, 1));
    }

    /// <summary>One change to the shown comment, as one undoable change of its document.</summary>
    private void Change(Action<Annotation> set)
    {
        if (_filling || _ann is not { IsLocked: false } a || _doc == null) return;
        _doc.PushUndo();
        set(a);
        _doc.MarkDirty();
    }

    private void Colour_LostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(ColourBox.Text.Trim());
            if (_ann != null && c != _ann.Color) Change(a => a.Color = c);
        }
        catch (FormatException) { if (_ann != null) ColourBox.Text = _ann.Color.ToString(CultureInfo.InvariantCulture); }
    }

    private void Opacity_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Change(a => a.Opacity = e.NewValue);

    private void Width_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => Change(a => a.StrokeThickness = e.NewValue);

    private void FontSize_LostFocus(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size)
            && size is >= 4 and <= 400 && _ann != null && Math.Abs(size - _ann.FontSize) > 0.01)
            Change(a => a.FontSize = size);
    }
}
