using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Converts PDF pages to Markdown.
///
/// Every page is rendered at 220 DPI and transcribed, either by a vision model or by the Typhoon OCR
/// engine. For the vision model the page's own text layer, where there is one, is handed over alongside
/// the picture. Transcription hallucinates, so the model is told to write [?] where it cannot read rather
/// than guess, and amounts in words that disagree with the figures are reported.
/// </summary>
public static class MarkdownExportService
{
    /// <summary>
    /// Pages are scaled by 220/72 from PDF points: an A4 page of 595 × 842 pt renders at about 1818
    /// × 2573 px.
    /// </summary>
    private const int RenderDpi = 220;

    public enum Engine { Chat, TyphoonCloud, TyphoonLocal }

    /// <summary>
    /// The page prompt for the vision model.
    /// </summary>
    private const string Prompt =
        $"""
        Transcribe this page of a document into Markdown, keeping its layout as close to the original as Markdown
        itself allows.

        Faithfulness — this matters more than anything else below:
        - Read every character off the page. Never write a word because it is the word that BELONGS there.
          A street, a company, a district, a product code and an amount in words are the places where a
          plausible guess is indistinguishable from the truth to everyone who reads it afterwards.
        - Where you cannot make out a character or a word, write [?] in its place. A gap that is visible is
          worth far more than a fluent sentence that is wrong.
        - Digits are read one at a time: postcodes, telephone numbers, dates, invoice numbers, quantities and
          money. Do not complete them from what the rest of the document implies.
        - Do not correct the document’s spelling, and do not repair a Thai word whose vowel or tone mark is
          faint. Transcribe the marks that are actually there.
        - An amount written in words is transcribed from the page, never worked out from the figures.
        - Transcribe. Do not summarise, rewrite, translate, correct, complete or explain anything.
        - Keep the document’s own language, spelling and punctuation, mistakes included.
        - Text that is genuinely unreadable becomes [unreadable]. Never guess at it.
        - Output only the Markdown. No preamble, no commentary, no code fence around the whole page.

        Markdown only. Never write HTML — no <table>, <tr>, <td>, <br>, <div>, <span> or any other tag.

        Layout:
        - Keep the reading order. In columns, read each column through in turn.
        - Blocks that sit side by side on the page simply follow one another, in reading order.
        - Headings become # ## ###, matching how the page RANKS them, not how big the type is. A centred title
          block is a heading, not centred text.
        - Keep the page’s own numbering and bullets exactly as written — 1. 2. or (a) or ก. ข. — do not renumber
          and do not convert one style into another.
        - Lists become - or 1. Nested lists stay nested to the same depth.
        - An empty tick box becomes - [ ] and a ticked one - [x].
        - A line the page breaks deliberately — an address, a signature block, a verse — keeps its breaks. End
          those lines with two spaces, which is how Markdown holds a line break.
        - Keep blank lines where the page separates blocks with space.
        - Rules and long lines drawn across the page become ---.
        - Mathematics becomes LaTeX: $inline$ and $$display$$.
        - A picture, chart, logo, stamp or signature becomes ![short description of what it shows]().
        - Include a running header or footer only if it says something the other pages do not. Page numbers on
          their own are not worth keeping.

        Tables — always a Markdown table, however the page draws it:
        - | between cells, and a --- row under the header. Give every row the same number of columns.
        - Put the header separator to work: use :--- --- ---: to match how each column is aligned on the page.
        - A table with no header row on the page: use its first row as the header rather than inventing an
          empty one — a row of blank cells above a separator is noise in the file and a blank strip on screen.
        - Do not add a column that is not on the page. A leading column of empty cells is not a margin.
        - A cell merged across columns or rows: write its text in EVERY cell it covers, so each row still reads
          correctly on its own.
        - A header that spans the whole table is not a cell — lift it out and put it above the table as a
          heading or a bold line.
        - A ROW IS ONE LINE. Never break a row across lines: a Markdown table row that runs onto a second line
          stops being a table at all, and the whole block renders as a paragraph of pipes.
        - A CELL IS ONE LINE. Content the page breaks over several lines joins with a single space. Two trailing
          spaces do not make a line break inside a cell, whatever they do elsewhere.
        - Which means: two blocks of several lines each, sitting side by side on the page — an address beside an
          order summary, a notes area beside a totals list — are NOT a table. Write them one after the other,
          each keeping its own line breaks. A table is for rows of short values.
        - A cell containing a list: write it as one cell, items separated by "; ".
        - A nested table inside a cell: pull it out and write it as its own table underneath, after a line saying
          which row it belonged to.
        - A form where labels sit beside their boxes IS a table, so long as each value fits on one line: label
          in one column, what is written in the box in the next. An empty box is an empty cell.
        """;

