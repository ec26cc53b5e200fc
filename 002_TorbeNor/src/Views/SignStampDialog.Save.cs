/*
 * Turns the dialog's current choice into a signature file path and closes the window. Use_Click
 * either hands back a saved signature's path or renders the active editor (drawn ink, typed text
 * or an imported image) to PNG bytes, then files them in the library or as a scratch file,
 * depending on the save checkbox. Ink and text are drawn into a DrawingVisual, rasterised at 96
 * DPI with padding and encoded by Encode, while PngToBitmap turns stored PNG bytes back into
 * frozen images. Double-clicking a saved tile calls Use_Click, and deleting one calls ReloadSaved.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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
    /// <summary>Double-click uses the saved signature straight away.</summary>
    private void Saved_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A click on the tile's delete button is not "Use" - only the tile body counts.
        if (e.OriginalSource is DependencyObject src && FindAncestor<ButtonBase>(src) != null) return;
        if (SavedList.SelectedItem is SavedSig) Use_Click(sender, e);
    }

    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        // Walks up the visual parents from the clicked element, returning the first one of type T,
        // or null once the root is passed.
        for (; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is T hit) return hit;
        return null;
    }

    private void DeleteSaved_Click(object sender, RoutedEventArgs e)
    {
        // The delete button carries its signature's file path in Tag, so a sender without a string
        // Tag does nothing.
        if (sender is not FrameworkElement { Tag: string path }) return;
        if (!SoldadexDialog.ConfirmDelete(Loc.Instance["sigstamp.deltitle"], Loc.Instance["sigstamp.delmsg"], null, null)) return;
        SignatureStore.Delete(path);
        ReloadSaved();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (InSaved)
        {
            // If the file has vanished since the list loaded, the dialog stays open rather than
            // returning a path to nothing.
            if (SavedList.SelectedItem is SavedSig sel && File.Exists(sel.Path))
            {
                SignaturePath = sel.Path;
                DialogResult = true;
                Close();
            }
            return;
        }

        // The editor checks run in the same order as UpdateUse: draw, then type, otherwise image.
        // Background removal is passed as 1 when ticked and 0 when not, as in the preview.
        byte[]? png = ModeDraw.IsChecked == true ? RenderInk()
            : ModeType.IsChecked == true ? RenderType()
            : _imagePath is null ? null : SignAppearance.LoadTransparentPng(_imagePath, RemoveBg.IsChecked == true ? 1 : 0);

        if (png is null)
        {
            SoldadexDialog.Info("torbeNor", Loc.Instance["sigstamp.empty"]);
            return;
        }

        // Ticked, the PNG joins the saved library; unticked, it is written only as a scratch file.
        SignaturePath = SaveIt.IsChecked == true
            ? SignatureStore.Save(png)
            : SignatureStore.SaveScratch(png);
        DialogResult = true;
        Close();
    }

    /// <summary>The pen's own rendering, bounds-cropped so a one-word signature
    /// doesn't sit on a page-sized transparent canvas.</summary>
    private byte[]? RenderInk()
    {
        if (Ink.Strokes.Count == 0) return null;

        var bounds = Ink.Strokes.GetBounds();
        // A stroke thinner than one unit in either direction would make an empty bitmap, so it
        // counts as nothing drawn.
        if (bounds.Width < 1 || bounds.Height < 1) return null;

        const double pad = 12;
        var target = new DrawingVisual();
        using (var dc = target.RenderOpen())
        {
            // Shifting by the bounds' corner plus the pad puts the ink at (12, 12). For example,
            // bounds of X=100 and Width=200 give a bitmap ceil(200+24)=224 wide, with the ink
            // running from 12 to 212.
            dc.PushTransform(new TranslateTransform(-bounds.X + pad, -bounds.Y + pad));
            Ink.Strokes.Draw(dc);
            dc.Pop();
        }

        var bmp = new RenderTargetBitmap((int)Math.Ceiling(bounds.Width + pad * 2),
                                         (int)Math.Ceiling(bounds.Height + pad * 2),
                                         96, 96, PixelFormats.Pbgra32);
        bmp.Render(target);
        return Encode(bmp);
    }

    private byte[]? RenderType()
    {
        string text = (TypeText.Text ?? "").Trim();
        if (text.Length == 0) return null;
        // With no face selected, for instance when no fonts were found, the preview's current font
        // is used.
        var family = (FontBox.SelectedItem as FaceChoice)?.Family ?? TypePreview.FontFamily;

        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            72, Brushes.Black, pixelsPerDip);

        const double pad = 16;
        // The text is set at 72 DIPs, and the bitmap is the measured text plus 16 on every side.
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace + pad * 2),
                                         (int)Math.Ceiling(formatted.Height + pad * 2),
                                         96, 96, PixelFormats.Pbgra32);
        var target = new DrawingVisual();
        using (var dc = target.RenderOpen())
            dc.DrawText(formatted, new Point(pad, pad));
        bmp.Render(target);
        return Encode(bmp);
    }

    private void Saved_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateUse();

    private static byte[] Encode(BitmapSource bmp)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    private static BitmapImage PngToBitmap(byte[] png)
    {
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad decodes the whole stream during EndInit, and Freeze then makes the image
        // read-only.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(png);
        img.EndInit();
        img.Freeze();
        return img;
    }
}
