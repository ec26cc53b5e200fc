using System.IO;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// The faces text is written in when the editor rewrites a document's text: the file's own face
/// of a font it embeds, else the installed face of the family the text was set in, else - for
/// Thai, which most Latin faces cannot draw - a Thai face beside it. Faces are read once and kept
/// for the session.
/// </summary>
public static partial class DocumentFontCache
{
    /// <summary>A face to write with: its family name and its TrueType bytes (embeddable).</summary>
    public sealed record WriteFace(string Family, byte[] Face);

    private static readonly Dictionary<(string Family, bool Bold, bool Italic), WriteFace?> Faces = new();

    /// <summary>The TrueType programs the opened files embed, by font name without its subset tag:
    /// a copy for each subset of the font a file carries.</summary>
    private static readonly Dictionary<string, List<byte[]>> Carried = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each carried font's copies joined into one face; null where they cannot be.</summary>
    private static readonly Dictionary<string, WriteFace?> CarriedFaces = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The family Thai is shaped and written in when the text's own family has no Thai.</summary>
    public static string ShapingFamily => ThaiFace(false)?.Family ?? PdfFontSetup.ThaiFallbacks[0];

    /// <summary>True when the text holds a Thai letter or mark.</summary>
    public static bool HasThai(string? text) => text?.Any(c => c is >= '\u0E00' and <= '\u0E7F') == true;

    /// <summary>True when the face maps the character to a glyph.</summary>
    public static bool CanDraw(byte[] face, char c) => SubsetFont.Face.Read(face) is { } f && f.Map.ContainsKey(c);

    /// <summary>
    /// The face that writes <paramref name="text"/> in the style: the file's own face of the font
    /// when it draws every letter; else the style's own family when it is installed, may be
    /// embedded and draws every letter; else the Thai face for Thai text; else the
    /// own family as far as it goes. Null when no face is to be had.
    /// </summary>
    public static WriteFace? ResolveWriteFace(PdfTextStyle style, string text)
    {
        if (CarriedFace(style) is { } carried && Covers(carried.Face, text)) return carried;
        var own = Installed(FamilyOf(style), style.Bold, style.Italic);
        if (own != null && Covers(own.Face, text)) return own;
        if (HasThai(text) && ThaiFace(style.Bold) is { } thai && Covers(thai.Face, text)) return thai;
        return own ?? (HasThai(text) ? ThaiFace(style.Bold) : Installed("Segoe UI", style.Bold, style.Italic) ?? Installed("Arial", style.Bold, style.Italic));
    }

    /// <summary>The family <see cref="ResolveWriteFace"/> picks; null when none.</summary>
    public static string? ResolveForWrite(PdfTextStyle style, string text) => ResolveWriteFace(style, text)?.Family;

    /// <summary>
    /// The style with the Thai face in place of a Latin family that cannot draw Thai, so Thai typed
    /// beside Latin text gets a part of its own. Null when the family draws Thai, or there is no Thai face.
    /// </summary>
    public static PdfTextStyle? ThaiBesideLatin(PdfTextStyle style)
    {
        if (Installed(FamilyOf(style), style.Bold, style.Italic) is { } own && CanDraw(own.Face, '\u0E01')) return null;
        if (ThaiFace(style.Bold) is not { } thai) return null;
        return style with { FontName = thai.Family, EmbeddedFont = null };
    }

    /// <summary>
    /// How a family is shown when Thai beside it is written in another face: "Arial + Tahoma". A
    /// family that draws Thai itself is shown as it is.
    /// </summary>
    public static string WithThaiBeside(string family)
    {
        if (Installed(family, false, false) is { } own && CanDraw(own.Face, '\u0E01')) return family;
        return ThaiFace(false) is { } thai && !string.Equals(thai.Family, family, StringComparison.OrdinalIgnoreCase)
            ? family + " + " + thai.Family : family;
    }