    /// <summary>
    /// A scanned page is read in this many horizontal strips, each overlapping its neighbours by this
    /// fraction of a strip, and the strips are stitched back together afterwards.
    /// </summary>
    internal const int Bands = 3;
    /// <summary>
    /// With a 2573 px page and 3 bands, step = 857 and the overlap is round(857 × 0.06) = 51 px on
    /// each inner edge.
    /// </summary>
    internal const double BandOverlap = 0.06;

    /// <summary>
    /// Prompt for one strip. It is one more instruction after the page prompt, not a replacement for it.
    /// </summary>
    private const string BandPrompt =
        "This picture is horizontal STRIP {0} of {1} cut from one page, not a page of its own. Transcribe only " +
        "what you can see in it. Do not add a heading, a title or a summary, do not number anything that is not " +
        "numbered on the paper, and do not finish a sentence the strip cuts off — write it as far as it goes. The " +
        "strips overlap a little, so the first line or two may already have been read.";

    public static async Task<IReadOnlyList<PageResult>> ConvertAsync(
        byte[] pdf,
        IReadOnlyList<int> pageIndices,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default,
        Action<int, int>? pageStarting = null,
        IReadOnlyDictionary<int, string>? typedOn = null,
        Engine engine = Engine.Chat,
        bool bands = true)
    {
        // Results keep the order of pageIndices. A failed page still gets an entry, with empty
        // Markdown and an error.
        var results = new List<PageResult>();
        var done = 0;

        foreach (var index in pageIndices)
        {
            ct.ThrowIfCancellationRequested();
            // Reports the 1-based position within this batch, not the page number.
            pageStarting?.Invoke(done + 1, pageIndices.Count);

            string md;
            string? err = null;
            try
            {
                var png = RenderPagePng(pdf, index);
                var typed = typedOn != null && typedOn.TryGetValue(index, out var t) ? t : null;
                md = png is null ? ""
                   : engine == Engine.Chat ? Tidy(await ReadPageAsync(pdf, index, png, typed, bands, ct).ConfigureAwait(false))
                   // Typhoon's output goes through its own converter before Tidy.
                   : Tidy(TyphoonMarkdown.Convert(engine == Engine.TyphoonLocal
                        ? await LocalTyphoonService.ReadMarkdownAsync(png, ct).ConfigureAwait(false)
                        : await TyphoonOcrService.ReadMarkdownAsync(png, ct).ConfigureAwait(false)));
                // An unrenderable page yields empty Markdown plus an error rather than an
                // exception, so the remaining pages still convert.
                if (png is null) err = "the page could not be rendered";
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { md = ""; err = ex.Message; }

            // Applied to every page, whichever engine produced it.
            md = WithAmountWarning(md);
            // PageNumber is 1-based; Join's extraFor is keyed by this number, not by the 0-based
            // index.
            results.Add(new PageResult(index + 1, md, err));
            ++done;
            progress?.Report((done, pageIndices.Count));
        }

        return results;
    }

    /// <summary>
    /// Prompt for one page, on the strength of what the PDF itself says about it:
    ///   a genuine text layer is handed over as a correction;
    ///   a page without one is told it is a scan and that it may not be legible;
    ///   a scan that already carries OCR gives it to the model, marked as disputable.
    /// </summary>
    private static string PromptFor(byte[] pdf, int index, string? typedOn = null)
    {
        PageKind kind;
        // If the census fails, the page is prompted as a scan, and no text layer is offered.
        try { kind = PageCensus.Of(pdf, index).Kind; }
        catch { kind = PageKind.Scan; }

        // Only pages the census says carry text are asked for a layer, so a plain scan never gets
        // one even if the reader would return text.
        var layer = kind is PageKind.Digital or PageKind.ScannedText ? TextLayer(pdf, index) : null;
        var typed = string.IsNullOrWhiteSpace(typedOn) ? "" :
            Nl2 + "Some of the words on this page were typed onto it afterwards, as comments. Their exact text is\n" +
            "between the lines below, taken from the file rather than read off the picture, so it is right where\n" +
            "your eyes might not be. Wherever these words appear on the page, write them EXACTLY as they are\n" +
            "here — every character, spelling, number and name.\n" +
            "----------------" + Nl + typedOn!.Trim() + Nl + "----------------";

        // An empty layer takes the scan prompt even for a page classed as digital.
        if (string.IsNullOrWhiteSpace(layer))
        {
            return Prompt + Nl2 +
                "This page is a SCAN. There is no text underneath it to check yourself against, and it may be\n" +
                "faint, skewed, or printed by a dot-matrix printer. Read what is on the paper and mark with [?]\n" +
                "whatever you cannot. Do not smooth anything over." + typed;
        }

        if (kind == PageKind.ScannedText)
        {
            return Prompt + Nl2 +
                "This page is a SCAN that somebody has already run OCR over. The text below is what that OCR\n" +
                "produced. It may be wrong in exactly the ways OCR is wrong, so treat it as a second opinion and\n" +
                "not as the answer: where it disagrees with what you can SEE on the page, believe your eyes.\n" +
                "Where neither is legible, write [?].\n" +
                "----------------" + Nl + layer.Trim() + Nl + "----------------" + typed;
        }

        // A damaged character map turns a thai font's punctuation into latin letters. A model handed that
        // and told to trust it copies the marks that are there and silently drops the characters the file
        // never held. Say so, and ask it to read the page instead.
        if (ExportService.TextLayerLooksDamaged(layer))
        {
            return Prompt + Nl2 +
                "The text below was taken from the file, but the file's own character map is damaged — some\n" +
                "letters and punctuation come out as the wrong characters entirely. Use it for ORDER and for\n" +
                "anything you cannot make out, and believe your eyes about what each character IS. Where neither\n" +
                "is legible, write [?].\n" +
                "----------------" + Nl + layer.Trim() + Nl + "----------------" + typed;
        }

        // The digital-page prompt is the only one where the file's text outranks the picture for
        // what a word is.
        return Prompt + Nl2 +
            "The exact text of this page, taken from the file itself, is between the lines below. It has the\n" +
            "characters right and the layout wrong — it does not know what is a heading, what is a table, or\n" +
            "which column comes first, and its order may be scrambled.\n\n" +
            "So: take every character, spelling, number and name from this text. Take the structure from the\n" +
            "picture. Where the two disagree about what a word IS, the text below is right.\n" +
            "----------------" + Nl + layer.Trim() + Nl + "----------------" + typed;
    }

    private static readonly string Nl = '\n'.ToString();
    private static readonly string Nl2 = Nl + Nl;

    /// <summary>
    /// The page's embedded text. Null where there is none, or where the reader cannot say.
    /// </summary>
    private static string? TextLayer(byte[] pdf, int index)
    {
        IDocReader? doc = null;
        try
        {
            // Under the same lock as rendering.
            lock (PdfRenderService.PdfiumLock)
            {
                // Scale 1.0 is enough here because only text is read, not pixels.
                doc = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
                if (index < 0 || index >= doc.GetPageCount()) return null;
                using var page = doc.GetPageReader(index);
                var t = page.GetText() ?? "";
                return string.IsNullOrWhiteSpace(t) ? null : t;
            }
        }
        catch { return null; }
        finally
        {
            // Runs on every path, including the early returns and when doc is still null.
            PdfRenderService.Retire(doc);
        }
    }

    /// <summary>
    /// Tidy the model output: strip a code fence around the whole output, rejoin table rows broken over
    /// several lines, and turn &lt;br&gt; into a Markdown hard break (two spaces and a newline).
    /// </summary>
    internal static string Tidy(string raw)
    {
        var t = (raw ?? "").Trim();
        var lines = t.Replace("\r\n", "\n").Split('\n');
        // A fence is stripped only when it wraps the whole output: first line opens with ``` and
        // last line is exactly ```. Fences inside the page stay.
        if (lines.Length >= 2 && lines[0].TrimStart().StartsWith("```", StringComparison.Ordinal) &&
            lines[^1].Trim() == "```")
            t = string.Join("\n", lines[1..^1]).Trim();

        // A model that wraps a long table row breaks the whole table; put such rows back on one line first.
        t = RejoinBrokenTableRows(t);

        // Inside a table row a <br> becomes a single space, so the row stays on one line.
        t = Regex.Replace(t, @"^[ \t]*\|.*$",
            m => Regex.Replace(m.Value, @"[ \t]*<br\s*/?>[ \t]*", " ", RegexOptions.IgnoreCase),
            RegexOptions.Multiline);
        // Elsewhere <br> becomes a Markdown hard break.
        t = Regex.Replace(t, @"[ \t]*<br\s*/?>[ \t]*", "  \n", RegexOptions.IgnoreCase);
        // The <br> rewrite runs after rows are rejoined; table rows were handled above, so a
        // <br> inside a cell no longer splits the row.
        return t.Trim();
    }

    /// <summary>
    /// Joins a table row that the model broke over several lines back into one line.
    ///
    /// A line that starts with a pipe but does not end with one is continued with the lines after it until
    /// one ends with a pipe. If a blank line or the next row comes first, the line is left as it was.
    /// </summary>
    internal static string RejoinBrokenTableRows(string md)
    {
        var lines = md.Replace("\r\n", "\n").Split('\n');
        var out0 = new List<string>(lines.Length);
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var tr = line.TrimEnd();
            // Only a line that starts with a pipe and does not end with one is a candidate;
            // complete rows and non-table lines pass through unchanged.
            if (!tr.TrimStart().StartsWith("|", StringComparison.Ordinal) || tr.EndsWith("|", StringComparison.Ordinal))
            { out0.Add(line); continue; }

            var row = new StringBuilder(tr);
            int j = i + 1;
            bool closed = false;
            for (; j < lines.Length; j++)
            {
                var cont = lines[j].Trim();
                // A blank line or the next row finishes this one.
                if (cont.Length == 0 || cont.StartsWith("|", StringComparison.Ordinal)) break;
                row.Append(' ').Append(cont);
                if (cont.EndsWith("|", StringComparison.Ordinal)) { closed = true; break; }
            }
            // An unclosed row is kept as its original first line, and the lines after it are then
            // processed on their own.
            if (!closed) { out0.Add(line); continue; }

            // Runs of spaces collapse to one, which also removes any two-space hard breaks from
            // the joined row.
            out0.Add(Regex.Replace(row.ToString(), @"[ ]{2,}", " "));
            // Skips the continuation lines already absorbed; the loop's ++i moves past the closing
            // line.
            i = j;
        }
        return string.Join("\n", out0);
    }

