/*
 * Produces custom open-hand, grab and rotate mouse cursors from geometry resources found in the
 * running application. If a resource is missing or building fails, it falls back to a stock system
 * cursor. Get picks a pixel size from the DPI scale and caches one result per geometry key and
 * size. Build fits the geometry into that square, draws layered shadow strokes and then a white,
 * outlined body, renders at four times the size and scales it down. It maps the given point
 * through the same fit to get the hot spot. ToCursorFile writes those pixels as a one-image .cur
 * stream, and the Cursor constructor reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;

namespace TorbeNor.Services
{
    /// <summary>
    /// Builds cursors from the app "Glyph.*" geometries with a dark cursor outline baked in.
    /// Renders a supersampled ARGB bitmap and stores it as a classic 32bpp .cur file in memory.
    /// </summary>
    internal static class HandCursors
    {
        // Hot spot of the rotate cursor, in the geometry's own coordinates.
        private static readonly Point RotateCentre = new(12, 12);

        /// <summary>
        /// Stroke width in geometry units; it is multiplied by the fit scale, so the outline grows
        /// with the cursor size.
        /// </summary>
        private const double OutlineWeight = 1.15;
        private const int Supersample = 4;
        private const double ShadowOffset = 1.0;
        private const double ShadowBlur = 1.2;
        /// <summary>
        /// Number of stacked shadow strokes drawn beneath the glyph.
        /// </summary>
        private const int ShadowSteps = 4;

        public static Cursor Open(double dpiScale) =>
            Get("Glyph.Hand", OpenPalm, dpiScale) ?? Cursors.Hand;

        public static Cursor Grab(double dpiScale) =>
            Get("Glyph.HandGrab", GrabPalm, dpiScale) ?? Cursors.ScrollAll;

        public static Cursor Rotate(double dpiScale) =>
            Get("Glyph.Rotate", RotateCentre, dpiScale) ?? Cursors.Hand;

        /// <summary>
        /// Hot spots in the geometry's own coordinates, mapped to pixels by the same scale and
        /// offset as the glyph.
        /// </summary>
        private static readonly Point OpenPalm = new(13.40, 19.00);
        private static readonly Point GrabPalm = new(13.50, 19.60);

        private static readonly Dictionary<string, Cursor> Cache = new();

        private static Cursor? Get(string geometryKey, Point palm, double dpiScale)
        {
            // Snaps to a multiple of 8 within 32 to 96, treating a non-positive scale as 1. For
            // example, 1.25 gives 40, 1.5 gives 48, 1.1 gives 32, and 4 is clamped to 96.
            int size = Math.Clamp((int)Math.Round(32 * (dpiScale <= 0 ? 1 : dpiScale) / 8) * 8, 32, 96);
            string key = geometryKey + size;
            // A null result is stored too, so a failed build is not retried and the caller keeps
            // using the fallback.
            return Cache.TryGetValue(key, out var cached) ? cached : Cache[key] = Build(geometryKey, palm, size);
        }

        private static Cursor? Build(string geometryKey, Point palm, int size)
        {
            try
            {
                if (Application.Current?.TryFindResource(geometryKey) is not Geometry geometry) return null;
                // Setting Transform on the clone leaves the shared resource geometry unchanged.
                var clone = geometry.Clone();
                var src = clone.Bounds;
                if (src.Width <= 0 || src.Height <= 0) return null;
                double pad = 2.775;
                double side = Math.Max(1, size - 2 * pad);
                // Uniform scale that fits the larger dimension. At size 32, side is 26.45, so
                // 20x24 bounds give a scale of about 1.10.
                double scale = Math.Min(side / src.Width, side / src.Height);
                // Offsets that centre the scaled bounds in the square after removing the
                // geometry's own origin.
                double dx = (size - src.Width * scale) / 2 - src.X * scale;
                double dy = (size - src.Height * scale) / 2 - src.Y * scale;
                var transform = new TransformGroup();
                transform.Children.Add(new ScaleTransform(scale, scale));
                transform.Children.Add(new TranslateTransform(dx, dy));
                clone.Transform = transform;
                var outline = new Pen(new SolidColorBrush(Color.FromRgb(32, 32, 32)),
                    OutlineWeight * scale) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // Runs from widest to narrowest. As t falls from 1 to 0.25, alpha rises from
                    // 12 to 31, while stroke width and offset shrink.
                    for (int i = ShadowSteps; i >= 1; i--)
                    {
                        double t = i / (double)ShadowSteps;
                        var shadow = new Pen(
                            new SolidColorBrush(Color.FromArgb((byte)(26 * (1 - t) + 12), 0, 0, 0)),
                            OutlineWeight * scale + 2 * ShadowBlur * t) { LineJoin = PenLineJoin.Round };
                        var shifted = new TransformGroup();
                        shifted.Children.Add((Transform)transform.Clone());
                        // This translation comes after the fit scale, so the shadow offset is in
                        // output pixels.
                        shifted.Children.Add(new TranslateTransform(ShadowOffset * t, ShadowOffset * t));
                        var shadowGeometry = geometry.Clone();
                        shadowGeometry.Transform = shifted;
                        dc.DrawGeometry(null, shadow, shadowGeometry);
                    }
                    // The body is drawn last so it covers every shadow stroke.
                    dc.DrawGeometry(Brushes.White, outline, clone);
                }
                // Render at Supersample times the final resolution and let the bitmap scale downsample
                // it (edge antialiasing).
                var big = new RenderTargetBitmap(size * Supersample, size * Supersample, 96, 96, PixelFormats.Pbgra32);
                var bigVisual = new DrawingVisual();
                using (var dc = bigVisual.RenderOpen())
                {
                    dc.PushTransform(new ScaleTransform(Supersample, Supersample));
                    dc.DrawDrawing(visual.Drawing!);
                    dc.Pop();
                }
                big.Render(bigVisual);
                var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
                var finalVisual = new DrawingVisual();
                using (var dc = finalVisual.RenderOpen())
                {
                    // Linear filtering averages the supersampled pixels when the image is drawn at
                    // a quarter of its size.
                    RenderOptions.SetBitmapScalingMode(finalVisual, BitmapScalingMode.Linear);
                    dc.DrawImage(big, new Rect(0, 0, size, size));
                }
                rtb.Render(finalVisual);
                // The point goes through the same scale and offset, then is rounded to whole
                // pixels.
                int hotX = (int)Math.Round(palm.X * scale + dx);
                int hotY = (int)Math.Round(palm.Y * scale + dy);
                using var cur = ToCursorFile(rtb, hotX, hotY);
                return new Cursor(cur);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Wraps a premultiplied BGRA32 bitmap into a classic cursor (.cur) file.</summary>
        private static MemoryStream ToCursorFile(BitmapSource source, int hotX, int hotY)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[width * height * 4];
            bgra.CopyPixels(pixels, width * 4, 0);
            // AND-mask rows are padded to 32-bit boundaries: width 32 gives 4 bytes and width 40
            // gives 8.
            int maskStride = ((width + 31) / 32) * 4;
            // Image data is the 40-byte bitmap header, the BGRA pixels and the AND mask.
            int imageSize = 40 + width * height * 4 + maskStride * height;

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // File header: reserved 0, type 2 for a cursor, one image.
            w.Write((ushort)0);
            w.Write((ushort)2);
            w.Write((ushort)1);
            // In the .cur format, 0 in a size byte means 256.
            w.Write((byte)(width >= 256 ? 0 : width));
            w.Write((byte)(height >= 256 ? 0 : height));
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((ushort)hotX);
            w.Write((ushort)hotY);
            w.Write(imageSize);
            // The image starts after the 6-byte file header and the 16-byte directory entry.
            w.Write(22);

            w.Write(40);
            w.Write(width);
            // Height is doubled because the image holds both the colour rows and the AND-mask
            // rows.
            w.Write(height * 2);
            w.Write((ushort)1);
            w.Write((ushort)32);
            w.Write(0);
            w.Write(width * height * 4);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            // Rows are written bottom-up, as the bitmap format expects.
            for (int y = height - 1; y >= 0; y--)
                w.Write(pixels, y * width * 4, width * 4);
            w.Write(new byte[maskStride * height]); // transparency comes from alpha; mask left empty

            w.Flush();
            // Rewinds the stream so the Cursor constructor reads from the file header.
            ms.Position = 0;
            return ms;
        }
    }
}
