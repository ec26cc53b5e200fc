/*
 * Fills the page info dialog in two stages. The constructor arguments first supply the page
 * position, paper name, size, thumbnail and text count, and placeholders stand in for the rest. A
 * background task then reopens the PDF bytes, reads rotation, crop box, image and annotation
 * counts, and takes the exact MediaBox size. It posts all of these to the UI thread through the
 * Dispatcher. CountImages walks the page's XObject resources recursively and shares a set of seen
 * object IDs across the whole walk.
 */
using TorbeNor.Mvvm;
using TorbeNor.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TorbeNor.Views
{
    // The page info window: page size in three units, paper name, rotation,
    // crop box, a small preview and how much live content the page holds.
    // Everything but the preview is computed on a thread, to keep it fluent.
    public partial class PageInfoDialog : Wpf.Ui.Controls.FluentWindow
    {
        public PageInfoDialog(int pageNumber, int pageCount, double widthPt,
            double heightPt, BitmapSource? thumbnail, byte[]? bytes,
            int liveAnnotations, int textCharacters)
        {
            InitializeComponent();
            // Height is clamped once on load and again after the background results arrive, since
            // longer texts can change the window's height.
            Loaded += (_, _) => DialogSizer.ClampHeight(this);

            var paper = PaperSizes.Describe(widthPt, heightPt);
            // The separator and paper name are appended only when Describe returned a non-empty
            // name.
            HeadText.Text = string.Format(Loc.Instance["pi.ofcount"], pageNumber, pageCount)
                + (paper.Length > 0 ? "  ·  " + paper : "");
            PageText.Text = string.Format(Loc.Instance["pi.ofcount"], pageNumber, pageCount);
            PaperText.Text = paper.Length > 0 ? paper : Loc.Instance["paper.custom"];
            ShowSize(widthPt, heightPt);
            if (thumbnail != null)
                PreviewImage.Source = thumbnail;

            TextText.Text = textCharacters > 0
                ? string.Format(Loc.Instance["pi.chars"], textCharacters.ToString("N0"))
                : Loc.Instance["pi.notext"];
            // These four rows show an ellipsis until the background task posts its values.
            RotText.Text = CropText.Text = ImagesText.Text =
                AnnotsText.Text = "…";

            _ = Task.Run(() =>
            {
                // These defaults remain if the bytes are null, the page number is out of range, or
                // parsing throws.
                string rot = "0°", crop = Loc.Instance["pi.samesheet"],
                    images = Loc.Instance["pi.none"];
                int fileAnnots = 0;
                double exactW = 0, exactH = 0;
                try
                {
                    if (bytes != null)
                    {
                        using var ms = new MemoryStream(bytes, false);
                        using var doc = PdfReader.Open(ms, PdfDocumentOpenMode.Import);
                        // The page number is 1-based; a number outside 1..PageCount leaves every
                        // default in place.
                        if (pageNumber >= 1 && pageNumber <= doc.PageCount)
                        {
                            var page = doc.Pages[pageNumber - 1];
                            rot = string.Format(Loc.Instance["pi.degrees"],
                                page.Elements.GetInteger("/Rotate"));
                            // The size comes out of the document at full precision.
                            exactW = page.MediaBox.Width;
                            exactH = page.MediaBox.Height;
                            // The presence of /CropBox is checked first, so a page without its own
                            // entry keeps the same-sheet text.
                            var cropBox = page.Elements.ContainsKey("/CropBox")
                                ? page.CropBox : null;
                            // Differences of 0.5 pt or less count as the same sheet. For example,
                            // a 595×842 crop on a 595.3×841.9 media box is not reported.
                            if (cropBox != null
                                && (Math.Abs(cropBox.Width - page.MediaBox.Width) > 0.5
                                    || Math.Abs(cropBox.Height - page.MediaBox.Height) > 0.5))
                                crop = $"{cropBox.Width * 25.4 / 72:0.0} × {cropBox.Height * 25.4 / 72:0.0} mm";
                            var n = CountImages(page);
                            if (n > 0) images = n.ToString("N0");
                            // A missing or non-array /Annots entry leaves the file count at 0.
                            if (page.Elements["/Annots"] is PdfArray annots)
                                fileAnnots = annots.Elements.Count;
                        }
                    }
                }
                catch { /* the basic row has shown the size already */ }

                // The caller's live annotations and those stored in the file are added together,
                // so 2 live and 3 stored show as 5.
                var total = liveAnnotations + fileAnnots;
                var annotText = total > 0 ? total.ToString("N0") : Loc.Instance["pi.none"];
                Dispatcher.BeginInvoke(() =>
                {
                    RotText.Text = rot;
                    CropText.Text = crop;
                    ImagesText.Text = images;
                    AnnotsText.Text = annotText;
                    // The first size is replaced only when parsing produced positive dimensions.
                    if (exactW > 0 && exactH > 0)
                        ShowSize(exactW, exactH);
                    DialogSizer.ClampHeight(this);
                });
            });
        }

        private void ShowSize(double widthPt, double heightPt)
        {
            // With 72 pt to the inch and 25.4 mm to the inch, a width of 612 pt shows as 215.9 mm,
            // 612 pt and 8.50 in.
            MmText.Text = $"{widthPt * 25.4 / 72:0.0} × {heightPt * 25.4 / 72:0.0} mm";
            PtText.Text = $"{widthPt:0.##} × {heightPt:0.##} pt";
            InText.Text = $"{widthPt / 72:0.00} × {heightPt / 72:0.00} in";
        }

        // Image XObject draws reachable from the page's Resources, following Form
        // XObjects (a form can wrap the page's images). Indirect objects are
        // counted only once; a depth guard stops a referencing loop.
        private static int CountImages(PdfPage page)
        {
            var seen = new HashSet<PdfObjectID>();
            var count = 0;
            Visit(page.Elements.GetDictionary("/Resources"), depth: 0);
            return count;

            void Visit(PdfDictionary? resources, int depth)
            {
                // Forms nested more than eight levels below the page are not searched.
                if (resources == null || depth > 8) return;
                if (resources.Elements.GetDictionary("/XObject") is not { } xobjects) return;
                foreach (var name in xobjects.Elements.Keys)
                {
                    if (xobjects.Elements.GetDictionary(name) is not { } xo) continue;
                    // Indirect objects are counted only once, even when listed under several names
                    // or forms. Direct objects, which have no reference, are counted every time
                    // they are found.
                    if (xo.Reference?.ObjectID is { IsEmpty: false } id && !seen.Add(id)) continue;
                    // Subtypes other than /Image and /Form are skipped.
                    switch (xo.Elements.GetName("/Subtype"))
                    {
                        case "/Image": count++; break;
                        case "/Form": Visit(xo.Elements.GetDictionary("/Resources"), depth + 1); break;
                    }
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
