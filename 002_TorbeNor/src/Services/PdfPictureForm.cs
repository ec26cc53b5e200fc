using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>
/// Bettet die erste Seite eines PDF-Stempels als Form-XObject in ein PDF ein,
/// statt sie zu rastern — der Stempel bleibt so in voller Vektor-Auflösung
/// erhalten.
/// </summary>
public static class PdfPictureForm
{
    /// <summary>Ein vom Benutzer als PDF ausgewähltes Signet/Stempel (`.pdf`).</summary>
    public static bool IsPdf(string? path)
        => !string.IsNullOrEmpty(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ist der Inhalt ein PDF (`%PDF`)?</summary>
    public static bool LooksLikePdf(byte[] bytes)
        => bytes.Length > 5 && bytes[0] == '%' && bytes[1] == 'P' && bytes[2] == 'D' && bytes[3] == 'F';

    /// <summary>
    /// Das Vorschau-PNG zu einem PDF-Stempel: <c>{pdf}.png</c>.
    /// </summary>
    public static string PreviewPath(string pdfPath) => pdfPath + ".png";

    /// <summary>Die Vorschau eines PDF-Stempels (siehe <c>PreviewPath</c>);
    /// <c>null</c>, solange keine vorliegt.</summary>
    public static BitmapSource? ImageOf(string pdfPath)
    {
        var png = PreviewPath(pdfPath);
        if (!File.Exists(png)) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file now so it is not left locked; IgnoreImageCache makes a
            // regenerated preview at the same path show up.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(png);
            img.EndInit();
            // Freezing lets the image be used from threads other than the one that loaded it.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    /// <summary>
    /// Doc is kept alongside Page so the imported document stays reachable while the page's
    /// resources are still being copied.
    /// </summary>
    private sealed record Source(PdfDocument Doc, PdfPage Page, double X0, double Y0, double W, double H, byte[] Content);

    private static Source? Read(string path)
    {
        try
        {
            var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            if (doc.PageCount < 1) return null;
            var page = doc.Pages[0];

            // CropBox ist maßgeblich (PDF 1.7 §3.8.1): der SICHTBARE Bereich.
            var box = page.Elements.GetRectangle("/CropBox");
            // A missing or empty CropBox falls back to MediaBox; the Min/Abs calls below accept
            // boxes whose corners are given in either order.
            var r = box is { IsEmpty: false } ? box : page.Elements.GetRectangle("/MediaBox");
            var x0 = Math.Min(r.X1, r.X2);
            var y0 = Math.Min(r.Y1, r.Y2);
            var w = Math.Abs(r.X2 - r.X1);
            var h = Math.Abs(r.Y2 - r.Y1);
            if (w <= 0 || h <= 0) return null;
            return new Source(doc, page, x0, y0, w, h, Contents(page));
        }
        catch { return null; }   // verschlüsselt / defekt → als Bild behandeln
    }

    /// <summary>Der UNGEFILTERTE Inhaltsstrom der Seite — durch den Formular
    /// MUSS, was auf der Seite steht (ein `/Contents`-Array wird verkettet).</summary>
    internal static byte[] Contents(PdfPage page)
    {
        var c = page.Elements["/Contents"];
        var streams = new List<PdfDictionary>();
        // /Contents may be a single stream, an array of streams, or a reference to either; each
        // case is resolved before collecting.
        if (((c as PdfReference)?.Value ?? c) is PdfArray arr)
        {
            foreach (var a in arr.Elements)
                if (((a as PdfReference)?.Value ?? a) is PdfDictionary d) streams.Add(d);
        }
        else if (((c as PdfReference)?.Value ?? c) is PdfDictionary single) streams.Add(single);

        using var ms = new MemoryStream();
        foreach (var d in streams)
        {
            if (d.Stream is null) continue;
            // The stream is taken unfiltered because the new form gets a fresh stream without the
            // source's /Filter entry.
            var b = d.Stream.UnfilteredValue;
            ms.Write(b, 0, b.Length);
            ms.WriteByte((byte)'\n');   // trennt die verketteten Ströme
        }
        return ms.ToArray();
    }

    private static string F(double v) => PdfObjectCopy.Num(v);

    /// <summary>Das äußere **Formular**: bildet den sichtbaren Bereich des
    /// Quell-PDFs auf das Einheitsquadrat ab. `q` … `Q` sorgt dafür, dass der
    /// Graphikzustand des Stempels den der Seite nicht erreicht.</summary>
    private static string Outer(Source s, bool faded) =>
        $"q {F(1 / s.W)} 0 0 {F(1 / s.H)} {F(-s.X0 / s.W)} {F(-s.Y0 / s.H)} cm " +
        $"{(faded ? "/GSo gs " : "")}/Pg Do Q\n";

    /// <summary>
    /// Bettet den Stempel in <paramref name="doc"/> ein und liefert das
    /// fertige Formular. Unlesbar / verschlüsselt / ohne Seite → <c>null</c>.
    /// </summary>
    public static PdfDictionary? EmbedForm(PdfDocument doc, string path, double opacity = 1)
    {
        if (!File.Exists(path)) return null;
        var src = Read(path);
        if (src is null) return null;

        // Ressourcen tief kopiert.
        var frozen = new Dictionary<int, PdfReference>();
        var res = new PdfDictionary(doc);
        doc.Internals.AddObject(res);
        res.Elements["/Type"] = new PdfName("/XObject");
        res.Elements["/Subtype"] = new PdfName("/Form");
        res.Elements["/BBox"] = new PdfArray(doc, new PdfReal(src.X0), new PdfReal(src.Y0), new PdfReal(src.X0 + src.W), new PdfReal(src.Y0 + src.H));
        // Transparenzgruppe (PDF 1.7 §11.6.6).
        var group = new PdfDictionary(doc)
        {
            Elements = { ["/S"] = new PdfName("/Transparency") },
        };
        res.Elements["/Group"] = group;
        // Resources are copied into the target document; the shared frozen map lets objects
        // referenced more than once be copied once.
        if (((PdfDictionary)src.Page).Elements["/Resources"] is { } rs)
            res.Elements["/Resources"] = PdfObjectCopy.Into(doc, rs, frozen);
        res.CreateStream(src.Content);

        // Opacity from 0.999 upward counts as opaque, so no ExtGState is written and the outer
        // stream omits the gs operator.
        var faded = opacity < 0.999;
        var form = new PdfDictionary(doc);
        doc.Internals.AddObject(form);
        form.Elements["/Type"] = new PdfName("/XObject");
        form.Elements["/Subtype"] = new PdfName("/Form");
        form.Elements["/FormType"] = new PdfInteger(1);
        // The outer form's BBox is the unit square because Outer has already normalized the inner
        // form into it.
        form.Elements["/BBox"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(1), new PdfInteger(1));
        var resources = new PdfDictionary(doc);
        var xobjects = new PdfDictionary(doc);
        xobjects.Elements["/Pg"] = res.Reference;
        resources.Elements["/XObject"] = xobjects;
        if (faded)
        {
            var gso = new PdfDictionary(doc);
            gso.Elements["/Type"] = new PdfName("/ExtGState");
            gso.Elements["/ca"] = new PdfReal(opacity);
            gso.Elements["/CA"] = new PdfReal(opacity);
            var ext = new PdfDictionary(doc);
            ext.Elements["/GSo"] = gso;
            resources.Elements["/ExtGState"] = ext;
        }
        form.Elements["/Resources"] = resources;
        form.CreateStream(Encoding.Latin1.GetBytes(Outer(src, faded)));
        return form;
    }

    /// <summary>Dasselbe als PDF-Text (Objekte ab `next`); liefert die
    /// Objektnummer des Formulars, 0 wenn der Stempel nicht lesbar ist.</summary>
    public static int EmitForm(ref int next, Action<int, string> emit, string path, double opacity = 1)
    {
        if (!File.Exists(path)) return 0;
        var src = Read(path);
        if (src is null) return 0;

        var resOut = new Dictionary<int, int>();
        // Referenced objects are written first starting at next, so next has already advanced past
        // them before the form numbers are taken.
        var res = ((PdfDictionary)src.Page).Elements["/Resources"] is { } rs
            ? PdfObjectCopy.ToText(rs, ref next, emit, resOut) : "<< >>";
        var id = next++;
        var content = src.Content;
        emit(id,
            $"{id} 0 obj\n<< /Type /XObject /Subtype /Form /BBox [{F(src.X0)} {F(src.Y0)} {F(src.X0 + src.W)} {F(src.Y0 + src.H)}] " +
            $"/Group << /S /Transparency >> /Resources {res} /Length {content.Length} >>\n" +
            $"stream\n{Encoding.Latin1.GetString(content)}\nendstream\nendobj\n");

        var faded = opacity < 0.999;
        var gs = faded ? $" /ExtGState << /GSo << /Type /ExtGState /ca {F(opacity)} /CA {F(opacity)} >> >>" : "";
        var outer = Encoding.Latin1.GetBytes(Outer(src, faded));
        var fid = next++;
        emit(fid,
            $"{fid} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 1 1] " +
            $"/Resources << /XObject << /Pg {id} 0 R >>{gs} >> /Length {outer.Length} >>\n" +
            $"stream\n{Encoding.Latin1.GetString(outer)}\nendstream\nendobj\n");
        return fid;
    }

    /// <summary>Breite × Höhe (Punkte) des sichtbaren Bereichs eines
    /// PDF-Stempels; sonst null.</summary>
    public static (double W, double H)? SizeOf(string path)
    {
        // Unlike the embed methods this skips the File.Exists check; Read's catch still turns a
        // missing file into null.
        var src = Read(path);
        return src is null ? null : (src.W, src.H);
    }
}
