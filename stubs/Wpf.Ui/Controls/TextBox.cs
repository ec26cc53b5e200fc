// Stands in for WPF-UI's Wpf.Ui.Controls.TextBox (PlaceholderText).
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A WPF text box that shows a grey hint while it is empty.</summary>
public sealed class TextBox : System.Windows.Controls.TextBox
{
    /// <summary>Identifies <see cref="PlaceholderText"/>.</summary>
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox),
        new PropertyMetadata(null, (d, _) => ((TextBox)d)._placeholder?.InvalidateVisual()));

    private PlaceholderAdorner? _placeholder;

    /// <summary>Puts the hint on the window's adorner layer while the box is loaded.</summary>
    public TextBox()
    {
        Loaded += (_, _) =>
        {
            if (_placeholder != null || AdornerLayer.GetAdornerLayer(this) is not { } layer) return;
            layer.Add(_placeholder = new PlaceholderAdorner(this));
        };
        Unloaded += (_, _) =>
        {
            if (_placeholder == null) return;
            AdornerLayer.GetAdornerLayer(this)?.Remove(_placeholder);
            _placeholder = null;
        };
        TextChanged += (_, _) => _placeholder?.InvalidateVisual();
        IsVisibleChanged += (_, _) => _placeholder?.InvalidateVisual();
    }

    /// <summary>The hint shown while the box is empty, or null for none.</summary>
    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    /// <summary>Draws the hint over the empty box where its text would start; lets clicks through.</summary>
    private sealed class PlaceholderAdorner : Adorner
    {
        private readonly TextBox _box;

        public PlaceholderAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!_box.IsVisible || _box.Text.Length > 0 || string.IsNullOrEmpty(_box.PlaceholderText)) return;
            var text = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentUICulture, _box.FlowDirection,
                new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
                _box.FontSize, SystemColors.GrayTextBrush, VisualTreeHelper.GetDpi(_box).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, _box.ActualWidth - _box.Padding.Left - _box.Padding.Right - 8),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
            };
            // A WPF text box starts its text a few pixels inside its border and padding.
            // ข้อความในกล่องเริ่มถัดจากขอบและ padding ไปเล็กน้อย
            drawingContext.DrawText(text, new Point(
                _box.BorderThickness.Left + _box.Padding.Left + 3,
                _box.BorderThickness.Top + _box.Padding.Top + 1));
        }
    }
}
