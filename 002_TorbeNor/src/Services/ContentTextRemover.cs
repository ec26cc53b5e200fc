using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Edits a page's content stream in place, operator by operator: takes text objects out,
/// repaints them, moves them into a layer, and replaces or removes painted paths and frames.
/// Only the byte ranges of the operators concerned change; everything else is written back as it
/// was read, so no other drawing is re-encoded. Objects are addressed as PDFium counts them on
/// the page (one text object per text-showing operator, one path object per painted path), and
/// an edit is refused (null) when the stream does not count the same.
/// </summary>
internal static class ContentTextRemover
{
    /// <summary>Text objects to edit on one page: their PDFium indices, and every text object of
    /// the page (<see cref="PdfiumNative.TextObjectOrigins"/>) to match the stream against.</summary>
    public sealed record PageJob(int PageIndex, IReadOnlyList<int> Indices, IReadOnlyList<PdfiumNative.TextOrigin> Origins);

    /// <summary>A path to remove: its place among the page's painted paths and the box of its
    /// points as the stream writes them.</summary>
    public readonly record struct PathTarget(int Order, float Left, float Bottom, float Right, float Top);

    /// <summary>A change to how text objects are painted; every null leaves that part as it is:
    /// fill and outline colour, outline width (points), render mode, opacity (0..1), character and
    /// word spacing (points), horizontal scale (percent) and rise (points).</summary>
    public sealed record Repaint((byte R, byte G, byte B)? Fill, (byte R, byte G, byte B)? Stroke, double? StrokeWidth,
        int? RenderMode, double? Opacity, double? CharSpacing, double? WordSpacing, double? HorizontalScale, double? Rise);

    /// <summary>How a text object is painted as its stream sets it: fill and outline colour (null
    /// in a colour space other than gray, RGB or CMYK), outline width and render mode.</summary>
    public sealed record Painted((byte R, byte G, byte B)? Fill, (byte R, byte G, byte B)? Stroke, double StrokeWidth, int RenderMode);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>One operator with its operands: name, byte range (operands included) and the
    /// operands as written.</summary>
    private sealed record Op(string Name, int Start, int End, List<string> Args);

    /// <summary>The graphics state slots an edit may change, as the operators that last set them
    /// (null: never set, the default holds).</summary>
    private sealed record Paint
    {
        public string? FillSpace, Fill, StrokeSpace, Stroke, Width, Mode, CharSpacing, WordSpacing, Scale, Rise, State;
        public double HorizontalScale = 1;
        public List<string> Marks = [];
        public Paint Copy() => this with { Marks = [.. Marks] };
    }

    /// <summary>A painted path: the operators building it, its painting operator, its points as
    /// PDFium keeps them and whether it also clips.</summary>
    private sealed record PathItem(int First, int Paint, List<(double X, double Y, int Type)> Points, bool Clips);

    /// <summary>What one pass over a page's operators finds.</summary>
    private sealed record Reading(List<Op> Ops, List<(int Op, Paint State, bool Chained)> Texts, List<PathItem> Paths);

    // ── Jobs ──

    /// <summary>Removes the page's painted paths at <paramref name="targets"/>' places, each checked
    /// against its box; a path that also clips keeps its clip. Null when the stream does not hold
    /// <paramref name="pathCount"/> painted paths or a box does not match.</summary>
    public static byte[]? RemovePaths(byte[] bytes, int pageIndex, IReadOnlyList<PathTarget> targets, int pathCount) =>
        ReplacePaths(bytes, pageIndex, targets.Select(t => (t, "")).ToList(), pathCount);

