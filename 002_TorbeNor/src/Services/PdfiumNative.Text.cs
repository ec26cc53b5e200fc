using System.Runtime.InteropServices;

namespace TorbeNor.Services;

/// <summary>Characters, runs and text styles read from PDFium's text page.</summary>
internal static partial class PdfiumNative
{
    [DllImport(Lib)] private static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] private static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Lib)] private static extern int FPDFText_CountChars(nint textPage);
    [DllImport(Lib)] private static extern uint FPDFText_GetUnicode(nint textPage, int index);
    [DllImport(Lib)] private static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);
    [DllImport(Lib)] private static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out RectF rect);
    [DllImport(Lib)] private static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);
    [DllImport(Lib)] private static extern int FPDFText_IsGenerated(nint textPage, int index);
    [DllImport(Lib)] private static extern double FPDFText_GetFontSize(nint textPage, int index);
    [DllImport(Lib)] private static extern CULong FPDFText_GetFontInfo(nint textPage, int index, byte[]? buffer, CULong length, out int flags);
    [DllImport(Lib)] private static extern int FPDFText_GetFontWeight(nint textPage, int index);
    [DllImport(Lib)] private static extern int FPDFText_GetFillColor(nint textPage, int index, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] private static extern float FPDFText_GetCharAngle(nint textPage, int index);
    [DllImport(Lib)] private static extern int FPDFText_GetMatrix(nint textPage, int index, out Matrix matrix);
    [DllImport(Lib)] private static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y, double xTolerance, double yTolerance);

    // Font descriptor flags as PDFium reports them.
    private const int ItalicFlag = 0x40;
    private const int ForceBoldFlag = 0x40000;

    /// <summary>A character of the text page: its box and origin in user space (y up), and whether
    /// PDFium made it up (a space or line break between objects).</summary>
    internal readonly record struct Glyph(char Char, double Left, double Bottom, double Right, double Top,
        double X, double Y, bool Generated)
    {
        public bool HasBox => Right - Left > 0.01 && Top - Bottom > 0.01;
        public double CentreX => HasBox ? (Left + Right) / 2 : X;
        public double CentreY => HasBox ? (Bottom + Top) / 2 : Y;
    }

    /// <summary>How one character is set: font, size in points, ARGB fill, weight and slant, and
    /// the embedded font's name (null when the font is not in the file).</summary>
    internal readonly record struct GlyphStyle(string FontName, double SizePt, uint Argb, bool Bold, bool Italic,
        string? EmbeddedFont);

    /// <summary>
    /// One run of text on one line around a point: its text, its box, first origin and angle in
    /// user space, the top-level objects drawing it, its styled parts (start and length in
    /// <see cref="Text"/>) and the optional-content layers those objects sit in.
    /// </summary>
    internal sealed record FoundRun(string Text, double Left, double Bottom, double Right, double Top,
        double OriginX, double OriginY, double AngleDeg, IReadOnlyList<int> Objects,
        IReadOnlyList<(int Start, int Length, GlyphStyle Style)> Parts, IReadOnlyList<string> Layers)
    {
        public GlyphStyle Style => Parts[0].Style;
    }

    private static Glyph[] ReadGlyphs(nint textPage)
    {
        int count = Math.Max(0, FPDFText_CountChars(textPage));
        var glyphs = new Glyph[count];
        for (int i = 0; i < count; i++)
        {
            FPDFText_GetCharBox(textPage, i, out var left, out var right, out var bottom, out var top);
            FPDFText_GetCharOrigin(textPage, i, out var x, out var y);
            glyphs[i] = new Glyph((char)FPDFText_GetUnicode(textPage, i),
                Math.Min(left, right), Math.Min(bottom, top), Math.Max(left, right), Math.Max(bottom, top),
                x, y, FPDFText_IsGenerated(textPage, i) == 1);
        }
        return glyphs;
    }

    /// <summary>Reads the text page of a loaded page and closes it again.</summary>
    private static T WithText<T>(nint page, Func<nint, T> read)
    {
        nint textPage = FPDFText_LoadPage(page);
        if (textPage == 0) return read(0);
        try { return read(textPage); }
        finally { FPDFText_ClosePage(textPage); }
    }

    /// <summary>Glyphs as the render service takes them: (char, left, low y, right, high y) in user
    /// space, the low edge under "Top" as its top-down boxes have it.</summary>
    private static List<(char Char, double Left, double Top, double Right, double Bottom)> Tuples(IEnumerable<Glyph> glyphs) =>
        glyphs.Select(g => (g.Char, g.Left, g.Bottom, g.Right, g.Top)).ToList();

    /// <summary>
    /// The page's characters straight from PDFium's text page, one per character index, when
    /// any object on the page carries an /ActualText span; null otherwise. A page edited in this
    /// session may keep spans whose text no longer matches the glyphs, and a reader mixing the
    /// span text with glyph indices then goes out of step; this reading stays in one index space.
    /// </summary>
    public static List<(char Char, double Left, double Top, double Right, double Bottom)>? CharsPastStaleSpans(nint doc, int index)
    {
        nint page = LoadPage(doc, index);
        if (page == 0) return null;
        try
        {
            if (!ObjectsOf(page).Any(o => MarksOf(o.Handle).Any(m => m.Name == "Span" && HasParam(m.Mark, "ActualText"))))
                return null;
            return WithText(page, tp => tp == 0 ? null : Tuples(ReadGlyphs(tp)));
        }
        finally
        {
            ClosePage(page);
        }
    }

    /// <summary>
    /// The page's characters regrouped run by run: every character goes with the text object
    /// (or form) that draws it, and runs follow in drawing order, so marks that PDFium's line
    /// reading sets away from their base come back beside it. Characters of objects that
    /// <paramref name="hides"/> accepts are left out. <paramref name="assumeOverlap"/>: true
    /// gives a character to the object whose box holds it most tightly, false to the first
    /// object drawn that holds it, null to the previous character's object when that one holds it
    /// too, else the tightest. Null when the page has no text objects.
    /// </summary>
    public static List<(char Char, double Left, double Top, double Right, double Bottom)>? CharsByRuns(nint doc, int index,
        Func<nint, bool>? hides = null, bool? assumeOverlap = null)
    {
        nint page = LoadPage(doc, index);
        if (page == 0) return null;
        try
        {
            var objects = ObjectsOf(page);
            if (!objects.Any(o => o.Type == TextObject)) return null;
            return WithText(page, tp =>
            {
                if (tp == 0) return null;
                var glyphs = ReadGlyphs(tp);
                var owners = Owners(glyphs, objects, assumeOverlap);
                var hidden = HiddenOwners(objects, hides);
                var order = Enumerable.Range(0, glyphs.Length)
                    .Where(i => owners[i] < 0 || !hidden(owners[i]))
                    .OrderBy(i => owners[i] < 0 ? -1 : owners[i])
                    .ThenBy(i => i);
                return Tuples(order.Select(i => glyphs[i]));
            });
        }
        finally
        {
            ClosePage(page);
        }
    }

    /// <summary>One flag per text-page character: true when the object drawing it is hidden.
    /// Null when the page has no characters.</summary>
    public static bool[]? HiddenChars(nint page, Func<nint, bool> hides) => WithText(page, tp =>
    {
        if (tp == 0) return null;
        var glyphs = ReadGlyphs(tp);
        if (glyphs.Length == 0) return null;
        var objects = ObjectsOf(page);
        var owners = Owners(glyphs, objects, null);
        var hidden = HiddenOwners(objects, hides);
        return owners.Select(o => o >= 0 && hidden(o)).ToArray();
    });

    /// <summary>
    /// Spaces the text page lost: for each real space (by character index) followed on its line
    /// by a gap wider than itself, how many more spaces of its width fill the gap. Null when the
    /// page cannot be read.
    /// </summary>
    public static Dictionary<int, int>? DroppedSpacesOn(nint doc, int index)
    {
        nint page = LoadPage(doc, index);
        if (page == 0) return null;
        try
        {
            return WithText(page, tp =>
            {
                if (tp == 0) return null;
                var glyphs = ReadGlyphs(tp);
                var dropped = new Dictionary<int, int>();
                for (int i = 0; i + 1 < glyphs.Length; i++)
                {
                    var g = glyphs[i];
                    if (g.Char != ' ' || g.Generated) continue;
                    // A space has no ink, so its advance is read from the loose box when wider.
                    double w = g.Right - g.Left;
                    if (FPDFText_GetLooseCharBox(tp, i, out var loose) != 0)
                        w = Math.Max(w, Math.Abs(loose.Right - loose.Left));
                    var next = glyphs[i + 1];
                    double gap = next.Left - g.Right;
                    if (w <= 0.01 || next.Generated || gap <= w * 0.8
                        || Math.Abs(next.Y - g.Y) >= Math.Max(2, next.Top - next.Bottom))
                        continue;
                    // A gap of 2.4 widths holds two more spaces.
                    dropped[i] = Math.Max(1, (int)Math.Round(gap / w));
                }
                return dropped;
            });
        }
        finally
        {
            ClosePage(page);
        }
    }

    /// <summary>
    /// Per-character boxes from the font's advance and ascent (loose boxes), one per text-page
    /// character as (left, low y, right, high y), for a page whose tight boxes are degenerate:
    /// some real glyph has no width or no height. Null when the tight boxes are good.
    /// </summary>
    public static List<(double Left, double Top, double Right, double Bottom)>? LooseCharBoxes(nint page) => WithText(page, tp =>
    {
        if (tp == 0) return null;
        var glyphs = ReadGlyphs(tp);
        if (!glyphs.Any(g => !g.Generated && !char.IsWhiteSpace(g.Char) && !g.HasBox)) return null;
        var boxes = new List<(double, double, double, double)>(glyphs.Length);
        for (int i = 0; i < glyphs.Length; i++)
        {
            var g = glyphs[i];
            if (FPDFText_GetLooseCharBox(tp, i, out var r) != 0)
                boxes.Add((Math.Min(r.Left, r.Right), Math.Min(r.Top, r.Bottom), Math.Max(r.Left, r.Right), Math.Max(r.Top, r.Bottom)));
            else
                boxes.Add((g.Left, g.Bottom, g.Right, g.Top));
        }
        return boxes;
    });

    /// <summary>
    /// For each glyph, the index in <paramref name="objects"/> of the text object or form that
    /// holds its centre (see <see cref="CharsByRuns"/> for <paramref name="assumeOverlap"/>);
    /// glyphs no object holds (made-up spaces and breaks) go with the glyph before them.
    /// </summary>
    private static int[] Owners(Glyph[] glyphs, List<PageObj> objects, bool? assumeOverlap)
    {
        var owners = new int[glyphs.Length];
        var holders = objects.Select((o, k) => (o, k)).Where(x => x.o.Type is TextObject or FormObject).ToList();
        int previous = -1;
        for (int i = 0; i < glyphs.Length; i++)
        {
            var g = glyphs[i];
            owners[i] = -1;
            if (g.Generated) continue;
            double x = g.CentreX, y = g.CentreY;
            bool Holds(PageObj o) => x >= o.Left - 0.5 && x <= o.Right + 0.5 && y >= o.Bottom - 0.5 && y <= o.Top + 0.5;
            if (assumeOverlap == null && previous >= 0 && Holds(objects[previous]))
            {
                owners[i] = previous;
                continue;
            }
            int best = -1;
            double bestArea = double.MaxValue;
            foreach (var (o, k) in holders)
            {
                if (!Holds(o)) continue;
                if (assumeOverlap == false) { best = k; break; }
                double area = (o.Right - o.Left) * (o.Top - o.Bottom);
                if (area < bestArea) { best = k; bestArea = area; }
            }
            owners[i] = previous = best;
        }
        // Made-up and unheld glyphs follow the glyph before them (the first ones the glyph after).
        int carry = -1;
        for (int i = 0; i < owners.Length; i++)
        {
            if (owners[i] >= 0) carry = owners[i];
            else owners[i] = carry;
        }
        carry = -1;
        for (int i = owners.Length - 1; i >= 0; i--)
        {
            if (owners[i] >= 0) carry = owners[i];
            else owners[i] = carry;
        }
        return owners;
    }

    /// <summary>Asks <paramref name="hides"/> once per object.</summary>
    private static Func<int, bool> HiddenOwners(List<PageObj> objects, Func<nint, bool>? hides)
    {
        if (hides == null) return _ => false;
        var known = new Dictionary<int, bool>();
        return k =>
        {
            if (!known.TryGetValue(k, out var hidden)) known[k] = hidden = hides(objects[k].Handle);
            return hidden;
        };
    }

    /// <summary>Size in points as set on the page: the Tf size times the scale of the
    /// character's matrix (a "1 Tf" run scaled by 12 in its text matrix is 12 pt).</summary>
    private static double SizeOf(nint textPage, int index)
    {
        double size = FPDFText_GetFontSize(textPage, index);
        if (FPDFText_GetMatrix(textPage, index, out var m) != 0)
        {
            double scale = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
            if (scale > 0) size *= scale;
        }
        return size;
    }

    private static GlyphStyle StyleOf(nint textPage, int index, nint textObject)
    {
        var length = FPDFText_GetFontInfo(textPage, index, null, new CULong(0), out int flags);
        var buffer = new byte[Math.Max(1, (int)length.Value)];
        FPDFText_GetFontInfo(textPage, index, buffer, new CULong((nuint)buffer.Length), out flags);
        string raw = Utf8(buffer, buffer.Length);
        // A subset font's name carries a six-letter tag: "ABCDEF+Sarabun-Bold" is Sarabun-Bold.
        string name = raw.Length > 7 && raw[6] == '+' && raw.Take(6).All(char.IsAsciiLetterUpper) ? raw[7..] : raw;
        int weight = FPDFText_GetFontWeight(textPage, index);
        bool bold = weight >= 600 || (flags & ForceBoldFlag) != 0
            || name.Contains("Bold", StringComparison.OrdinalIgnoreCase) || name.Contains("Black", StringComparison.OrdinalIgnoreCase);
        bool italic = (flags & ItalicFlag) != 0
            || name.Contains("Italic", StringComparison.OrdinalIgnoreCase) || name.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        uint argb = 0xFF000000;
        if (FPDFText_GetFillColor(textPage, index, out var r, out var g, out var b, out var a) != 0)
            argb = (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
        string? embedded = textObject != 0 && FontOf(textObject) is { Embedded: true } font ? font.Name : null;
        return new GlyphStyle(name, Math.Round(SizeOf(textPage, index), 2), argb, bold, italic, embedded);
    }

    /// <summary>The style of the character at (x, y) in user space (within 2 points), null when
    /// no character is there.</summary>
    internal static GlyphStyle? StyleAt(nint doc, int index, double x, double y)
    {
        nint page = LoadPage(doc, index);
        if (page == 0) return null;
        try
        {
            return WithText(page, tp =>
            {
                if (tp == 0) return (GlyphStyle?)null;
                int hit = FPDFText_GetCharIndexAtPos(tp, x, y, 2, 2);
                if (hit < 0) return null;
                var objects = ObjectsOf(page);
                var owners = Owners(ReadGlyphs(tp), objects, null);
                return StyleOf(tp, hit, OwnerText(objects, owners[hit]));
            });
        }
        finally
        {
            ClosePage(page);
        }
    }

    private static nint OwnerText(List<PageObj> objects, int owner) =>
        owner >= 0 && objects[owner].Type == TextObject ? objects[owner].Handle : 0;

    /// <summary>
    /// The run of text on the line through (x, y) in user space: the characters before and after
    /// the one hit that share its baseline with no gap wider than three times its size, up to a
    /// line break. Null when no visible character is within 2 points of the point.
    /// </summary>
    internal static FoundRun? RunAt(nint page, double x, double y, Func<nint, bool>? hides) => WithText(page, tp =>
    {
        if (tp == 0) return null;
        int hit = FPDFText_GetCharIndexAtPos(tp, x, y, 2, 2);
        if (hit < 0) return null;
        var glyphs = ReadGlyphs(tp);
        var objects = ObjectsOf(page);
        var owners = Owners(glyphs, objects, null);
        var hidden = HiddenOwners(objects, hides);
        if (glyphs[hit].Generated || (owners[hit] >= 0 && hidden(owners[hit]))) return null;

        double angle = FPDFText_GetCharAngle(tp, hit);
        double size = Math.Max(1, SizeOf(tp, hit));
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        // Along: distance on the baseline; across: distance off it.
        double Along(Glyph g) => g.X * cos + g.Y * sin;
        double Across(Glyph g) => -g.X * sin + g.Y * cos;
        bool Joins(int from, int to)
        {
            var (a, b) = (glyphs[from], glyphs[to]);
            if (owners[to] >= 0 && hidden(owners[to])) return false;
            if (Math.Abs(Across(a) - Across(b)) > size * 0.35) return false;
            double gap = Math.Abs(Along(b) - Along(a));
            return gap < size * 3 + (a.Right - a.Left);
        }
        static bool Break(Glyph g) => g.Generated && g.Char is '\r' or '\n';

        int start = hit, end = hit;
        for (int k = hit - 1, real = hit; k >= 0 && !Break(glyphs[k]); k--)
        {
            if (glyphs[k].Generated) continue;
            if (!Joins(real, k)) break;
            start = real = k;
        }
        for (int k = hit + 1, real = hit; k < glyphs.Length && !Break(glyphs[k]); k++)
        {
            if (glyphs[k].Generated) continue;
            if (!Joins(real, k)) break;
            end = real = k;
        }

        var text = new System.Text.StringBuilder();
        var parts = new List<(int Start, int Length, GlyphStyle Style)>();
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        var objectSet = new SortedSet<int>();
        for (int k = start; k <= end; k++)
        {
            var g = glyphs[k];
            if (!g.Generated)
            {
                var style = StyleOf(tp, k, OwnerText(objects, owners[k]));
                if (parts.Count == 0 || parts[^1].Style != style)
                    parts.Add((text.Length, 0, style));
                if (owners[k] >= 0) objectSet.Add(objects[owners[k]].Index);
                left = Math.Min(left, g.HasBox ? g.Left : g.X);
                right = Math.Max(right, g.HasBox ? g.Right : g.X);
                if (g.HasBox)
                {
                    bottom = Math.Min(bottom, g.Bottom);
                    top = Math.Max(top, g.Top);
                }
            }
            text.Append(g.Char);
            var last = parts[^1];
            parts[^1] = (last.Start, text.Length - last.Start, last.Style);
        }
        if (top < bottom)
        {
            bottom = glyphs[start].Y;
            top = bottom + size;
        }
        var layers = objectSet.SelectMany(i => LayerNamesOf(objects.First(o => o.Index == i).Handle)).Distinct().ToList();
        return new FoundRun(text.ToString(), left, bottom, right, top, glyphs[start].X, glyphs[start].Y,
            Math.Round(angle * 180 / Math.PI, 2) % 360, objectSet.ToList(), parts, layers);
    });
    /// <summary>
    /// Where a run sat before it was taken out for rewriting: the bytes it was taken out of,
    /// whether its objects are upright (no turn, skew or mirror), its angle, the page's frame,
    /// the left edge of its first ink and its first origin in user space, and the marked-content
    /// openers (as written, e.g. "/OC /MC0 BDC") around it, for the new text to sit in.
    /// </summary>
    public readonly record struct RunPlacement(byte[] Bytes, bool Upright, double AngleDeg, PageSpace Space,
        double FirstInkX, double OriginX, double OriginY, IReadOnlyList<string> Layers);

    /// <summary>
    /// Measures the text objects <paramref name="objects"/> of one page of
    /// <paramref name="bytes"/>: the first character they draw in reading order gives the origin,
    /// ink edge and angle. Null when none of them is a text object on the page.
    /// </summary>
    internal static RunPlacement? MeasureRun(byte[] bytes, int pageIndex, IReadOnlyCollection<int> objects)
    {
        using var opened = OpenedPage.Of(bytes, pageIndex);
        if (opened == null) return null;
        nint page = opened.Page;
        var all = ObjectsOf(page);
        var mine = all.Where(o => o.Type == TextObject && objects.Contains(o.Index)).ToList();
        if (mine.Count == 0) return null;
        bool upright = mine.All(o => FPDFPageObj_GetMatrix(o.Handle, out var m) != 0
            && m.A > 0 && m.D > 0 && Math.Abs(m.B) < 1e-4 && Math.Abs(m.C) < 1e-4);
        var space = SpaceOf(page) ?? new PageSpace(0, 0, FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page), 0);
        return WithText(page, tp =>
        {
            if (tp == 0) return (RunPlacement?)null;
            var glyphs = ReadGlyphs(tp);
            var owners = Owners(glyphs, all, null);
            int first = Enumerable.Range(0, glyphs.Length)
                .FirstOrDefault(i => !glyphs[i].Generated && owners[i] >= 0 && objects.Contains(all[owners[i]].Index), -1);
            if (first < 0)
            {
                // Text PDFium reads nothing from (no usable characters): the object's own origin.
                FPDFPageObj_GetMatrix(mine[0].Handle, out var m);
                return new RunPlacement(bytes, upright, AngleOf(mine[0].Handle), space, mine[0].Left, m.E, m.F, []);
            }
            var g = glyphs[first];
            double angle = (FPDFText_GetCharAngle(tp, first) * 180 / Math.PI % 360 + 360) % 360;
            return new RunPlacement(bytes, upright, angle > 180 ? angle - 360 : angle, space,
                g.HasBox ? g.Left : g.X, g.X, g.Y, []);
        });
    }
}
