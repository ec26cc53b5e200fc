using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>Reads a PDF's annotations for Word export: URI links and the markups' note text.</summary>
internal static class WordAnnots
{
    /// <summary>Annotations that never become Word notes: links, form widgets and popups.
    /// /FreeText is skipped separately when reading.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Kept = new(System.StringComparer.Ordinal)
    { "/Link", "/Widget", "/Popup" };

    /// <summary>Deref an indirect reference.</summary>
    private static PdfDictionary Dict(PdfItem it) =>
        (it as PdfReference)?.Value as PdfDictionary ?? it as PdfDictionary;
    private static PdfArray Arr(PdfItem it) => (it as PdfReference)?.Value as PdfArray ?? it as PdfArray;

    /// <summary>One markup's balloon material.</summary>
    public sealed record Note(string Author, string Text, System.DateTime? When);

    /// <summary>
    /// Box is in display space with a top-left origin.
    /// </summary>
    public sealed record Link(Rect Box, string Uri);

    public sealed record PageAnnots(System.Collections.Generic.List<Link> Links, System.Collections.Generic.List<Note> Notes);

    /// <summary>A /D or /M value as a date. PDF dates are local time + a numeric timezone offset
    /// ("D:20240511103201+02'00'"); with an offset the result is UTC. Without one the date is
    /// taken as UTC when it ends in "Z", otherwise as local time.</summary>
    internal static System.DateTime? Date(string d)
    {
        if (string.IsNullOrEmpty(d))
            return null;
        // The "D:" prefix is optional.
        var s = d.StartsWith("D:") ? d.Substring(2) : d;
        if (s.Length < 8)
            return null;
        // The leading digits are the timestamp; the remainder is the zone.
        var digits = new string(s.TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 8)
            return null;
        // A date with only the eight digits of the day is padded to midnight, so "20240511"
        // becomes "20240511000000". Digit runs longer than 14 are cut.
        digits = digits.PadRight(14, '0').Substring(0, 14);
        if (!System.DateTime.TryParseExact(digits, "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var t))
            return null;
        var zone = s.Substring(s.TakeWhile(char.IsDigit).Count());
        if (zone.Length >= 3 && (zone[0] == '+' || zone[0] == '-')
            && int.TryParse(zone.AsSpan(1, 2), out var zh))
        {
            // The minutes sit after the apostrophe, as in "+05'30'". If they are missing or
            // unreadable the offset has whole hours only.
            var zm = zone.Length >= 6 && int.TryParse(zone.AsSpan(4, 2), out var m) ? m : 0;
            // The sign applies to the whole offset, so "-05'30'" gives minus 5:30, not minus 5
            // plus 30 minutes.
            var off = new System.TimeSpan(zh, zm, 0) * (zone[0] == '-' ? -1 : 1);
            // "D:20240511103201+02'00'" becomes 08:32:01 UTC on the same day.
            return new System.DateTimeOffset(t, off).UtcDateTime;
        }
        return System.DateTime.SpecifyKind(t, zone.StartsWith('Z') ? System.DateTimeKind.Utc : System.DateTimeKind.Local);
    }

    /// <summary>Read each page's annotations (display space, top-left). Empty on any failure — the
    /// view must never fail to open because a page has a weird annot.</summary>
    public static System.Collections.Generic.Dictionary<int, PageAnnots> Read(byte[] pdf)
    {
        var result = new System.Collections.Generic.Dictionary<int, PageAnnots>();
        // A raw byte scan lets files without the key skip parsing entirely.
        if (pdf.AsSpan().IndexOf("/Annots"u8) < 0)
            return result;
        try
        {
            // Import mode only reads; nothing is written back.
            using var doc = PdfReader.Open(new System.IO.MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            for (var p = 0; p < doc.PageCount; p++)
            {
                var page = doc.Pages[p];
                var annots = Arr(((PdfDictionary)page).Elements["/Annots"]);
                if (annots is null)
                    continue;
                var space = PageSpace.Of(page);
                var links = new System.Collections.Generic.List<Link>();
                var notes = new System.Collections.Generic.List<Note>();
                foreach (PdfItem it in annots)
                {
                    // Flag bit 2 = hidden.
                    if (Dict(it) is not { } a || (a.Elements.GetInteger("/F") & 2) != 0)
                        continue;
                    var sub = a.Elements.GetName("/Subtype");
                    if (sub == "/Link")
                    {
                        // Only URI actions become hyperlinks; other link targets are skipped.
                        if (Dict(a.Elements["/A"]) is { } aa && aa.Elements.GetName("/S") == "/URI"
                            && aa.Elements.GetString("/URI") is { Length: > 0 } uri
                            && Box(a, space) is { } lb)
                            links.Add(new Link(lb, uri.Trim()));
                        // A link without a usable URI action never becomes a note.
                        continue;
                    }
                    if (Kept.Contains(sub) || sub == "/FreeText")
                        continue;
                    var text = a.Elements.GetString("/Contents") ?? "";
                    if (text.Trim().Length > 0)
                        notes.Add(new Note(a.Elements.GetString("/T") is { Length: > 0 } author ? author : "torbeNor",
                            text.Trim(), Date(a.Elements.GetString("/M"))));
                }
                // Pages with neither links nor notes get no entry. Keys are zero-based page
                // indexes.
                if (links.Count + notes.Count > 0)
                    result[p] = new PageAnnots(links, notes);
            }
        }
        catch
        {
        }
        // Pages collected before an exception are still returned.
        return result;
    }

    private static Rect? Box(PdfDictionary a, PageSpace space)
    {
        if (Arr(a.Elements["/Rect"]) is not { } r || r.Elements.Count != 4)
            return null;
        // Entries that are neither real nor integer count as 0.
        var c = r.Elements.Select(e => e is PdfReal pr ? pr.Value : e is PdfInteger pi ? pi.Value : 0.0)
            .ToArray();
        var p0 = space.ToDisplay(c[0], c[1]);
        var p1 = space.ToDisplay(c[2], c[3]);
        double x = System.Math.Min(p0.X, p1.X), w = System.Math.Abs(p1.X - p0.X);
        // The larger Y of the two corners becomes the top edge, measured down from DisplayH.
        double y = space.DisplayH - System.Math.Max(p0.Y, p1.Y), h = System.Math.Abs(p1.Y - p0.Y);
        // Boxes with zero width or height are dropped.
        return w > 0 && h > 0 ? new Rect(x, y, w, h) : null;
    }

    /// <summary>Prepares a PDF for Word export: drops the markups unless comments are wanted, and
    /// paints the remaining annotations' appearances into their pages. Best-effort — returns the
    /// original bytes if the file will not open.</summary>
    public static byte[] Bake(byte[] pdf, bool comments)
    {
        // No annotations: nothing to do, no re-save.
        if (pdf.AsSpan().IndexOf("/Annots"u8) < 0)
            return pdf;
        // Pass 1 (managed): without comments, drop the markups (everything but links, widgets and
        // popups). Record every page whose remaining annots carry an appearance to flatten.
        var touched = new System.Collections.Generic.HashSet<int>();
        byte[] m = pdf;
        try
        {
            using var doc = PdfReader.Open(new System.IO.MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
            var any = false;
            for (var p = 0; p < doc.PageCount; p++)
            {
                var page = doc.Pages[p];
                if (Arr(((PdfDictionary)page).Elements["/Annots"]) is not { } annots)
                    continue;
                // Walk backwards so that RemoveAt only shifts entries already visited.
                for (int i2 = annots.Elements.Count - 1; i2 >= 0; i2--)
                {
                    if (Dict(annots.Elements[i2]) is not { } a)
                        continue;
                    var sub = a.Elements.GetName("/Subtype");
                    // With comments wanted, every annotation is kept.
                    var keep = comments || Kept.Contains(sub);
                    if (keep)
                    {
                        // Links and popups are not flattened; anything else with an appearance
                        // is painted back into the page.
                        if (sub is not ("/Link" or "/Popup") && a.Elements.ContainsKey("/AP"))
                            touched.Add(p);
                        continue;
                    }
                    annots.Elements.RemoveAt(i2);
                    any = true;
                }
            }
            // Save only if something was removed. Otherwise m stays the original bytes, and pass 2
            // flattens those.
            if (any)
            {
                using var buf = new System.IO.MemoryStream();
                doc.Save(buf, false);
                m = buf.ToArray();
            }
        }
        catch
        {
            // Any failure in pass 1 returns the input unchanged, and nothing is flattened.
            return pdf;
        }
        // No appearances to paint: return the pass-1 result as is.
        if (touched.Count == 0)
            return m;
        // Pass 2 (Pdfium, under its non-reentrant lock): paint those pages' annotation
        // appearances into the page content.
        lock (TorbeNor.Services.PdfRenderService.PdfiumLock)
            return PdfiumNative.FlattenPages(m, touched);
    }
}