    /// <summary>
    /// Joins the pages, optionally separated by a rule, with a comment naming the error on any page that failed.
    /// </summary>
    public static string Join(IReadOnlyList<PageResult> pages, bool pageRules = true,
        IReadOnlyDictionary<int, string>? extraFor = null)
    {
        var sb = new StringBuilder();
        foreach (var p in pages)
        {
            // Pages are separated even when a page's Markdown is empty, so a failed page still has
            // its own slot.
            if (sb.Length > 0) sb.Append(pageRules ? "\n\n---\n\n" : "\n\n");
            if (p.Error is { } err) sb.Append($"<!-- page {p.PageNumber}: {err} -->\n\n");
            sb.Append(p.Markdown);
            if (extraFor is not null && extraFor.TryGetValue(p.PageNumber, out var extra) && !string.IsNullOrEmpty(extra))
                sb.Append(sb.Length > 0 ? "\n\n" : "").Append(extra);
        }
        // Output always ends with exactly one newline, even with no pages.
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Reads one page with the vision model.
    ///
    /// A scanned page is read in <see cref="Bands"/> overlapping strips, which are stitched back together.
    /// Any other page, or a scan that cannot be cut, is read whole.
    /// </summary>
    private static async Task<string> ReadPageAsync(byte[] pdf, int index, byte[] png, string? typedOn,
        bool bands, CancellationToken ct)
    {
        var prompt = PromptFor(pdf, index, typedOn);
        // If the census fails, IsAScan is false and the page is read whole, unlike PromptFor,
        // which then treats it as a scan.
        if (!bands || !IsAScan(pdf, index))
            return await AiService.ReadImageAsync(png, prompt, ct).ConfigureAwait(false);

        var strips = Strips(png, Bands, BandOverlap);
        // Fewer than two strips means cutting failed or the page is too short, so the page is read
        // whole with the same prompt.
        if (strips.Count < 2) return await AiService.ReadImageAsync(png, prompt, ct).ConfigureAwait(false);

        var read = new List<string>();
        for (int i = 0; i < strips.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var extra = string.Format(BandPrompt, i + 1, strips.Count);
            // Strips are read one after another; each gets the full page prompt plus its own strip
            // note.
            read.Add(await AiService.ReadImageAsync(strips[i], prompt + "\n\n" + extra, ct).ConfigureAwait(false));
        }
        return Stitch(read);
    }

    /// <summary>
    /// Whether the page census calls the page a scan, with or without a text layer. False where it cannot say.
    /// </summary>
    private static bool IsAScan(byte[] pdf, int index)
    {
        try
        {
            var kind = PageCensus.Of(pdf, index).Kind;
            return kind == PageKind.Scan || kind == PageKind.ScannedText;
        }
        catch { return false; }
    }

    /// <summary>
    /// The page cut into horizontal strips that overlap by <paramref name="overlap"/> of a strip.
    ///
    /// An empty list means the page could not be cut, and the caller reads it whole.
    /// </summary>
    internal static IReadOnlyList<byte[]> Strips(byte[] png, int count, double overlap)
    {
        var strips = new List<byte[]>();
        try
        {
            BitmapFrame frame;
            using (var ms = new MemoryStream(png))
                frame = new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

            var h = frame.PixelHeight;
            var w = frame.PixelWidth;
            // A page shorter than 64 px per strip is not cut.
            if (count < 2 || h < count * 64) return strips;

            // Integer division leaves up to count − 1 rows over; the last strip absorbs them
            // because its bottom is forced to h.
            var step = h / count;
            var lap = (int)Math.Round(step * overlap);
            for (int i = 0; i < count; i++)
            {
                // The first strip starts at 0 and the last ends at h, so each of those overlaps on
                // one side only.
                var y0 = Math.Max(0, i * step - lap);
                var y1 = Math.Min(h, (i + 1) * step + lap);
                if (i == count - 1) y1 = h;

                var crop = new CroppedBitmap(frame, new Int32Rect(0, y0, w, y1 - y0));
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(crop));
                using var o = new MemoryStream();
                enc.Save(o);
                strips.Add(o.ToArray());
            }
        }
        catch { strips.Clear(); }
        return strips;
    }