    /// <summary>Puts each target's drawing in place of the painted path at its place, as
    /// <see cref="RemovePaths"/> takes them out.</summary>
    public static byte[]? ReplacePaths(byte[] bytes, int pageIndex, IReadOnlyList<(PathTarget Target, string With)> paths, int pathCount) =>
        Edit(bytes, pageIndex, (_, read) =>
        {
            if (read.Paths.Count != pathCount) return null;
            var cuts = new List<(int Start, int End, string With)>();
            foreach (var (t, with) in paths)
            {
                if ((uint)t.Order >= (uint)read.Paths.Count) return null;
                var path = read.Paths[t.Order];
                var box = (Left: path.Points.Min(p => p.X), Bottom: path.Points.Min(p => p.Y),
                    Right: path.Points.Max(p => p.X), Top: path.Points.Max(p => p.Y));
                if (Math.Abs(box.Left - t.Left) > 0.5 || Math.Abs(box.Bottom - t.Bottom) > 0.5
                    || Math.Abs(box.Right - t.Right) > 0.5 || Math.Abs(box.Top - t.Top) > 0.5)
                    return null;
                cuts.Add(Replace(read, path, with));
            }
            return cuts;
        });

    /// <summary>The content block drawing <paramref name="frame"/> as the rectangle (l, b, r, t) in
    /// user space, in its own graphics state.</summary>
    public static string FrameBlock(TextFrame frame, double l, double b, double r, double t)
    {
        var s = new StringBuilder("q\n");
        if (frame.Fill is { } fill) s.Append(Rgb(fill.R, fill.G, fill.B)).Append(" rg\n");
        if (frame.Stroke is { } line) s.Append(Rgb(line.R, line.G, line.B)).Append(" RG ").Append(N(frame.StrokeWidth)).Append(" w\n");
        s.Append($"{N(l)} {N(b)} {N(r - l)} {N(t - b)} re ");
        s.Append(frame.Fill != null && frame.Stroke != null ? "B" : frame.Fill != null ? "f" : "S").Append("\nQ\n");
        return s.ToString();
    }

    /// <summary>Puts <paramref name="block"/> where the page's frame number
    /// <paramref name="ordinal"/> is drawn ("" removes it). Null when the stream does not hold
    /// <paramref name="count"/> frames.</summary>
    public static byte[]? ReplaceFrame(byte[] bytes, int pageIndex, int ordinal, int count, string block) =>
        Edit(bytes, pageIndex, (_, read) =>
        {
            var frames = read.Paths.Where(p => PdfiumNative.IsRectangle(p.Points)).ToList();
            if (frames.Count != count || (uint)ordinal >= (uint)count) return null;
            return [Replace(read, frames[ordinal], block)];
        });

    /// <summary>Takes the job's text objects out; the text after them on their line keeps its
    /// place. <paramref name="layers"/>: the /OC openers around the first one.</summary>
    public static byte[]? RemoveText(byte[] bytes, PageJob job, out IReadOnlyList<string> layers)
    {
        IReadOnlyList<string> found = [];
        var result = Edit(bytes, job.PageIndex, (_, read) => TextCuts(read, job, (op, k, state) =>
        {
            if (found.Count == 0) found = state.Marks.Where(m => m.StartsWith("/OC", StringComparison.Ordinal)).ToList();
            return Gone(read, job, op, k, state);
        }));
        layers = found;
        return result;
    }

