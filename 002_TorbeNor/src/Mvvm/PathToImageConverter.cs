/*
 * Turns a file path from a binding into an image. SVG and PDF files go to the services that draw
 * them, and any other file is decoded as a bitmap, with null for anything it cannot use.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using TorbeNor.Services;

namespace TorbeNor.Mvvm;

/// <summary>Path of an existing picture, SVG or PDF file → ImageSource.</summary>
public sealed class PathToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        if (TorbeNor.Services.SvgArt.IsSvg(path))
            return TorbeNor.Services.SvgArt.ImageOf(path);

        if (TorbeNor.Services.PdfPictureForm.IsPdf(path))
            return TorbeNor.Services.PdfPictureForm.ImageOf(path);

        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            // IgnoreImageCache makes a file replaced at the same path load again instead of coming
            // from the cache.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // A file that fails to decode shows nothing instead of throwing into the binding.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
