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
/// text size (each change one undoable change of the document), for a form field its name,
/// tooltip, whether it must be filled, its face and size and a list's options, or for page text
/// being edited in place the face and size it is set in.
/// </summary>
public partial class PropertiesPanel : UserControl
{
    /// <summary>Page text being edited in place: its style, the family it is written in (null when unknown) and its size in DIP.</summary>
    public sealed record ContentTextEdit(PdfTextStyle Style, string? Family, double SizeDip);

    /// <summary>A form field's properties as the panel has them: its size in points (0 for auto), a list's options a line each.</summary>
    public sealed record FieldProps(string Name, string Tooltip, bool Required, string Family, double SizePt, string[] Options);

    private Annotation? _ann;
    private DocumentViewModel? _doc;
    private bool _filling;
    private Action<FieldProps>? _fieldChanged;
    private bool _fieldChanging;

    public PropertiesPanel() => InitializeComponent();

    /// <summary>Shows a comment's properties; null shows that nothing is selected.</summary>
    public void ShowAnnotation(Annotation? a, DocumentViewModel? doc)
    {
        _ann = a;
        _doc = doc;
        _filling = true;
        TextPart.Visibility = FieldPart.Visibility = Visibility.Collapsed;
        _fieldChanged = null;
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
        _fieldChanged = null;
        CommentPart.Visibility = FieldPart.Visibility = Visibility.Collapsed;
        TextPart.Visibility = edit == null ? Visibility.Collapsed : Visibility.Visible;
        Heading.Text = Loc.Instance[edit == null ? "pp.none" : "pp.text"];
        if (edit == null) return;
        var s = edit.Style;
        TextFont.Text = (edit.Family ?? s.FontName) + (s.Bold ? " · B" : "") + (s.Italic ? " · I" : "");
        TextSize.Text = string.Format(Loc.Instance["pp.textsize"], Math.Round(s.SizePt, 1));
    }

    /// <summary>Shows a form field's properties; <paramref name="changed"/> takes them as they are after each change.</summary>
    public void ShowField(FormAuthorService.FormFieldBox f, Action<FieldProps> changed)
    {
        _ann = null;
        _filling = true;
        CommentPart.Visibility = TextPart.Visibility = Visibility.Collapsed;
        FieldPart.Visibility = Visibility.Visible;
        Heading.Text = f.Name;
        if (FieldFont.ItemsSource == null)
            FieldFont.ItemsSource = Fonts.SystemFontFamilies.Select(family => family.Source).Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        FieldName.Text = f.Name;
        FieldTip.Text = f.Tooltip;
        FieldRequired.IsChecked = f.Required;
        FieldFont.Text = f.FontFamily;
        FieldSize.Text = f.AutoSize ? "" : f.FontSizePt.ToString("0.#", CultureInfo.CurrentCulture);
        FieldChoices.Visibility = f.Kind is NewFieldKind.ComboBox or NewFieldKind.ListBox ? Visibility.Visible : Visibility.Collapsed;
        FieldOptions.Text = string.Join(Environment.NewLine, f.Options);
        _fieldChanged = changed;
        _filling = false;
    }

    private void FieldFont_Changed(object sender, SelectionChangedEventArgs e) => Field_Changed(sender, e);

    /// <summary>What was typed into the field's boxes and not yet taken, taken now (the field is about to be let go).</summary>
    public void KeepField() => Field_Changed(this, new RoutedEventArgs());

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_filling || _fieldChanging || _fieldChanged is not { } changed) return;
        double size = double.TryParse(FieldSize.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double s) && s is >= 4 and <= 400 ? s : 0;
        string family = FieldFont.SelectedItem as string ?? FieldFont.Text;
        _fieldChanging = true;
        try
        {
            changed(new FieldProps(FieldName.Text.Trim(), FieldTip.Text.Trim(), FieldRequired.IsChecked == true, family.Trim(), size,
                FieldOptions.Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)));
        }
        finally { _fieldChanging = false; }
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