    /// <summary>
    /// The strips joined back into one page.
    ///
    /// Leading lines of a strip that repeat one of the last lines already kept are the overlap and are
    /// dropped; everything else is kept.
    /// </summary>
    internal static string Stitch(IReadOnlyList<string> parts)
    {
        var kept = new List<string>();
        var tail = new List<string>();
        foreach (var part in parts)
        {
            var lines = (part ?? "").Replace("\r", "").Split('\n').ToList();

            var skip = 0;
            // Skipping stops at the first blank line or the first line not seen among the kept
            // tail. Comparison ignores spaces, pipes and punctuation, so "| a | b |" matches
            // "|a|b|".
            while (skip < lines.Count && Bare(lines[skip]).Length > 0 && tail.Contains(Bare(lines[skip])))
                skip++;
            for (int i = skip; i < lines.Count; i++) kept.Add(lines[i]);

            // Only the last 12 non-blank kept lines count as the seam, which is enough to cover an
            // overlap of a line or two.
            tail = kept.TakeLast(12).Select(Bare).Where(t => t.Length > 0).ToList();
        }
        return string.Join("\n", kept).Trim();
    }

    /// <summary>The letters and digits of a line, for recognising the read seam.</summary>
    private static string Bare(string line) =>
        new string((line ?? "").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Appends a note where an amount written in words disagrees with its figures, listing the amounts
    /// concerned. It reports rather than corrects.
    /// </summary>
    internal static string WithAmountWarning(string md)
    {
        var found = AmountCrossCheck.Check(new[] { (0, md) }).Select(m => m.FigureValue).Distinct().ToList();
        if (found.Count == 0) return md;

        // Amounts are shown with thousands separators and up to two decimals, e.g. 12500.5 becomes
        // "12,500.5" in the current culture.
        var said = string.Join(", ", found.Select(a => a.ToString("#,0.##")));
        var note = string.Format(Loc.Instance["md.amount.warn"], said);
        // The note goes at the end of the page as a blockquote.
        return md.TrimEnd() + "\n\n> " + note + "\n";
    }

    /// <summary>
    /// Renders one page to PNG at <see cref="RenderDpi"/> on a white background. Null where the page
    /// cannot be rendered.
    /// </summary>
    private static byte[]? RenderPagePng(byte[] pdf, int index)
    {
        IDocReader? doc = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                doc = DocLib.Instance.GetDocReader(pdf, new PageDimensions(RenderDpi / 72.0));
                if (index < 0 || index >= doc.GetPageCount()) return null;
                using var page = doc.GetPageReader(index);
                var w = page.GetPageWidth();
                var h = page.GetPageHeight();
                // Pages under 8 px on a side are treated as unrenderable.
                if (w < 8 || h < 8) return null;

                // Stride w × 3 matches Bgr24, which uses three bytes per pixel and no row padding.
                var bmp = BitmapSource.Create(w, h, RenderDpi, RenderDpi, PixelFormats.Bgr24, null,
                    PdfRenderService.OnWhite(page.GetImage(RenderFlags.RenderAnnotations), w, h), w * 3);
                // Frozen so the encoder can use the bitmap without tying it to the thread that
                // created it.
                bmp.Freeze();
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new MemoryStream();
                enc.Save(ms);
                return ms.ToArray();
            }
        }
        catch { return null; }
        finally
        {
            PdfRenderService.Retire(doc);
        }
    }

    public sealed record PageResult(int PageNumber, string Markdown, string? Error);
}
