/*
 * Resizes chosen pages of a PDF to one sheet size by scaling each page uniformly to fit and
 * centring it. Resize opens the bytes with PdfSharp in modify mode and sends each valid index to
 * ResizePage. ResizePage gets a Placement from Fit, wraps the page content in a
 * save/transform/restore pair, applies the same mapping to annotation coordinates, then replaces
 * the page boxes. The saved document comes back as a new array, except that an empty index list
 * returns the input array itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services
{
    public static class PageResizeService
    {
        /// <summary>
        /// Scale is uniform; the offsets are the margins that centre the scaled page on the sheet.
        /// </summary>
        public readonly record struct Placement(double Scale, double OffsetX, double OffsetY);

        public static Placement Fit(double fromW, double fromH, double toW, double toH)
        {
            // A non-positive size on either side gives the identity placement instead of a zero or
            // infinite scale.
            if (fromW <= 0 || fromH <= 0 || toW <= 0 || toH <= 0)
                return new Placement(1, 0, 0);
            // Example: fitting 612×792 onto 842×595 gives s = min(1.376, 0.7513) = 0.7513, so the
            // offsets are (191.1, 0).
            double s = Math.Min(toW / fromW, toH / fromH);
            return new Placement(s, (toW - fromW * s) / 2, (toH - fromH * s) / 2);
        }

        public static byte[] Resize(byte[] bytes, IReadOnlyCollection<int> pageIndices, double widthPt, double heightPt)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("no document", nameof(bytes));
            if (widthPt <= 0 || heightPt <= 0)
                throw new ArgumentOutOfRangeException(nameof(widthPt), "sheet has no size");
            if (pageIndices.Count == 0)
                return bytes;

            using var src = new MemoryStream(bytes, false);
            using var doc = PdfReader.Open(src, PdfDocumentOpenMode.Modify);
            foreach (var i in pageIndices)
            {
                // Out-of-range indices are skipped silently. A duplicate index does no further
                // work, because the page then already matches the target size.
                if (i < 0 || i >= doc.PageCount)
                    continue;
                ResizePage(doc.Pages[i], widthPt, heightPt);
            }

            using var dest = new MemoryStream();
            // closeStream is false so dest stays open for ToArray.
            doc.Save(dest, closeStream: false);
            return dest.ToArray();
        }

        // Scale the content stream and the annotations together.
        static void ResizePage(PdfPage page, double widthPt, double heightPt)
        {
            var box = page.MediaBox;
            double pw = box.Width;
            double ph = box.Height;
            if (pw <= 0 || ph <= 0)
                return;
            // A page already within 0.01pt of the target is left untouched.
            if (Math.Abs(pw - widthPt) < 0.01 && Math.Abs(ph - heightPt) < 0.01)
                return;

            Placement p = Fit(pw, ph, widthPt, heightPt);
            // The content stream is drawn in page space where the page origin is the
            // bottom-left corner, so map the MediaBox origin onto the new origin.
            double tx = p.OffsetX - box.X1 * p.Scale;
            // A content point x maps to x*scale + tx, so the MediaBox corner X1 lands exactly at
            // OffsetX.
            double ty = p.OffsetY - box.Y1 * p.Scale;

            WrapContent(page, p.Scale, tx, ty);
            MoveAnnotations(page, p.Scale, tx, ty);

            var rect = new PdfRectangle(new XPoint(0, 0), new XPoint(widthPt, heightPt));
            page.MediaBox = rect;
            page.CropBox = rect;
            // These boxes are only overwritten when present, and all are set to the full sheet.
            foreach (var key in new[] { "/BleedBox", "/TrimBox", "/ArtBox" })
            {
                if (page.Elements.ContainsKey(key))
                    page.Elements[key] = rect;
            }
        }

        // Prepending the transform means every operator in the page is affected.
        static void WrapContent(PdfPage page, double scale, double tx, double ty)
        {
            var doc = page.Owner;
            // The invariant culture keeps '.' as the decimal separator in the operators. q saves
            // the graphics state and cm concatenates the scale-and-translate matrix.
            string head = string.Create(CultureInfo.InvariantCulture, $"q {scale:0.######} 0 0 {scale:0.######} {tx:0.####} {ty:0.####} cm\n");
            var arr = new PdfArray(doc);
            arr.Elements.Add(NewStream(doc, head));
            foreach (var c in ExistingContents(page))
                arr.Elements.Add(c);
            // Q restores the state saved by q. The leading newline keeps it from running into the
            // last token of the previous stream.
            arr.Elements.Add(NewStream(doc, "\nQ\n"));
            page.Elements["/Contents"] = arr;
        }

        static IEnumerable<PdfItem> ExistingContents(PdfPage page)
        {
            var item = page.Elements["/Contents"];
            // /Contents may be a reference to an array, whose entries are spliced in. Otherwise
            // the single item, usually a stream reference, is kept as is.
            var val = item is PdfReference pr ? pr.Value : item;
            if (val is PdfArray arr)
            {
                foreach (var c in arr)
                    yield return c;
            }
            else if (item != null)
            {
                yield return item;
            }
        }

        static PdfReference NewStream(PdfDocument doc, string content)
        {
            var s = new PdfDictionary(doc);
            s.CreateStream(Encoding.ASCII.GetBytes(content));
            // Registering the dictionary as an indirect object gives it the Reference that the
            // content array needs.
            doc.Internals.AddObject(s);
            return s.Reference;
        }

        // Annotations have fixed coordinates, so they have to be moved by hand.
        static void MoveAnnotations(PdfPage page, double scale, double tx, double ty)
        {
            if (Resolve(page.Elements["/Annots"]) is not PdfArray annots)
                return;
            foreach (var item in annots)
            {
                if (Resolve(item) is not PdfDictionary a)
                    continue;
                ScaleRect(a, "/Rect", scale, tx, ty);
                foreach (var key in new[] { "/QuadPoints", "/Vertices", "/L" })
                    ScalePoints(a, key, scale, tx, ty);
                // Each /InkList entry is one stroke path of x,y pairs, mapped the same way as the
                // content.
                if (a.Elements["/InkList"] is PdfArray ink)
                    for (int i = 0; i < ink.Elements.Count; i++)
                        if (Resolve(ink.Elements[i]) is PdfArray path)
                            ScaleNumbers(path, scale, tx, ty);
            }
        }

        static PdfObject Resolve(PdfItem item)
            => item is PdfReference r ? r.Value : item as PdfObject;

        static void ScaleRect(PdfDictionary a, string key, double scale, double tx, double ty)
        {
            // /Rect needs at least four numbers before it is changed.
            if (a.Elements[key] is not PdfArray arr || arr.Elements.Count < 4)
                return;
            ScaleNumbers(arr, scale, tx, ty);
        }

        static void ScalePoints(PdfDictionary a, string key, double scale, double tx, double ty)
        {
            if (Resolve(a.Elements[key]) is PdfArray arr)
                ScaleNumbers(arr, scale, tx, ty);
        }

        static void ScaleNumbers(PdfArray arr, double scale, double tx, double ty)
        {
            // Values are read as x,y pairs, and a trailing odd value is left unchanged.
            int n = arr.Elements.Count - arr.Elements.Count % 2;
            for (int i = 0; i < n; i += 2)
            {
                double x = arr.Elements.GetReal(i);
                double y = arr.Elements.GetReal(i + 1);
                arr.Elements[i] = new PdfReal(x * scale + tx);
                arr.Elements[i + 1] = new PdfReal(y * scale + ty);
            }
        }
    }
}
