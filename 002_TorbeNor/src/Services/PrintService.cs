using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

public static class PrintService
{
    /// <summary>Renders one page for the print preview, with the same annotation and grayscale choices the print uses.</summary>
    public static BitmapSource? RenderPreviewPage(byte[] pdf, int index, bool annotations, bool grayscale, double scale = 1.5)
    {
        IDocReader? reader = null;
        try
        {
            // Every Docnet reader is created and used under the shared lock, and is released
            // through Retire in the finally block rather than disposed here.
            lock (PdfRenderService.PdfiumLock)
            {
                // Docnet's scaling factor is relative to 72 points per inch; at scale 1.5 a page
                // renders at 144 pixels per inch, so a 612-point Letter width comes out at 1224
                // pixels.
                reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(scale * 96 / 72));
                using var pg = reader.GetPageReader(index);
                int w = pg.GetPageWidth();
                int h = pg.GetPageHeight();
                byte[] img = annotations ? pg.GetImage(RenderFlags.RenderAnnotations) : pg.GetImage();

                // blend partly transparent pixels onto white
                for (int i = 0; i < img.Length; i += 4)
                {
                    byte a = img[i + 3];
                    if (a != 255)
                    {
                        // Premultiplied-style blend onto white: a channel of 0 at alpha 128
                        // becomes 0 + 127 = 127, a mid grey. Without it, transparent page areas
                        // would show the backing colour instead of paper white.
                        img[i] = (byte)(img[i] * a / 255 + (255 - a));
                        img[i + 1] = (byte)(img[i + 1] * a / 255 + (255 - a));
                        img[i + 2] = (byte)(img[i + 2] * a / 255 + (255 - a));
                        // Alpha is forced to opaque so the grayscale conversion and the preview
                        // see the blended colours.
                        img[i + 3] = 255;
                    }
                }

                BitmapSource bmp = BitmapSource.Create(
                    w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, img, w * 4);
                if (grayscale)
                {
                    bmp = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Gray8, null, 0);
                }

                // Frozen so the bitmap can be handed to the UI thread from whichever thread
                // rendered it.
                bmp.Freeze();
                return bmp;
            }
        }
        catch
        {
            // a page that cannot be rendered shows no preview rather than an error
            return null;
        }
        finally
        {
            // Runs on success and on failure alike; the reader may still be null when the
            // constructor threw.
            PdfRenderService.Retire(reader);
        }
    }

    /// <summary>
    /// Builds the document handed to the printer: each page is rendered at <paramref name="dpi"/>
    /// and centred on a page of <paramref name="pw"/> x <paramref name="ph"/> - fitted to it,
    /// at <paramref name="fixedScale"/> when one is given, or at its own size.
    /// </summary>
    public static FixedDocument BuildFixedDocument(byte[] pdf, IReadOnlyList<int> pages, double pw, double ph, int dpi = 200, bool annotations = true, bool grayscale = false, bool fitToPage = true, double fixedScale = 0.0)
    {
        var doc = new FixedDocument();

        IDocReader? reader = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                // Pages are rendered at dpi pixels per inch; at 200 dpi a 612-point page is 1700
                // pixels wide.
                reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(dpi / 72.0));

                // Each index is a zero-based page of the document; any render failure propagates
                // to the caller, unlike the preview.
                foreach (int i in pages)
                {
                    using var pg = reader.GetPageReader(i);
                    int w = pg.GetPageWidth();
                    int h = pg.GetPageHeight();

                    byte[] img = annotations ? pg.GetImage(RenderFlags.RenderAnnotations) : pg.GetImage();
                    // On white, as the preview shows it: a transparent background would print black in grey.
                    BitmapSource bmp = BitmapSource.Create(
                        w, h, dpi, dpi, System.Windows.Media.PixelFormats.Bgr24, null, PdfRenderService.OnWhite(img, w, h), w * 3);
                    if (grayscale)
                    {
                        bmp = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Gray8, null, 0);
                    }

                    bmp.Freeze();

                    // Back to 96-per-inch device units: 1700 pixels at 200 dpi is 816 units, the
                    // same 8.5 inches the page has on paper.
                    double pxW = w * 96.0 / dpi;
                    double pxH = h * 96.0 / dpi;
                    // A fixed scale wins over fitting. Fitting takes the smaller ratio so the
                    // whole page stays inside pw x ph, keeping its aspect.
                    double k = fixedScale > 0 ? fixedScale : fitToPage ? Math.Min(pw / pxW, ph / pxH) : 1.0;
                    double iw = pxW * k;
                    double ih = pxH * k;
                    var image = new Image
                    {
                        Source = bmp,
                        Width = iw,
                        Height = ih,
                        Stretch = System.Windows.Media.Stretch.Fill,
                    };
                    RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);

                    var page = new FixedPage { Width = pw, Height = ph };
                    // Centred; with the natural size or a fixed scale larger than the page the
                    // offsets go negative and the edges are cropped evenly.
                    FixedPage.SetLeft(image, (pw - iw) / 2);
                    FixedPage.SetTop(image, (ph - ih) / 2);
                    page.Children.Add(image);
                    // Nothing else lays out this tree: give the page the size it prints at.
                    page.Measure(new System.Windows.Size(pw, ph));
                    page.Arrange(new System.Windows.Rect(0, 0, pw, ph));

                    var content = new PageContent();
                    ((System.Windows.Markup.IAddChild)content).AddChild(page);
                    doc.Pages.Add(content);
                }
            }
        }
        finally
        {
            PdfRenderService.Retire(reader);
        }

        return doc;
    }
}
