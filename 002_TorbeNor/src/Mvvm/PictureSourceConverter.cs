/*
 * Turns a picture source into an image, where the string may be inline SVG markup rather than a
 * file. The SVG and PDF checks run first. Unlike the path converter, a bitmap source is not
 * checked for existence, so any failure to load gives null.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using TorbeNor.Services;

namespace TorbeNor.Mvvm;

/// <summary>A picture source — a file path ("logo.png") OR inline SVG markup OR a PDF file path → ImageSource.</summary>
public sealed class PictureSourceConverter : IValueConverter
{
    private static readonly ImageSourceConverter Bitmaps = new();

    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string source || string.IsNullOrWhiteSpace(source))
            return null;

        if (TorbeNor.Services.SvgArt.IsSvg(source))
            return TorbeNor.Services.SvgArt.ImageOf(source);

        if (TorbeNor.Services.PdfPictureForm.IsPdf(source))
            return TorbeNor.Services.PdfPictureForm.ImageOf(source);

        try
        {
            // The shared converter reads the string as an image location. A source it cannot load
            // throws, and the catch below turns that into null.
            return Bitmaps.ConvertFrom(null, CultureInfo.InvariantCulture, source);
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
