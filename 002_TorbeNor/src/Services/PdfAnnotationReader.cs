using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Reads a page's annotations into <see cref="AnnotationData"/>: ours whole from their
/// /SoldadexData, those of other programs from the standard entries of their kind. Replies and
/// review states are gathered under the comment they answer; popups, links, form widgets and
/// kinds the editor has no tool for stay in the file untouched.
/// </summary>
public static class PdfAnnotationReader
{
    const double D = 0.75;

    /// <summary>
    /// One annotation read: its data, its dictionary, its object number (0 when it is written
    /// inline) and the object numbers of its replies and states.
    /// </summary>
    public sealed record Found(AnnotationData Data, PdfDictionary Dict, int Number, IReadOnlyList<int> Thread);

    /// <summary>Every page's annotations, by page index. Empty on a file that cannot be read; a file cut short throws <see cref="InvalidDataException"/>.</summary>
    public static Dictionary<int, List<Found>> Read(byte[] pdf)
    {
        var result = new Dictionary<int, List<Found>>();
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            var layers = LayerStates(doc);
            for (int i = 0; i < doc.PageCount; i++) result[i] = Page(doc, i, layers);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfSharp.Pdf.IO.PdfReaderException) { }
        // PDFsharp throws a plain Exception on a file cut short (no startxref to read), and its lexer an
        // ArgumentOutOfRangeException on one of 30 bytes or fewer: it is damaged, even where PDFium shows it.
        catch (Exception e) when (e.GetType() == typeof(Exception) || e is ArgumentOutOfRangeException) { throw new InvalidDataException(Loc.Instance["doc.notpdf"], e); }
        return result;
    }

    /// <summary>The off and locked layers of the document's default view, by object number.</summary>
    internal static (HashSet<int> Off, HashSet<int> Locked) LayerStates(PdfDocument doc)
    {
        static HashSet<int> Refs(PdfDictionary? d, string key)
            => (Resolve(d?.Elements[key]) as PdfArray)?.Elements.OfType<PdfReference>().Select(r => r.ObjectNumber).ToHashSet() ?? [];
        var view = Resolve((Resolve(doc.Internals.Catalog.Elements["/OCProperties"]) as PdfDictionary)?.Elements["/D"]) as PdfDictionary;
        return (Refs(view, "/OFF"), Refs(view, "/Locked"));
    }

    internal static List<Found> Page(PdfDocument doc, int index, (HashSet<int> Off, HashSet<int> Locked) layers)
    {
        var found = new List<Found>();
        var page = doc.Pages[index];
        if (Resolve(page.Elements["/Annots"]) is not PdfArray annots) return found;
        var frame = PageFrame.Of(page);
        var threads = new Dictionary<int, List<(int Number, PdfDictionary Dict)>>();
        foreach (var item in annots.Elements)
        {
            if (Resolve(item) is not PdfDictionary d) continue;
            int number = (item as PdfReference)?.ObjectNumber ?? 0;
            if (CommentReplies.IsInReplyTo(d))
            {
                if (d.Elements["/IRT"] is PdfReference parent)
                {
                    if (!threads.TryGetValue(parent.ObjectNumber, out var list)) threads[parent.ObjectNumber] = list = [];
                    list.Add((number, d));
                }
                continue;
            }
            var pieces = Of(d, number, frame);
            var group = CommentLayers.GroupOf(d)?.Reference?.ObjectNumber ?? -1;
            foreach (var a in pieces)
            {
                a.Layer = CommentLayers.NameOf(d) ?? a.Layer;
                a.LayerHidden = layers.Off.Contains(group);
                a.LayerLocked = layers.Locked.Contains(group);
                found.Add(new Found(a, d, number, []));
            }
        }
        // Replies and states join the comment they answer (its first piece), oldest first.
        for (int i = 0; i < found.Count; i++)
        {
            if (found[i].Number <= 0 || !threads.Remove(found[i].Number, out var thread)) continue;
            var a = found[i].Data;
            foreach (var (number, t) in thread)
            {
                string id = t.Elements.GetString("/NM") is { Length: > 0 } nm ? nm : "#" + number;
                string author = t.Elements.GetString("/T") ?? "";
                string? created = Raw(t, "/CreationDate"), modified = Raw(t, "/M");
                var when = Date(modified) ?? Date(created) ?? default;
                if (CommentReplies.IsState(t))
                    a.States.Add(new ReviewState(id, author, t.Elements.GetString("/State") ?? "", when, created, modified));
                else
                    a.Replies.Add(new CommentReply(id, author, t.Elements.GetString("/Contents") ?? "", when, created, modified));
            }
            a.Replies = a.Replies.OrderBy(r => r.When).ToList();
            a.States = a.States.OrderBy(r => r.When).ToList();
            found[i] = found[i] with { Thread = thread.Select(t => t.Number).Where(n => n > 0).ToList() };
        }
        // How many entries saving leaves as they are (neither read here nor a popup of what is)
        // lie below each comment, so it goes back in its place among them.
        var ours = found.SelectMany(f => f.Thread.Append(f.Number)).Where(n => n > 0).ToHashSet();
        int below = 0;
        foreach (var item in annots.Elements)
        {
            int number = (item as PdfReference)?.ObjectNumber ?? 0;
            if (ours.Contains(number))
                foreach (var f in found.Where(f => f.Number == number)) f.Data.KeptBelow = below;
            else if (!(Resolve(item) is PdfDictionary d && d.Elements.GetName("/Subtype") == "/Popup"
                       && d.Elements["/Parent"] is PdfReference parent && ours.Contains(parent.ObjectNumber)))
                below++;
        }
        return found;
    }

    /// <summary>
    /// The annotations one dictionary reads as: ours whole; another program's highlight of
    /// several lines or ink of several strokes as one piece each; nothing for a kind the editor
    /// has no tool for.
    /// </summary>
    static List<AnnotationData> Of(PdfDictionary d, int number, PageFrame frame)
    {
        string? name = d.Elements.GetString("/NM") is { Length: > 0 } nm ? nm : null;
        var own = AnnotationData.FromJson(d.Elements.GetString("/SoldadexData"));
        var list = own != null ? [own] : Foreign(d, frame);
        foreach (var a in list)
        {
            // Another program may have changed the words, the author or the subject.
            if (d.Elements.ContainsKey("/Contents")) a.Text = d.Elements.GetString("/Contents") ?? "";
            if (d.Elements.ContainsKey("/Subj")) a.Subject = d.Elements.GetString("/Subj") ?? "";
            string? author = d.Elements.GetString("/T");
            // The user's own comments stay the user's: no foreign author.
            a.Author = string.IsNullOrWhiteSpace(author) || author == IdentityService.AuthorName ? null : author;
            int flags = d.Elements.GetInteger("/F");
            a.IsLocked = (flags & 128) != 0;
            a.IsPrintable = (flags & 4) != 0;
            if (own != null) { a.Name = name; continue; }
            a.Created = Date(Raw(d, "/CreationDate")) ?? Date(Raw(d, "/M")) ?? default;
            a.Intent = d.Elements.GetName("/IT") is { Length: > 1 } it ? it.TrimStart('/') : null;
        }
        // A piece cut from a larger annotation of another program gets a name of its own; the
        // ids are made from the name so a second reading gives the same ones.
        string key = name ?? "#" + number;
        for (int i = 0; i < list.Count && own == null; i++)
        {
            var a = list[i];
            if (list.Count == 1) { a.Name = name; a.Id = Guid.TryParse(name, out var g) ? g : IdOf(key); }
            else { a.NameOf = key; a.Id = IdOf(key + "#" + i); }
        }
        return list;
    }

    static Guid IdOf(string key) => new(MD5.HashData(Encoding.UTF8.GetBytes(key)));

    /// <summary>An annotation of another program, from the standard entries of its kind.</summary>
    static List<AnnotationData> Foreign(PdfDictionary d, PageFrame frame)
    {
        var list = new List<AnnotationData>();
        string subtype = d.Elements.GetName("/Subtype");
        var pts = new Func<string, List<(double X, double Y)>>(key => Points(Numbers(d, key), frame));
        AnnotationData New(AnnotationKind kind) => new()
        {
            Kind = kind, Color = Colour(d, "/C") ?? "#FFFF0000", Opacity = Num(d.Elements["/CA"], 1),
            StrokeThickness = BorderWidth(d) / D, StrokeStyle = IsDashed(d) ? StrokeStyleKind.Dashed : StrokeStyleKind.Solid,
        };
        var rect = Rect(d, frame);
        switch (subtype)
        {
            case "/Highlight" or "/Underline" or "/StrikeOut":
            {
                var kind = subtype == "/Highlight" ? AnnotationKind.Highlight : subtype == "/Underline" ? AnnotationKind.Underline : AnnotationKind.Strikethrough;
                var quads = pts("/QuadPoints");
                if (quads.Count < 4) quads = [(rect.X, rect.Y), (rect.X + rect.W, rect.Y + rect.H), (rect.X, rect.Y), (rect.X + rect.W, rect.Y + rect.H)];
                for (int i = 0; i + 3 < quads.Count; i += 4)
                {
                    var q = quads.GetRange(i, 4);
                    var a = New(kind);
                    Place(a, q.Min(p => p.X), q.Min(p => p.Y), q.Max(p => p.X), q.Max(p => p.Y));
                    a.StrokeThickness = 0;
                    list.Add(a);
                }
                break;
            }
            case "/Square" or "/Circle" or "/Redact" or "/Stamp" or "/Text" or "/FreeText":
            {
                var a = New(subtype switch
                {
                    "/Square" => AnnotationKind.Rectangle, "/Circle" => AnnotationKind.Ellipse, "/Redact" => AnnotationKind.Redact,
                    "/Stamp" => AnnotationKind.Stamp, "/Text" => AnnotationKind.Note, _ => AnnotationKind.FreeText,
                });
                // /RD insets the drawn box from the /Rect.
                var rd = Numbers(d, "/RD");
                var box = rd.Count == 4 ? (X: rect.X + rd[0] / D, Y: rect.Y + rd[3] / D, W: rect.W - (rd[0] + rd[2]) / D, H: rect.H - (rd[1] + rd[3]) / D) : rect;
                Place(a, box.X, box.Y, box.X + Math.Max(1, box.W), box.Y + Math.Max(1, box.H));
                if (Colour(d, "/IC") is { } fill)
                {
                    if (a.Kind == AnnotationKind.Redact) a.Color = fill;
                    else { a.HasFill = true; a.FillColor = fill; }
                }
                if (a.Kind == AnnotationKind.Stamp) a.StampName = d.Elements.GetName("/Name") is { Length: > 1 } n ? n[1..] : null;
                if (a.Kind == AnnotationKind.Note) a.NoteRc = d.Elements.GetString("/RC") is { Length: > 0 } rc ? rc : null;
                if (a.Kind == AnnotationKind.FreeText) FreeText(a, d, frame);
                list.Add(a);
                break;
            }
            case "/Polygon":
            {
                var v = pts("/Vertices");
                if (v.Count < 3) break;
                var a = New(AnnotationKind.Cloud);
                Place(a, v.Min(p => p.X), v.Min(p => p.Y), v.Max(p => p.X), v.Max(p => p.Y));
                a.CloudPoints = v.SelectMany(p => new[] { p.X - a.X, p.Y - a.Y }).ToArray();
                a.StraightPoly = (Resolve(d.Elements["/BE"]) as PdfDictionary)?.Elements.GetName("/S") != "/C";
                a.CloudBump = 8;
                if (Colour(d, "/IC") is { } fill) { a.HasFill = true; a.FillColor = fill; }
                list.Add(a);
                break;
            }
            case "/Line" or "/PolyLine":
            {
                var v = pts(subtype == "/Line" ? "/L" : "/Vertices");
                if (v.Count < 2) break;
                var ends = (Resolve(d.Elements["/LE"]) as PdfArray)?.Elements.Select(e => (e as PdfName)?.Value ?? "").ToList() ?? [];
                static LineCapKind Cap(string? le) => le is "/OpenArrow" or "/ClosedArrow" or "/ROpenArrow" or "/RClosedArrow" ? LineCapKind.Arrow : LineCapKind.None;
                var a = New(AnnotationKind.Line);
                a.StartCap = Cap(ends.ElementAtOrDefault(0));
                a.EndCap = Cap(ends.ElementAtOrDefault(1));
                if (a.StartCap == LineCapKind.Arrow || a.EndCap == LineCapKind.Arrow || d.Elements.GetName("/IT") == "/LineArrow")
                    a.Kind = AnnotationKind.Arrow;
                (a.X, a.Y, a.X2, a.Y2) = (v[0].X, v[0].Y, v[^1].X, v[^1].Y);
                if (v.Count > 2) a.Bends = v.Skip(1).Take(v.Count - 2).SelectMany(p => new[] { p.X - a.X, p.Y - a.Y }).ToArray();
                a.Width = Math.Abs(a.X2 - a.X);
                a.Height = Math.Abs(a.Y2 - a.Y);
                list.Add(a);
                break;
            }
            case "/Ink":
                foreach (var stroke in (Resolve(d.Elements["/InkList"]) as PdfArray)?.Elements.ToList() ?? [])
                {
                    var v = Points((Resolve(stroke) as PdfArray)?.Elements.Select(e => Num(e, 0)).ToList() ?? [], frame);
                    if (v.Count == 0) continue;
                    var a = New(AnnotationKind.Ink);
                    Place(a, v.Min(p => p.X), v.Min(p => p.Y), v.Max(p => p.X), v.Max(p => p.Y));
                    a.Ink = v.SelectMany(p => new[] { p.X - a.X, p.Y - a.Y }).ToArray();
                    list.Add(a);
                }
                break;
        }
        return list;
    }

    /// <summary>A free-text box's lettering from /DA and /Q, and its callout from /CL.</summary>
    static void FreeText(AnnotationData a, PdfDictionary d, PageFrame frame)
    {
        string da = d.Elements.GetString("/DA") ?? "";
        var size = Regex.Match(da, @"([\d.]+)\s+Tf");
        if (size.Success && double.TryParse(size.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var pt) && pt > 0)
            a.FontSize = pt / D;
        var rg = Regex.Match(da, @"([\d.]+)\s+([\d.]+)\s+([\d.]+)\s+rg");
        a.BorderColor = a.Color;
        if (rg.Success)
            a.Color = "#FF" + string.Concat(Enumerable.Range(1, 3).Select(i =>
                ((int)Math.Round(Math.Clamp(double.Parse(rg.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture), 0, 1) * 255)).ToString("X2")));
        a.HAlign = d.Elements.GetInteger("/Q") switch { 1 => TextHAlignKind.Center, 2 => TextHAlignKind.Right, _ => TextHAlignKind.Left };
        if (!d.Elements.ContainsKey("/BS") && !d.Elements.ContainsKey("/Border")) a.StrokeThickness = 0;
        var cl = Points(Numbers(d, "/CL"), frame);
        if (cl.Count >= 2)
        {
            a.CalloutTip = [cl[0].X, cl[0].Y];
            if (cl.Count == 3) a.CalloutKnee = [cl[1].X, cl[1].Y];
        }
    }

    static void Place(AnnotationData a, double x0, double y0, double x1, double y1)
        => (a.X, a.Y, a.Width, a.Height) = (x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));

    static (double X, double Y, double W, double H) Rect(PdfDictionary d, PageFrame frame)
    {
        var n = Numbers(d, "/Rect");
        if (n.Count < 4) return (0, 0, 1, 1);
        // Kept upright (NoRotate) on a turned page, it is shown unturned from its top-left corner.
        if ((d.Elements.GetInteger("/F") & 16) != 0 && frame.Rotate != 0)
        {
            var (x, y) = frame.ToDisplay(Math.Min(n[0], n[2]), Math.Max(n[1], n[3]));
            return (x, y, Math.Abs(n[2] - n[0]) / D, Math.Abs(n[3] - n[1]) / D);
        }
        var p = Points(n, frame);
        return (p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X) - p.Min(q => q.X), p.Max(q => q.Y) - p.Min(q => q.Y));
    }

    static List<double> Numbers(PdfDictionary d, string key)
        => (Resolve(d.Elements[key]) as PdfArray)?.Elements.Select(e => Num(e, 0)).ToList() ?? [];

    static List<(double X, double Y)> Points(List<double> n, PageFrame frame)
    {
        var list = new List<(double X, double Y)>();
        for (int i = 0; i + 1 < n.Count; i += 2) list.Add(frame.ToDisplay(n[i], n[i + 1]));
        return list;
    }

    static double Num(PdfItem? item, double fallback) => Resolve(item) switch
    {
        PdfReal r => r.Value,
        PdfInteger i => i.Value,
        PdfLongInteger l => l.Value,
        _ => fallback,
    };

    /// <summary>A colour array (grey, RGB or CMYK) as "#FFRRGGBB"; null when absent or empty.</summary>
    static string? Colour(PdfDictionary d, string key)
    {
        var n = Numbers(d, key);
        (double r, double g, double b) = n.Count switch
        {
            1 => (n[0], n[0], n[0]),
            3 => (n[0], n[1], n[2]),
            4 => ((1 - n[0]) * (1 - n[3]), (1 - n[1]) * (1 - n[3]), (1 - n[2]) * (1 - n[3])),
            _ => (-1, -1, -1),
        };
        if (r < 0) return null;
        static string H(double v) => ((int)Math.Round(Math.Clamp(v, 0, 1) * 255)).ToString("X2");
        return "#FF" + H(r) + H(g) + H(b);
    }

    /// <summary>The border width in points: /BS /W, else the third number of /Border, else 1.</summary>
    static double BorderWidth(PdfDictionary d)
    {
        if (Resolve(d.Elements["/BS"]) is PdfDictionary bs && bs.Elements.ContainsKey("/W")) return Num(bs.Elements["/W"], 1);
        var border = Numbers(d, "/Border");
        return border.Count >= 3 ? border[2] : 1;
    }

    static bool IsDashed(PdfDictionary d) => (Resolve(d.Elements["/BS"]) as PdfDictionary)?.Elements.GetName("/S") == "/D";

    /// <summary>A string entry as written, for dates that are kept as they were.</summary>
    static string? Raw(PdfDictionary d, string key) => d.Elements.GetString(key) is { Length: > 0 } s ? s : null;

    /// <summary>A PDF date, D:YYYYMMDDHHmmSS with an optional zone, as local time; null when unreadable.</summary>
    internal static DateTime? Date(string? s)
    {
        var m = Regex.Match(s ?? "", @"^(?:D:)?(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(?:([+\-Z])(\d{2})?'?(\d{2})?)?");
        if (!m.Success) return null;
        int P(int g, int fallback) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : fallback;
        try
        {
            var t = new DateTime(P(1, 1), P(2, 1), P(3, 1), P(4, 0), P(5, 0), P(6, 0));
            if (!m.Groups[7].Success) return DateTime.SpecifyKind(t, DateTimeKind.Local);
            var off = m.Groups[7].Value == "Z" ? TimeSpan.Zero : new TimeSpan(P(8, 0), P(9, 0), 0) * (m.Groups[7].Value == "-" ? -1 : 1);
            return new DateTimeOffset(t, off).LocalDateTime;
        }
        catch (ArgumentException) { return null; }
    }

    static PdfItem? Resolve(PdfItem? i) => i is PdfReference r ? r.Value : i;
}