    /// <summary>Repaints the job's text objects with <paramref name="look"/>; what it leaves null
    /// stays, and the state after each object is as it was.</summary>
    public static byte[]? Restyle(byte[] bytes, PageJob job, Repaint look) =>
        Edit(bytes, job.PageIndex, (page, read) =>
        {
            string? opacity = look.Opacity is { } o ? StateName(page, Math.Clamp(o, 0, 1)) : null;
            string? opaque = look.Opacity != null ? StateName(page, 1) : null;
            return TextCuts(read, job, (op, _, state) =>
            {
                var before = new StringBuilder();
                var after = new StringBuilder();
                void Set(bool change, string set, string? was, string fallback)
                {
                    if (!change) return;
                    before.Append(set).Append('\n');
                    after.Append(was ?? fallback).Append('\n');
                }
                if (look.Fill is { } fill)
                {
                    before.Append(Rgb(fill.R, fill.G, fill.B)).Append(" rg\n");
                    after.Append(state.FillSpace is { } fs ? fs + "\n" : "").Append(state.Fill ?? "0 g").Append('\n');
                }
                if (look.Stroke is { } line)
                {
                    before.Append(Rgb(line.R, line.G, line.B)).Append(" RG\n");
                    after.Append(state.StrokeSpace is { } ss ? ss + "\n" : "").Append(state.Stroke ?? "0 G").Append('\n');
                }
                Set(look.StrokeWidth != null, $"{N(look.StrokeWidth ?? 0)} w", state.Width, "1 w");
                Set(look.RenderMode != null, $"{look.RenderMode} Tr", state.Mode, "0 Tr");
                Set(look.CharSpacing != null, $"{N(look.CharSpacing ?? 0)} Tc", state.CharSpacing, "0 Tc");
                Set(look.WordSpacing != null, $"{N(look.WordSpacing ?? 0)} Tw", state.WordSpacing, "0 Tw");
                Set(look.HorizontalScale != null, $"{N(look.HorizontalScale ?? 100)} Tz", state.Scale, "100 Tz");
                Set(look.Rise != null, $"{N(look.Rise ?? 0)} Ts", state.Rise, "0 Ts");
                if (opacity != null)
                {
                    before.Append(opacity).Append(" gs\n");
                    after.Append(opaque).Append(" gs\n").Append(state.State is { } gs ? gs + "\n" : "");
                }
                return $"\n{before}{Text(op)}\n{after}";
            });
        });

    /// <summary>Moves the job's text objects into the layer whose property key
    /// <paramref name="keyFor"/> gives for the page (out of every layer when it gives null);
    /// other marks around them stay.</summary>
    public static byte[]? MoveToLayer(byte[] bytes, PageJob job, Func<PdfPage, string?> keyFor) =>
        Edit(bytes, job.PageIndex, (page, read) =>
        {
            string? key = keyFor(page);
            return TextCuts(read, job, (op, _, state) =>
            {
                // Every open mark is closed, the object drawn in its kept marks and the new layer,
                // and the marks reopened, so the stream stays balanced.
                var kept = state.Marks.Where(m => !m.StartsWith("/OC", StringComparison.Ordinal)).ToList();
                var s = new StringBuilder("\n");
                s.Append(string.Concat(Enumerable.Repeat("EMC\n", state.Marks.Count)));
                foreach (var m in kept) s.Append(m).Append('\n');
                if (key != null) s.Append("/OC ").Append(key).Append(" BDC\n");
                s.Append(Text(op)).Append('\n');
                if (key != null) s.Append("EMC\n");
                s.Append(string.Concat(Enumerable.Repeat("EMC\n", kept.Count)));
                foreach (var m in state.Marks) s.Append(m).Append('\n');
                return s.ToString();
            });
        });