    /// <summary>
    /// A PDF font name as a family to look for: without its subset tag ("ABCDEF+"), its style
    /// suffix ("-Bold", ",Italic") and the "MT"/"PS" marks, spaced between words when the plain
    /// name is not installed ("TimesNewRoman" → "Times New Roman").
    /// </summary>
    internal static string FamilyOf(PdfTextStyle style)
    {
        var name = Regex.Replace(style.FontName ?? "", @"^[A-Z]{6}\+", "");
        name = Regex.Replace(name, @"[-,].*$", "");
        name = Regex.Replace(name, @"(PSMT|MT|PS)$", "");
        if (name.Length == 0 || PdfFontSetup.FontFile(name, false, false) != null) return name;
        var spaced = SpacedName().Replace(name, " ");
        return PdfFontSetup.FontFile(spaced, false, false) != null ? spaced : name;
    }

    /// <summary>
    /// Keeps the TrueType programs <paramref name="pdf"/> embeds, so text rewritten in one of its
    /// fonts can be written in the file's own face.
    /// </summary>
    public static void Keep(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            foreach (var font in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                if (font.Elements.GetName("/Type") != "/Font" || FontCensus.Describe(font) is not { Embedded: true } described
                    || ProgramOf(font) is not { Length: > 0 } ttf) continue;
                lock (Faces)
                {
                    if (!Carried.TryGetValue(described.Name, out var copies)) Carried[described.Name] = copies = [];
                    if (copies.Any(c => c.AsSpan().SequenceEqual(ttf))) continue;
                    copies.Add(ttf);
                    CarriedFaces.Remove(described.Name);
                }
            }
        }
        // A file whose fonts cannot be read opens all the same.
        catch { }
    }

    /// <summary>A font's TrueType program (its descriptor's /FontFile2, a composite font's in its
    /// descendant's), decoded; null when it carries none.</summary>
    private static byte[]? ProgramOf(PdfDictionary font)
    {
        var leaf = font.Elements.GetArray("/DescendantFonts") is { Elements.Count: > 0 } descendants
            && descendants.Elements.GetDictionary(0) is { } cid ? cid : font;
        return leaf.Elements.GetDictionary("/FontDescriptor")?.Elements.GetDictionary("/FontFile2")?.Stream?.UnfilteredValue;
    }

    /// <summary>
    /// The file's own face for text set in a font it embeds (<see cref="PdfTextStyle.EmbeddedFont"/>):
    /// the copies kept of the font joined into one (<see cref="SubsetFont.Join"/>). Null when none
    /// was kept or they cannot be joined.
    /// </summary>
    private static WriteFace? CarriedFace(PdfTextStyle style)
    {
        if (style.EmbeddedFont is null) return null;
        string name = Regex.Replace(style.FontName ?? "", @"^[A-Z]{6}\+", "");
        lock (Faces)
        {
            if (CarriedFaces.TryGetValue(name, out var joined)) return joined;
            if (!Carried.TryGetValue(name, out var copies)) return null;
            var family = FamilyOf(style);
            return CarriedFaces[name] = SubsetFont.Join(family, style.Bold, style.Italic, copies) is { } face ? new WriteFace(family, face) : null;
        }
    }

    private static WriteFace? Installed(string family, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(family)) return null;
        lock (Faces)
        {
            if (Faces.TryGetValue((family, bold, italic), out var hit)) return hit;
            var bytes = PdfFontSetup.FontFile(family, bold, italic) is { } raw ? CidFontEmbedder.ToEmbeddable(raw) : null;
            return Faces[(family, bold, italic)] = bytes is null ? null : new WriteFace(family, bytes);
        }
    }

    /// <summary>The first installed Thai face, by the order PdfFontSetup falls back in, else the program's own.</summary>
    private static WriteFace? ThaiFace(bool bold)
    {
        foreach (var family in PdfFontSetup.ThaiFallbacks)
            if (Installed(family, bold, false) is { } f && CanDraw(f.Face, '\u0E01')) return f;
        return CidFontEmbedder.FontBytes is { } own ? new WriteFace(Eot.Name(own, 1) ?? "Sarabun", own) : null;
    }

    private static bool Covers(byte[] face, string text)
        => ThaiShaper.Shape(face, text) is { } r && r.Glyphs.All(g => g.GlyphId != 0);

    [GeneratedRegex(@"(?<=[a-z])(?=[A-Z])")]
    private static partial Regex SpacedName();
}