    /// <summary>How the first of the job's text objects is painted; null when the stream does not
    /// match the page's text objects.</summary>
    public static Painted? ReadPaint(byte[] bytes, PageJob job)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Import);
            if ((uint)job.PageIndex >= (uint)doc.PageCount) return null;
            var read = Read(ContentOf(doc.Pages[job.PageIndex]));
            if (read.Texts.Count != job.Origins.Count) return null;
            int k = Ordinals(job).FirstOrDefault(-1);
            if (k < 0) return null;
            var state = read.Texts[k].State;
            return new Painted(ColourOf(state.Fill, state.FillSpace), ColourOf(state.Stroke, state.StrokeSpace),
                state.Width is { } w ? Num(w.Split(' ')[0]) : 1, state.Mode is { } m ? (int)Num(m.Split(' ')[0]) : 0);
        }
        catch
        {
            return null;
        }
    }

    // ── Text ──

    /// <summary>The job's text objects as positions among the stream's text-showing operators.</summary>
    private static IEnumerable<int> Ordinals(PageJob job)
    {
        var wanted = job.Indices.ToHashSet();
        for (int k = 0; k < job.Origins.Count; k++)
            if (wanted.Contains(job.Origins[k].Index)) yield return k;
    }

    private static List<(int, int, string)>? TextCuts(Reading read, PageJob job, Func<Op, int, Paint, string> with)
    {
        if (read.Texts.Count != job.Origins.Count) return null;
        var cuts = new List<(int, int, string)>();
        foreach (int k in Ordinals(job))
        {
            var (opIndex, state, _) = read.Texts[k];
            var op = read.Ops[opIndex];
            cuts.Add((op.Start, op.End, with(op, k, state)));
        }
        return cuts.Count == 0 ? null : cuts;
    }

    /// <summary>
    /// What stands for a removed text-showing operator: the line move of ' and ", and, when the
    /// next text in the same text object is shown without a new position, a TJ of no glyphs that
    /// moves the pen as far as the removed text did.
    /// </summary>
    private static string Gone(Reading read, PageJob job, Op op, int k, Paint state)
    {
        var s = new StringBuilder("\n");
        if (op.Name == "\"") s.Append(op.Args[0]).Append(" Tw ").Append(op.Args[1]).Append(" Tc ");
        if (op.Name is "'" or "\"") s.Append("T* ");
        if (k + 1 < read.Texts.Count && read.Texts[k + 1].Chained)
        {
            var (a, b) = (job.Origins[k], job.Origins[k + 1]);
            double det = a.A * a.D - a.B * a.C;
            if (Math.Abs(det) > 1e-9 && a.FontSize > 0)
            {
                // The pen's move in text space, then in thousandths of the font size as TJ takes it.
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double tx = (a.D * dx - a.C * dy) / det;
                s.Append('[').Append(N(-tx * 1000 / (a.FontSize * state.HorizontalScale))).Append("] TJ");
            }
        }
        return s.Append('\n').ToString();
    }

    private static string Text(Op op) => string.Join(' ', op.Args.Append(op.Name));

    // ── Reading the stream ──

    /// <summary>Reads page <paramref name="pageIndex"/>'s content, lets <paramref name="cuts"/> say
    /// which byte ranges become what, and writes the page back as one stream. Null when the file,
    /// the page or the cuts fail.</summary>
    private static byte[]? Edit(byte[] bytes, int pageIndex, Func<PdfPage, Reading, List<(int Start, int End, string With)>?> cuts)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(bytes, false), PdfDocumentOpenMode.Modify);
            if ((uint)pageIndex >= (uint)doc.PageCount) return null;
            var page = doc.Pages[pageIndex];
            var content = ContentOf(page);
            var edits = cuts(page, Read(content));
            if (edits == null) return null;
            var output = new MemoryStream();
            int at = 0;
            foreach (var (start, end, with) in edits.OrderBy(e => e.Start))
            {
                if (start < at) return null;
                output.Write(content, at, start - at);
                output.Write(Encoding.Latin1.GetBytes(with));
                at = end;
            }
            output.Write(content, at, content.Length - at);
            var stream = new PdfDictionary(doc);
            stream.CreateStream(output.ToArray());
            doc.Internals.AddObject(stream);
            page.Elements["/Contents"] = stream.Reference;
            using var saved = new MemoryStream();
            doc.Save(saved, false);
            return saved.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The page's content streams, decoded and joined as PDFium reads them.</summary>
    private static byte[] ContentOf(PdfPage page)
    {
        var item = page.Elements["/Contents"];
        item = item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;
        var streams = item is PdfArray array
            ? array.Elements.Select(e => (e is PdfSharp.Pdf.Advanced.PdfReference er ? er.Value : e) as PdfDictionary)
            : [item as PdfDictionary];
        var all = new MemoryStream();
        foreach (var s in streams)
        {
            if (s?.Stream == null) continue;
            all.Write(s.Stream.UnfilteredValue);
            all.WriteByte((byte)'\n');
        }
        return all.ToArray();
    }

    /// <summary>One pass over the operators: the text-showing ones PDFium makes text objects of,
    /// with the paint in force and whether they follow earlier text without a new position, and
    /// the painted paths.</summary>
    private static Reading Read(byte[] content)
    {
        var ops = Parse(content);
        var texts = new List<(int, Paint, bool)>();
        var paths = new List<PathItem>();
        var paint = new Paint();
        var saved = new Stack<Paint>();
        var points = new List<(double X, double Y, int Type)>();
        int pathFirst = -1;
        bool clips = false, shown = false;
        (double X, double Y) start = default;
        for (int i = 0; i < ops.Count; i++)
        {
            var op = ops[i];
            var a = op.Args;
            string text = Text(op);
            switch (op.Name)
            {
                case "q": saved.Push(paint.Copy()); break;
                case "Q": if (saved.Count > 0) { var marks = paint.Marks; paint = saved.Pop(); paint.Marks = marks; } break;
                case "cs": paint.FillSpace = text; paint.Fill = null; break;
                case "CS": paint.StrokeSpace = text; paint.Stroke = null; break;
                case "sc" or "scn": paint.Fill = text; break;
                case "SC" or "SCN": paint.Stroke = text; break;
                case "g" or "rg" or "k": paint.Fill = text; paint.FillSpace = null; break;
                case "G" or "RG" or "K": paint.Stroke = text; paint.StrokeSpace = null; break;
                case "w": paint.Width = text; break;
                case "Tr": paint.Mode = text; break;
                case "Tc": paint.CharSpacing = text; break;
                case "Tw": paint.WordSpacing = text; break;
                case "Tz": paint.Scale = text; paint.HorizontalScale = a.Count > 0 ? Num(a[0]) / 100 : 1; break;
                case "Ts": paint.Rise = text; break;
                case "gs": paint.State = text; break;
                case "BDC" or "BMC": paint.Marks.Add(text); break;
                case "EMC": if (paint.Marks.Count > 0) paint.Marks.RemoveAt(paint.Marks.Count - 1); break;
                case "BT": shown = false; break;
                case "Td" or "TD" or "T*" or "Tm" or "ET": shown = false; break;
                case "Tj" or "TJ" or "'" or "\"":
                    if (a.Count > 0 && HasGlyphs(a[^1]))
                    {
                        // ' and " move to the next line first, so they never follow on.
                        texts.Add((i, paint.Copy(), shown && op.Name is "Tj" or "TJ"));
                        shown = true;
                    }
                    break;
                case "m":
                    if (pathFirst < 0) pathFirst = i;
                    start = (Num(a[0]), Num(a[1]));
                    points.Add((start.X, start.Y, 2));
                    break;
                case "l":
                    if (pathFirst < 0) pathFirst = i;
                    points.Add((Num(a[0]), Num(a[1]), 0));
                    break;
                case "c" or "v" or "y":
                    if (pathFirst < 0) pathFirst = i;
                    for (int k = 0; k + 1 < a.Count; k += 2) points.Add((Num(a[k]), Num(a[k + 1]), 1));
                    break;
                case "re":
                {
                    if (pathFirst < 0) pathFirst = i;
                    double x = Num(a[0]), y = Num(a[1]), w = Num(a[2]), h = Num(a[3]);
                    start = (x, y);
                    points.AddRange([(x, y, 2), (x + w, y, 0), (x + w, y + h, 0), (x, y + h, 0), (x, y, 0)]);
                    break;
                }
                case "h":
                    if (points.Count > 0 && (points[^1].X != start.X || points[^1].Y != start.Y)) points.Add((start.X, start.Y, 0));
                    break;
                case "W" or "W*": clips = true; break;
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*" or "n":
                    if (op.Name is "s" or "b" or "b*" && points.Count > 0 && (points[^1].X != start.X || points[^1].Y != start.Y))
                        points.Add((start.X, start.Y, 0));
                    if (op.Name != "n" && points.Count > 0) paths.Add(new PathItem(pathFirst, i, [.. points], clips));
                    points.Clear();
                    pathFirst = -1;
                    clips = false;
                    break;
            }
        }
        return new Reading(ops, texts, paths);
    }

    /// <summary>The cut that puts <paramref name="with"/> where a path is built and painted, keeping
    /// its clip when it has one.</summary>
    private static (int, int, string) Replace(Reading read, PathItem path, string with)
    {
        var ops = read.Ops;
        string clip = path.Clips
            ? string.Join('\n', ops.Skip(path.First).Take(path.Paint - path.First).Select(o => Text(o))) + " n\n"
            : "";
        return (ops[path.First].Start, ops[path.Paint].End, "\n" + clip + with + "\n");
    }

    /// <summary>True when a string, or a string in a TJ array, shows at least one byte.</summary>
    private static bool HasGlyphs(string operand)
    {
        for (int i = 0; i + 1 < operand.Length; i++)
        {
            if (operand[i] == '(') return operand[i + 1] != ')' || HasGlyphs(operand[(i + 2)..]);
            if (operand[i] == '<')
            {
                int end = operand.IndexOf('>', i);
                if (end < 0) return false;
                if (operand[(i + 1)..end].Any(char.IsAsciiHexDigit)) return true;
                i = end;
            }
        }
        return false;
    }

    /// <summary>Splits content into operators with their operands and byte ranges. An inline image
    /// (BI … ID data EI) is one operator.</summary>
    private static List<Op> Parse(byte[] c)
    {
        var ops = new List<Op>();
        var args = new List<string>();
        int argsStart = -1, i = 0;
        static bool Space(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
        static bool Delim(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
            or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
        while (i < c.Length)
        {
            byte b = c[i];
            if (Space(b)) { i++; continue; }
            if (b == '%') { while (i < c.Length && c[i] != 10 && c[i] != 13) i++; continue; }
            int s = i;
            i = TokenEnd(c, i);
            string token = Encoding.Latin1.GetString(c, s, i - s);
            bool operand = b is (byte)'(' or (byte)'<' or (byte)'[' or (byte)'/' or (byte)'+' or (byte)'-' or (byte)'.'
                || char.IsAsciiDigit((char)b) || token is "true" or "false" or "null";
            if (operand)
            {
                if (argsStart < 0) argsStart = s;
                args.Add(token);
                continue;
            }
            if (token == "BI")
            {
                // The image data runs from after "ID " to an "EI" standing alone.
                int id = IndexOf(c, "ID", i, Delim, Space);
                int ei = id < 0 ? -1 : IndexOf(c, "EI", id + 3, Delim, Space);
                i = ei < 0 ? c.Length : ei + 2;
                ops.Add(new Op("BI", s, i, []));
            }
            else
            {
                ops.Add(new Op(token, argsStart < 0 ? s : argsStart, i, [.. args]));
            }
            args.Clear();
            argsStart = -1;
        }
        return ops;
    }

    /// <summary>The end of the token starting at <paramref name="i"/>.</summary>
    private static int TokenEnd(byte[] c, int i)
    {
        byte b = c[i];
        if (b == '(') return PdfDictText.StringEnd<byte>(c, i);
        if (b == '<' && i + 1 < c.Length && c[i + 1] == '<')
        {
            int depth = 0;
            for (; i + 1 < c.Length; i++)
            {
                if (c[i] == '<' && c[i + 1] == '<') { depth++; i++; }
                else if (c[i] == '>' && c[i + 1] == '>') { if (--depth == 0) return i + 2; i++; }
                else if (c[i] == '(') i = TokenEnd(c, i) - 1;
            }
            return c.Length;
        }
        if (b == '<')
        {
            int end = Array.IndexOf(c, (byte)'>', i);
            return end < 0 ? c.Length : end + 1;
        }
        if (b == '[')
        {
            for (i++; i < c.Length; i++)
            {
                if (c[i] == ']') return i + 1;
                if (c[i] is (byte)'(' or (byte)'<' or (byte)'[') i = TokenEnd(c, i) - 1;
            }
            return c.Length;
        }
        i++;
        while (i < c.Length && !(c[i] is 0 or 9 or 10 or 12 or 13 or 32) && !(c[i] is (byte)'(' or (byte)')' or (byte)'<'
            or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%'))
            i++;
        return i;
    }

    /// <summary>Where <paramref name="word"/> stands alone (spaces or delimiters around it) from
    /// <paramref name="from"/> on; -1 when it does not.</summary>
    private static int IndexOf(byte[] c, string word, int from, Func<byte, bool> delim, Func<byte, bool> space)
    {
        for (int i = Math.Max(0, from); i + word.Length <= c.Length; i++)
        {
            if (c[i] != word[0] || c[i + 1] != word[1]) continue;
            bool before = i == 0 || space(c[i - 1]);
            bool after = i + 2 == c.Length || space(c[i + 2]) || delim(c[i + 2]);
            if (before && after) return i;
        }
        return -1;
    }

    // ── Small helpers ──

    private static double Num(string s) => double.TryParse(s, NumberStyles.Float, Inv, out var v) ? v : 0;

    private static string N(double v) => Math.Round(v, 4).ToString("0.####", Inv);

    private static string Rgb(byte r, byte g, byte b) => $"{N(r / 255.0)} {N(g / 255.0)} {N(b / 255.0)}";

    /// <summary>A colour set by g, rg, k (or sc/scn in a device space) as a colour: black when
    /// never set, null in any other colour space.</summary>
    private static (byte R, byte G, byte B)? ColourOf(string? set, string? space)
    {
        if (set == null) return (0, 0, 0);
        var parts = set.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var v = parts[..^1].Select(Num).ToArray();
        string op = parts[^1];
        string? cs = space?.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        byte B(double x) => (byte)Math.Round(Math.Clamp(x, 0, 1) * 255);
        if ((op is "g" or "G" || cs is "/DeviceGray") && v.Length == 1) return (B(v[0]), B(v[0]), B(v[0]));
        if ((op is "rg" or "RG" || cs is "/DeviceRGB") && v.Length == 3) return (B(v[0]), B(v[1]), B(v[2]));
        if ((op is "k" or "K" || cs is "/DeviceCMYK") && v.Length == 4)
            return (B((1 - v[0]) * (1 - v[3])), B((1 - v[1]) * (1 - v[3])), B((1 - v[2]) * (1 - v[3])));
        return null;
    }

    /// <summary>The name of an ExtGState on the page that sets fill and stroke opacity to
    /// <paramref name="alpha"/>, added when the page has none.</summary>
    private static string StateName(PdfPage page, double alpha)
    {
        var resources = page.Elements.GetDictionary("/Resources");
        if (resources == null)
        {
            resources = new PdfDictionary(page.Owner);
            page.Elements["/Resources"] = resources;
        }
        var states = resources.Elements.GetDictionary("/ExtGState");
        if (states == null)
        {
            states = new PdfDictionary(page.Owner);
            resources.Elements["/ExtGState"] = states;
        }
        string name = "/TbnAlpha" + ((int)Math.Round(alpha * 1000)).ToString(Inv);
        if (!states.Elements.ContainsKey(name))
        {
            var gs = new PdfDictionary(page.Owner);
            gs.Elements["/Type"] = new PdfName("/ExtGState");
            gs.Elements["/ca"] = new PdfReal(alpha);
            gs.Elements["/CA"] = new PdfReal(alpha);
            states.Elements[name] = gs;
        }
        return name;
    }
}
