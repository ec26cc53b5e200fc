using System.Globalization;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace TorbeNor.Services;

/// <summary>
/// Draws the pages of a print job - one Enhanced Metafile (EMF) each, as the printer's spool file
/// holds them - into a PDF: lines, shapes and paths as PDF paths, pictures as images, and text as
/// text in the fonts the job named (those its spool file carried first), embedded through
/// <see cref="PrintedFonts"/> as subsets with a /ToUnicode map, so the printout can be searched
/// and copied. The GDI records that printing programs write are read; EMF+ comments are passed
/// over, since every dual EMF+ page carries the same drawing as GDI records too.
/// </summary>
public static class MetafilePdf
{
    private const uint EmfSignature = 0x464D4520;   // " EMF"

    /// <summary>True when the bytes start with an EMF header record (type 1 and the " EMF" signature).</summary>
    public static bool IsEmf(byte[] head)
        => head.Length >= 88 && BitConverter.ToUInt32(head, 0) == 1 && BitConverter.ToUInt32(head, 40) == EmfSignature;

    /// <summary>
    /// The pages as one PDF, each the size of its metafile's frame; <paramref name="title"/> becomes the
    /// document title, and the fonts of <paramref name="carried"/> (the spool's font records) are
    /// drawn with before installed ones. Pages that are no EMF are left out. Null when no page could be drawn.
    /// </summary>
    public static byte[]? PagesToPdf(IReadOnlyList<byte[]> pages, string? title, Action<int, int>? progress, IReadOnlyList<byte[]>? carried = null)
    {
        using var doc = new PdfDocument();
        if (!string.IsNullOrEmpty(title)) doc.Info.Title = title;
        var fonts = new PrintedFonts(doc);
        foreach (var record in carried ?? []) fonts.Carry(record);
        for (int i = 0; i < pages.Count; i++)
        {
            if (IsEmf(pages[i]))
            {
                try { new Painter(doc, fonts, pages[i]).Run(); }
                catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException) { }   // a cut-off page keeps what was drawn
            }
            progress?.Invoke(i + 1, pages.Count);
        }
        if (doc.PageCount == 0) return null;
        fonts.Finish();
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private sealed record Pen(int Style, double Width, byte R, byte G, byte B);
    private sealed record Brush(int Style, byte R, byte G, byte B);
    private sealed record LogFont(int Height, int Escapement, int Weight, bool Italic, string Face);

    /// <summary>A device context's state, copied whole by SaveDC.</summary>
    private sealed class State
    {
        public int MapMode = 1;
        public double WinOrgX, WinOrgY, WinExtX = 1, WinExtY = 1, ViewOrgX, ViewOrgY, ViewExtX = 1, ViewExtY = 1;
        public double[] World = [1, 0, 0, 1, 0, 0];
        public Pen? Pen = new(0, 0, 0, 0, 0);
        public Brush? Brush = new(0, 255, 255, 255);
        public LogFont Font = new(0, 0, 400, false, "");
        public (byte R, byte G, byte B) TextColour = (0, 0, 0), BackColour = (255, 255, 255);
        public int BackMode = 2, TextAlign, FillMode = 1;
        public double CurX, CurY, MiterLimit = 10;
        public List<string> Clip = [];
        public State Copy()
        {
            var s = (State)MemberwiseClone();
            s.World = (double[])World.Clone();
            s.Clip = [.. Clip];
            return s;
        }
    }

    /// <summary>Plays one EMF page into a new PDF page.</summary>
    private sealed class Painter
    {
        private readonly PdfDocument _doc;
        private readonly PrintedFonts _fonts;
        private readonly byte[] _b;
        private readonly StringBuilder _out = new("q\n");
        private readonly Dictionary<uint, object> _objects = new();
        private readonly Stack<State> _saved = new();
        private State _s = new();
        private PdfPage _page = null!;
        private double _pageH, _pxX, _pxY, _offX, _offY;   // device pixel → points, and the frame's corner
        private StringBuilder? _path;                      // open between BEGINPATH and ENDPATH
        private string _donePath = "";
        private int _images;

        public Painter(PdfDocument doc, PrintedFonts fonts, byte[] emf) { _doc = doc; _fonts = fonts; _b = emf; }

        public void Run()
        {
            // The header: frame in 0.01 mm at 24, device size in pixels at 72 and in millimetres at 80.
            int fl = I32(24), ft = I32(28), fr = I32(32), fb = I32(36);
            int devW = I32(72), devH = I32(76), mmW = I32(80), mmH = I32(84);
            double mmPerPxX = devW > 0 && mmW > 0 ? (double)mmW / devW : 25.4 / 96;
            double mmPerPxY = devH > 0 && mmH > 0 ? (double)mmH / devH : 25.4 / 96;
            const double PtPerMm = 72 / 25.4;
            double wPt = (fr - fl) / 100.0 * PtPerMm, hPt = (fb - ft) / 100.0 * PtPerMm;
            // A header without a frame is sized by the device it was made for.
            if (wPt <= 1 || hPt <= 1) { wPt = mmW * PtPerMm; hPt = mmH * PtPerMm; fl = ft = 0; }
            if (wPt <= 1 || hPt <= 1) { wPt = 595; hPt = 842; }
            _pxX = mmPerPxX * PtPerMm; _pxY = mmPerPxY * PtPerMm;
            _offX = fl / 100.0 * PtPerMm; _offY = ft / 100.0 * PtPerMm;
            _pageH = hPt;
            _page = _doc.AddPage();
            _page.Width = PdfSharp.Drawing.XUnit.FromPoint(wPt);
            _page.Height = PdfSharp.Drawing.XUnit.FromPoint(hPt);

            for (int o = 0; o + 8 <= _b.Length;)
            {
                int type = I32(o), size = I32(o + 4);
                if (size < 8 || o + (long)size > _b.Length) break;
                if (type == 14) break;                          // EMR_EOF
                Record(type, o, size);
                o += size;
            }
            _out.Append("Q\n");
            var content = new PdfDictionary(_doc);
            _doc.Internals.AddObject(content);
            content.CreateStream(SigningService.Deflate(Encoding.Latin1.GetBytes(_out.ToString())));
            content.Elements["/Filter"] = new PdfName("/FlateDecode");
            _page.Elements["/Contents"] = content.Reference;
        }

        private void Record(int type, int r, int size)
        {
            switch (type)
            {
                case 2: case 3: case 4: case 5: case 6: Poly(type, r, false); break;
                case 85: case 86: case 87: case 88: case 89: Poly(type - 83, r, true); break;
                case 7: case 8: PolyPoly(type == 8, r, false); break;
                case 90: case 91: PolyPoly(type == 91, r, true); break;
                case 9: _s.WinExtX = I32(r + 8); _s.WinExtY = I32(r + 12); break;
                case 10: _s.WinOrgX = I32(r + 8); _s.WinOrgY = I32(r + 12); break;
                case 11: _s.ViewExtX = I32(r + 8); _s.ViewExtY = I32(r + 12); break;
                case 12: _s.ViewOrgX = I32(r + 8); _s.ViewOrgY = I32(r + 12); break;
                case 17: _s.MapMode = I32(r + 8); break;
                case 18: _s.BackMode = I32(r + 8); break;
                case 19: _s.FillMode = I32(r + 8); break;
                case 22: _s.TextAlign = I32(r + 8); break;
                case 24: _s.TextColour = (_b[r + 8], _b[r + 9], _b[r + 10]); break;
                case 25: _s.BackColour = (_b[r + 8], _b[r + 9], _b[r + 10]); break;
                case 27: _s.CurX = I32(r + 8); _s.CurY = I32(r + 12); if (_path != null) MoveTo(_s.CurX, _s.CurY); break;
                case 54: LineTo(I32(r + 8), I32(r + 12)); break;
                case 30: Clip(RectPath(I32(r + 8), I32(r + 12), I32(r + 16), I32(r + 20)), false); break;
                case 33: _saved.Push(_s.Copy()); break;
                case 34: RestoreDc(I32(r + 8)); break;
                case 35: _s.World = Xform(r + 8); break;
                case 36: ModifyWorld(Xform(r + 8), I32(r + 32)); break;
                case 37: Select((uint)I32(r + 8)); break;
                case 40: _objects.Remove((uint)I32(r + 8)); break;
                case 38: _objects[(uint)I32(r + 8)] = new Pen(I32(r + 12), I32(r + 16), _b[r + 24], _b[r + 25], _b[r + 26]); break;
                case 95: _objects[(uint)I32(r + 8)] = new Pen(I32(r + 28), I32(r + 32), _b[r + 40], _b[r + 41], _b[r + 42]); break;
                case 39: _objects[(uint)I32(r + 8)] = new Brush(I32(r + 12), _b[r + 16], _b[r + 17], _b[r + 18]); break;
                case 93: case 94: _objects[(uint)I32(r + 8)] = new Brush(1, 0, 0, 0); break;   // pattern brushes: not drawn
                case 82: _objects[(uint)I32(r + 8)] = FontAt(r + 12); break;
                case 42: Shape(EllipsePath(I32(r + 8), I32(r + 12), I32(r + 16), I32(r + 20)), true); break;
                case 43: case 44: Shape(RectPath(I32(r + 8), I32(r + 12), I32(r + 16), I32(r + 20)), true); break;
                case 58: _s.MiterLimit = Math.Max(1, I32(r + 8)); break;
                case 59: _path = new StringBuilder(); break;
                case 60: _donePath = _path?.ToString() ?? ""; _path = null; break;
                case 61: (_path ?? new StringBuilder()).Append("h\n"); break;
                case 62: Paint(_donePath, true, false); break;
                case 63: Paint(_donePath, true, true); break;
                case 64: Paint(_donePath, false, true); break;
                case 67: if (_donePath.Length > 0) Clip(_donePath + (_s.FillMode == 1 ? "W* n\n" : "W n\n"), I32(r + 8) == 5, raw: true); break;
                case 68: _path = null; _donePath = ""; break;
                case 75: ClipRegion(r); break;
                case 76: Blt(r, I32(r + 24), I32(r + 28), I32(r + 32), I32(r + 36), I32(r + 40), I32(r + 44), I32(r + 48), I32(r + 32), I32(r + 36), 84); break;
                case 77: Blt(r, I32(r + 24), I32(r + 28), I32(r + 32), I32(r + 36), I32(r + 40), I32(r + 44), I32(r + 48), I32(r + 100), I32(r + 104), 84); break;
                case 80: Dib(r, r + 48, I32(r + 24), I32(r + 28), I32(r + 40), I32(r + 44), I32(r + 32), I32(r + 36), I32(r + 40), I32(r + 44)); break;
                case 81: if (I32(r + 68) == 0xCC0020) Dib(r, r + 48, I32(r + 24), I32(r + 28), I32(r + 72), I32(r + 76), I32(r + 32), I32(r + 36), I32(r + 40), I32(r + 44)); break;
                case 84: Text(r); break;
            }
        }

        // ── Coordinates ────────────────────────────────────────────────────────

        /// <summary>Logical point → PDF point: world transform, mapping mode, then device pixels to points with y up.</summary>
        private (double X, double Y) P(double x, double y)
        {
            var w = _s.World;
            double px = x * w[0] + y * w[2] + w[4], py = x * w[1] + y * w[3] + w[5];
            var (dx, dy) = PageToDevice(px, py);
            return Device(dx, dy);
        }

        private (double X, double Y) Device(double dx, double dy) => (dx * _pxX - _offX, _pageH - (dy * _pxY - _offY));

        private (double, double) PageToDevice(double x, double y)
        {
            double sx, sy;
            switch (_s.MapMode)
            {
                case 7: case 8:                                   // MM_ISOTROPIC, MM_ANISOTROPIC
                    sx = _s.WinExtX == 0 ? 1 : _s.ViewExtX / _s.WinExtX;
                    sy = _s.WinExtY == 0 ? 1 : _s.ViewExtY / _s.WinExtY;
                    if (_s.MapMode == 7) { double m = Math.Min(Math.Abs(sx), Math.Abs(sy)); sx = m * Math.Sign(sx); sy = m * Math.Sign(sy); }
                    break;
                case 2: case 3: case 4: case 5: case 6:           // metric and English modes: y runs up
                    double mm = _s.MapMode switch { 2 => 0.1, 3 => 0.01, 4 => 0.254, 5 => 0.0254, _ => 25.4 / 1440 };
                    sx = mm / (_pxX / (72 / 25.4)); sy = -mm / (_pxY / (72 / 25.4));
                    break;
                default: sx = sy = 1; break;                      // MM_TEXT: one unit a pixel
            }
            return ((x - _s.WinOrgX) * sx + _s.ViewOrgX, (y - _s.WinOrgY) * sy + _s.ViewOrgY);
        }

        /// <summary>How many points one logical unit spans (the square root of the whole transform's area scale).</summary>
        private double Scale()
        {
            var (x0, y0) = P(0, 0); var (x1, y1) = P(1, 0); var (x2, y2) = P(0, 1);
            return Math.Sqrt(Math.Abs((x1 - x0) * (y2 - y0) - (y1 - y0) * (x2 - x0)));
        }

        private double[] Xform(int o) => [F32(o), F32(o + 4), F32(o + 8), F32(o + 12), F32(o + 16), F32(o + 20)];

        private void ModifyWorld(double[] m, int mode)
        {
            static double[] Mul(double[] a, double[] b) =>
                [a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3], a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3],
                 a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5]];
            _s.World = mode switch { 1 => [1, 0, 0, 1, 0, 0], 2 => Mul(m, _s.World), 3 => Mul(_s.World, m), 4 => m, _ => _s.World };
        }

        private void RestoreDc(int n)
        {
            // A negative count goes back that many saves; a positive one names a save by its depth.
            int pops = n < 0 ? -n : _saved.Count - n + 1;
            State? back = null;
            for (int i = 0; i < pops && _saved.Count > 0; i++) back = _saved.Pop();
            if (back == null) return;
            bool clipChanged = !back.Clip.SequenceEqual(_s.Clip);
            _s = back;
            if (clipChanged) ApplyClip();
        }

        private void Select(uint handle)
        {
            if ((handle & 0x80000000) != 0)
            {
                switch (handle & 0xFF)
                {
                    case 0: _s.Brush = new Brush(0, 255, 255, 255); break;
                    case 1: _s.Brush = new Brush(0, 192, 192, 192); break;
                    case 2: _s.Brush = new Brush(0, 128, 128, 128); break;
                    case 3: _s.Brush = new Brush(0, 64, 64, 64); break;
                    case 4: _s.Brush = new Brush(0, 0, 0, 0); break;
                    case 5: _s.Brush = null; break;
                    case 6: _s.Pen = new Pen(0, 0, 255, 255, 255); break;
                    case 7: _s.Pen = new Pen(0, 0, 0, 0, 0); break;
                    case 8: _s.Pen = null; break;
                }
                return;
            }
            switch (_objects.GetValueOrDefault(handle))
            {
                case Pen p: _s.Pen = (p.Style & 0xF) == 5 ? null : p; break;
                case Brush b: _s.Brush = b.Style == 1 ? null : b; break;
                case LogFont f: _s.Font = f; break;
            }
        }

        private LogFont FontAt(int o)
        {
            var face = Encoding.Unicode.GetString(_b, o + 28, 64);
            int nul = face.IndexOf('\0');
            return new LogFont(I32(o), I32(o + 8), I32(o + 16), _b[o + 20] != 0, nul >= 0 ? face[..nul] : face);
        }

        // ── Paths ──────────────────────────────────────────────────────────────

        private static string N(double v) => CidFontEmbedder.Num(v);

        private void MoveTo(double x, double y) { var (px, py) = P(x, y); _path!.Append($"{N(px)} {N(py)} m\n"); }

        private void LineTo(double x, double y)
        {
            if (_path != null)
            {
                if (_path.Length == 0) MoveTo(_s.CurX, _s.CurY);
                var (px, py) = P(x, y);
                _path.Append($"{N(px)} {N(py)} l\n");
            }
            else
            {
                var (ax, ay) = P(_s.CurX, _s.CurY); var (bx, by) = P(x, y);
                Paint($"{N(ax)} {N(ay)} m\n{N(bx)} {N(by)} l\n", false, true);
            }
            _s.CurX = x; _s.CurY = y;
        }

        private List<(double X, double Y)> Points(int at, int count, bool small)
        {
            var pts = new List<(double, double)>(count);
            for (int i = 0; i < count; i++)
                pts.Add(small ? (I16(at + 4 * i), I16(at + 4 * i + 2)) : (I32(at + 8 * i), I32(at + 8 * i + 4)));
            return pts;
        }

        /// <summary>POLYBEZIER(2), POLYGON(3), POLYLINE(4), POLYBEZIERTO(5), POLYLINETO(6), in 16- or 32-bit points.</summary>
        private void Poly(int kind, int r, bool small)
        {
            int n = I32(r + 24);
            var pts = Points(r + 28, n, small);
            if (pts.Count == 0) return;
            bool to = kind is 5 or 6, bezier = kind is 2 or 5;
            var sb = new StringBuilder();
            int i = 0;
            if (to) { var (x, y) = P(_s.CurX, _s.CurY); sb.Append($"{N(x)} {N(y)} m\n"); }
            else { var (x, y) = P(pts[0].X, pts[0].Y); sb.Append($"{N(x)} {N(y)} m\n"); i = 1; }
            if (bezier)
                for (; i + 2 < pts.Count; i += 3)
                {
                    var (ax, ay) = P(pts[i].X, pts[i].Y); var (bx, by) = P(pts[i + 1].X, pts[i + 1].Y); var (cx, cy) = P(pts[i + 2].X, pts[i + 2].Y);
                    sb.Append($"{N(ax)} {N(ay)} {N(bx)} {N(by)} {N(cx)} {N(cy)} c\n");
                }
            else
                for (; i < pts.Count; i++) { var (x, y) = P(pts[i].X, pts[i].Y); sb.Append($"{N(x)} {N(y)} l\n"); }
            if (kind == 3) sb.Append("h\n");
            if (to) { _s.CurX = pts[^1].X; _s.CurY = pts[^1].Y; }
            if (_path != null)
            {
                // Inside a path bracket a "to" record continues the figure; the others start a new one.
                string s = sb.ToString();
                _path.Append(to && _path.Length > 0 ? s[(s.IndexOf('\n') + 1)..] : s);
            }
            else Shape(sb.ToString(), kind == 3);
        }

        private void PolyPoly(bool polygon, int r, bool small)
        {
            int polys = I32(r + 24), at = r + 32 + 4 * polys;
            var sb = new StringBuilder();
            for (int k = 0; k < polys; k++)
            {
                int n = I32(r + 32 + 4 * k);
                var pts = Points(at, n, small);
                at += n * (small ? 4 : 8);
                for (int i = 0; i < pts.Count; i++) { var (x, y) = P(pts[i].X, pts[i].Y); sb.Append($"{N(x)} {N(y)} {(i == 0 ? "m" : "l")}\n"); }
                if (polygon) sb.Append("h\n");
            }
            if (_path != null) _path.Append(sb);
            else Shape(sb.ToString(), polygon);
        }

        private string RectPath(double l, double t, double r, double b)
        {
            var (x0, y0) = P(l, t); var (x1, y1) = P(r, t); var (x2, y2) = P(r, b); var (x3, y3) = P(l, b);
            return $"{N(x0)} {N(y0)} m\n{N(x1)} {N(y1)} l\n{N(x2)} {N(y2)} l\n{N(x3)} {N(y3)} l\nh\n";
        }

        private string EllipsePath(double l, double t, double r, double b)
        {
            double cx = (l + r) / 2, cy = (t + b) / 2, rx = (r - l) / 2, ry = (b - t) / 2, k = 0.5523;
            var sb = new StringBuilder();
            (double, double)[] pts =
            [
                (cx + rx, cy), (cx + rx, cy + k * ry), (cx + k * rx, cy + ry), (cx, cy + ry), (cx - k * rx, cy + ry), (cx - rx, cy + k * ry),
                (cx - rx, cy), (cx - rx, cy - k * ry), (cx - k * rx, cy - ry), (cx, cy - ry), (cx + k * rx, cy - ry), (cx + rx, cy - k * ry), (cx + rx, cy),
            ];
            var (sx, sy) = P(pts[0].Item1, pts[0].Item2);
            sb.Append($"{N(sx)} {N(sy)} m\n");
            for (int i = 1; i + 2 < pts.Length; i += 3)
            {
                var (ax, ay) = P(pts[i].Item1, pts[i].Item2); var (bx, by) = P(pts[i + 1].Item1, pts[i + 1].Item2); var (ex, ey) = P(pts[i + 2].Item1, pts[i + 2].Item2);
                sb.Append($"{N(ax)} {N(ay)} {N(bx)} {N(by)} {N(ex)} {N(ey)} c\n");
            }
            return sb.Append("h\n").ToString();
        }

        /// <summary>A closed shape is filled with the brush and outlined with the pen; an open one only outlined.</summary>
        private void Shape(string path, bool closed)
        {
            if (_path != null) { _path.Append(path); return; }
            Paint(path, closed, true);
        }

        private void Paint(string path, bool fill, bool stroke)
        {
            if (path.Length == 0) return;
            fill &= _s.Brush != null;
            stroke &= _s.Pen != null;
            if (!fill && !stroke) return;
            if (fill) _out.Append($"{N(_s.Brush!.R / 255.0)} {N(_s.Brush.G / 255.0)} {N(_s.Brush.B / 255.0)} rg\n");
            if (stroke)
            {
                var p = _s.Pen!;
                // A cosmetic pen (or width 0) is one device pixel: the thinnest line a PDF can draw.
                bool geometric = (p.Style & 0x10000) != 0 || p.Width > 1;
                double w = geometric ? p.Width * Scale() : 0;
                int cap = (p.Style & 0xF00) switch { 0x100 => 2, 0x200 => 0, _ => 1 };
                int join = (p.Style & 0xF000) switch { 0x1000 => 2, 0x2000 => 0, _ => 1 };
                _out.Append($"{N(p.R / 255.0)} {N(p.G / 255.0)} {N(p.B / 255.0)} RG {N(w)} w {cap} J {join} j {N(_s.MiterLimit)} M\n");
            }
            bool even = _s.FillMode == 1;
            _out.Append(path).Append(fill && stroke ? (even ? "B*\n" : "B\n") : fill ? (even ? "f*\n" : "f\n") : "S\n");
        }

        // ── Clipping ───────────────────────────────────────────────────────────

        /// <summary>Adds a clip (intersected with what stands), or replaces the clip when <paramref name="replace"/> is set.</summary>
        private void Clip(string path, bool replace, bool raw = false)
        {
            if (replace) _s.Clip.Clear();
            _s.Clip.Add(raw ? path : path + "W n\n");
            ApplyClip();
        }

        /// <summary>PDF clips only shrink, so a changed clip restores the unclipped state and sets every part again.</summary>
        private void ApplyClip()
        {
            _out.Append("Q\nq\n");
            foreach (var c in _s.Clip) _out.Append(c);
        }

        /// <summary>EXTSELECTCLIPRGN: a region of device rectangles, or none (with RGN_COPY) to clear the clip.</summary>
        private void ClipRegion(int r)
        {
            int cb = I32(r + 8), mode = I32(r + 12);
            if (cb < 32) { if (mode == 5) { _s.Clip.Clear(); ApplyClip(); } return; }
            int count = I32(r + 16 + 8);
            var sb = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                int o = r + 16 + 32 + 16 * i;
                var (x0, y0) = Device(I32(o), I32(o + 4)); var (x1, y1) = Device(I32(o + 8), I32(o + 12));
                sb.Append($"{N(Math.Min(x0, x1))} {N(Math.Min(y0, y1))} {N(Math.Abs(x1 - x0))} {N(Math.Abs(y1 - y0))} re\n");
            }
            Clip(sb.ToString(), mode != 1);
        }

        // ── Pictures ───────────────────────────────────────────────────────────

        /// <summary>BITBLT and STRETCHBLT: a bitmap copied in, or (with no bitmap) the rectangle painted by the raster operation.</summary>
        private void Blt(int r, int x, int y, int cx, int cy, int rop, int xs, int ys, int cxs, int cys, int bmiAt)
        {
            if (I32(r + bmiAt + 4) == 0)
            {
                var fill = rop switch
                {
                    0xF00021 => _s.Brush,                              // PATCOPY
                    0xFF0062 => new Brush(0, 255, 255, 255),           // WHITENESS
                    0x000042 => new Brush(0, 0, 0, 0),                 // BLACKNESS
                    _ => null,
                };
                if (fill == null) return;
                var keep = (_s.Brush, _s.Pen);
                _s.Brush = fill; _s.Pen = null;
                Paint(RectPath(x, y, x + cx, y + cy), true, false);
                (_s.Brush, _s.Pen) = keep;
                return;
            }
            if (rop == 0xCC0020) Dib(r, r + bmiAt, x, y, cx, cy, xs, ys, cxs, cys);
        }

        /// <summary>
        /// Draws a device-independent bitmap (its header and bits named at <paramref name="at"/>, as offsets
        /// from the record's start <paramref name="r"/>) into the
        /// logical rectangle, taking the source rectangle out of it. 1-, 4-, 8-, 16-, 24- and 32-bit pictures and JPEGs are read.
        /// </summary>
        private void Dib(int r, int at, int x, int y, int cx, int cy, int xs, int ys, int cxs, int cys)
        {
            int bmi = r + I32(at), bits = r + I32(at + 8), bitsLen = I32(at + 12);
            if (I32(at + 4) < 40 || bits + bitsLen > _b.Length) return;
            int w = I32(bmi + 4), h0 = I32(bmi + 8), bpp = U16(bmi + 14), comp = I32(bmi + 16), used = I32(bmi + 32);
            int h = Math.Abs(h0);
            if (w <= 0 || h <= 0) return;
            var img = new PdfDictionary(_doc);
            _doc.Internals.AddObject(img);
            img.Elements["/Type"] = new PdfName("/XObject");
            img.Elements["/Subtype"] = new PdfName("/Image");
            img.Elements["/Width"] = new PdfInteger(w);
            img.Elements["/Height"] = new PdfInteger(h);
            img.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
            img.Elements["/BitsPerComponent"] = new PdfInteger(8);
            if (comp == 4)                                         // BI_JPEG: the bits are a JPEG file
            {
                img.CreateStream(_b.AsSpan(bits, bitsLen).ToArray());
                img.Elements["/Filter"] = new PdfName("/DCTDecode");
                xs = ys = 0; cxs = w; cys = h;
            }
            else
            {
                if (comp is not (0 or 3) || bpp is not (1 or 4 or 8 or 16 or 24 or 32)) return;
                int pal = bmi + I32(bmi);
                if (comp == 3 && I32(bmi) == 40) pal += 12;          // BI_BITFIELDS masks follow a 40-byte header
                int stride = (w * bpp + 31) / 32 * 4;
                var rgb = new byte[w * h * 3];
                for (int row = 0; row < h; row++)
                {
                    // A positive height stores the bottom row first.
                    int src = bits + (h0 > 0 ? h - 1 - row : row) * stride;
                    if (src + stride > _b.Length) break;
                    for (int col = 0; col < w; col++)
                    {
                        byte red, green, blue;
                        switch (bpp)
                        {
                            case 24: blue = _b[src + 3 * col]; green = _b[src + 3 * col + 1]; red = _b[src + 3 * col + 2]; break;
                            case 32: blue = _b[src + 4 * col]; green = _b[src + 4 * col + 1]; red = _b[src + 4 * col + 2]; break;
                            case 16:
                                int v = U16(src + 2 * col);
                                red = (byte)((v >> 10 & 31) * 255 / 31); green = (byte)((v >> 5 & 31) * 255 / 31); blue = (byte)((v & 31) * 255 / 31);
                                break;
                            default:
                                int perByte = 8 / bpp, b = _b[src + col / perByte];
                                int ix = b >> (8 - bpp * (col % perByte + 1)) & ((1 << bpp) - 1);
                                if (used > 0 && ix >= used) ix = 0;
                                int pe = pal + 4 * ix;
                                blue = _b[pe]; green = _b[pe + 1]; red = _b[pe + 2];
                                break;
                        }
                        int d = 3 * (row * w + col);
                        rgb[d] = red; rgb[d + 1] = green; rgb[d + 2] = blue;
                    }
                }
                img.CreateStream(SigningService.Deflate(rgb));
                img.Elements["/Filter"] = new PdfName("/FlateDecode");
            }
            var xo = _page.Resources.Elements.GetDictionary("/XObject");
            if (xo == null) _page.Resources.Elements["/XObject"] = xo = new PdfDictionary(_doc);
            string name = "/Im" + (++_images);
            xo.Elements[name] = img.Reference;
            // The source rectangle stretched over the destination: scale the whole picture so the part lands in place.
            if (cxs <= 0) cxs = w;
            if (cys <= 0) cys = h;
            double kx = (double)cx / cxs, ky = (double)cy / cys;
            double left = x - xs * kx, top = y - ys * ky, right = left + w * kx, bottom = top + h * ky;
            var (tlx, tly) = P(left, top); var (trx, try_) = P(right, top); var (blx, bly) = P(left, bottom);
            _out.Append("q\n");
            _out.Append(RectPath(x, y, x + cx, y + cy)).Append("W n\n");
            _out.Append($"{N(trx - tlx)} {N(try_ - tly)} {N(tlx - blx)} {N(tly - bly)} {N(blx)} {N(bly)} cm {name} Do\nQ\n");
        }

        // ── Text ───────────────────────────────────────────────────────────────

        /// <summary>
        /// EXTTEXTOUTW: a string (or, with ETO_GLYPH_INDEX, the glyphs a program already shaped) at a
        /// reference point, each character advanced by the record's spacing array when it has one.
        /// Unicode text is shaped here, so Thai marks sit where the font puts them.
        /// </summary>
        private void Text(int r)
        {
            int x = I32(r + 36), y = I32(r + 40), n = I32(r + 44), offStr = I32(r + 48), opts = I32(r + 52), offDx = I32(r + 72);
            if (n <= 0 || r + offStr + 2 * n > _b.Length) return;
            bool glyphIndex = (opts & 0x10) != 0, pdy = (opts & 0x2000) != 0;
            if ((opts & 0x2) != 0)                                  // ETO_OPAQUE: the box first, in the background colour
            {
                var keep = (_s.Brush, _s.Pen);
                _s.Brush = new Brush(0, _s.BackColour.R, _s.BackColour.G, _s.BackColour.B); _s.Pen = null;
                Paint(RectPath(I32(r + 56), I32(r + 60), I32(r + 64), I32(r + 68)), true, false);
                (_s.Brush, _s.Pen) = keep;
            }
            string text = Encoding.Unicode.GetString(_b, r + offStr, 2 * n);
            if (text.Trim().Length == 0) return;
            var lf = _s.Font;
            bool bold = lf.Weight >= 600;
            var font = Face(lf.Face, bold, lf.Italic);
            // A family the machine lacks, or letters the named face cannot draw (Thai in a Latin face), are written in the program's Thai face.
            if (!glyphIndex && (font == null || ThaiShaper.Shape(font.Face.Data, text) is { } trial && trial.Glyphs.Any(g => g.GlyphId == 0)))
                font = ThaiFace(bold) ?? font;
            if (font == null) return;
            var face = font.Face;

            // Spacing, in logical units: one advance a character (two, x and y, with ETO_PDY).
            double[]? dx = null, dy = null;
            if (offDx > 0 && r + offDx + 4 * n * (pdy ? 2 : 1) <= _b.Length)
            {
                dx = new double[n]; dy = new double[n];
                for (int i = 0; i < n; i++)
                {
                    dx[i] = I32(r + offDx + 4 * i * (pdy ? 2 : 1));
                    if (pdy) dy[i] = I32(r + offDx + 8 * i + 4);
                }
            }

            double em = lf.Height < 0 ? -lf.Height : lf.Height > 0 ? lf.Height * face.UnitsPerEm / CellHeight(face) : 12;
            double s = Scale(), size = em * s;
            if (size <= 0) return;

            // Glyphs with their pen positions in font units along the baseline, and what each reads as.
            var placed = new List<(int Gid, double X, double Y)>();
            if (glyphIndex)
            {
                double pen = 0, rise = 0;
                for (int i = 0; i < n; i++)
                {
                    int gid = text[i];
                    placed.Add((gid, pen, rise));
                    pen += dx != null ? dx[i] * face.UnitsPerEm / em : gid < face.Glyphs ? face.Metric(gid).Advance : 0;
                    if (dy != null) rise -= dy[i] * face.UnitsPerEm / em;
                }
            }
            else
            {
                if (ThaiShaper.Shape(face.Data, text) is not { } shaped) return;
                // Each cluster starts where the spacing array puts its first character; within it the shaper's advances hold.
                var starts = new double[n + 1];
                for (int i = 0; i < n; i++) starts[i + 1] = starts[i] + (dx != null ? dx[i] * face.UnitsPerEm / em : 0);
                double pen = 0;
                int cluster = -1;
                foreach (var g in shaped.Glyphs)
                {
                    if (dx != null && g.Cluster != cluster) { pen = starts[Math.Min(g.Cluster, n)]; cluster = g.Cluster; }
                    placed.Add((g.GlyphId, pen + g.XOffset, g.YOffset));
                    pen += g.XAdvance;
                }
            }
            if (placed.Count == 0) return;
            font.Used.UnionWith(placed.Select(p => p.Gid).Where(g => g < face.Glyphs));
            double width = dx != null ? dx.Sum() * face.UnitsPerEm / em
                : placed[^1].X + (placed[^1].Gid < face.Glyphs ? face.Metric(placed[^1].Gid).Advance : 0);

            // The baseline's direction and "up", in PDF space, from the escapement (tenths of a degree, anticlockwise).
            double turn = lf.Escapement / 10.0 * Math.PI / 180;
            var (ox, oy) = (_s.TextAlign & 1) != 0 ? P(_s.CurX, _s.CurY) : P(x, y);
            double ux = Math.Cos(turn), uy = Math.Sin(turn), vx = -uy, vy = ux;
            double k = size / face.UnitsPerEm;
            var (ascent, descent) = Ascent(face);
            switch (_s.TextAlign & 24)
            {
                case 0: ox -= vx * ascent * k; oy -= vy * ascent * k; break;         // TA_TOP
                case 8: ox += vx * descent * k; oy += vy * descent * k; break;       // TA_BOTTOM
            }
            switch (_s.TextAlign & 6)
            {
                case 2: ox -= ux * width * k; oy -= uy * width * k; break;           // TA_RIGHT
                case 6: ox -= ux * width * k / 2; oy -= uy * width * k / 2; break;   // TA_CENTER
            }
            if ((_s.TextAlign & 1) != 0) { _s.CurX += width * k / s; }

            var xo = _page.Resources.Elements.GetDictionary("/Font");
            if (xo == null) _page.Resources.Elements["/Font"] = xo = new PdfDictionary(_doc);
            string name = "/" + font.Res;
            xo.Elements[name] = font.Type0.Reference;
            if (!glyphIndex)
            {
                _out.Append("/Span << /ActualText <FEFF");
                foreach (char c in PrintedFonts.Readable(text)) _out.Append(((int)c).ToString("X4"));
                _out.Append("> >> BDC\n");
            }
            var (tr, tg, tb) = _s.TextColour;
            _out.Append($"{N(tr / 255.0)} {N(tg / 255.0)} {N(tb / 255.0)} rg\nBT {name} {N(size)} Tf\n");
            foreach (var (gid, gx, gy) in placed)
            {
                double px = ox + (ux * gx + vx * gy) * k, py = oy + (uy * gx + vy * gy) * k;
                _out.Append($"{N(ux)} {N(uy)} {N(vx)} {N(vy)} {N(px)} {N(py)} Tm <{gid:X4}> Tj\n");
            }
            _out.Append(glyphIndex ? "ET\n" : "ET\nEMC\n");
        }

        /// <summary>The face the job asks for - one its spool file carried, else an installed one - nearest in weight and slant.</summary>
        private PrintedFonts.Embedded? Face(string family, bool bold, bool italic)
            => (_fonts.Carried(family, bold, italic) ?? PdfFontSetup.FontUri(family, bold, italic)) is { } file ? _fonts.For(file) : null;

        /// <summary>The Thai face the program writes with: Sarabun (shipped beside it), else the first Thai-capable face installed.</summary>
        private PrintedFonts.Embedded? ThaiFace(bool bold)
            => new[] { "Sarabun" }.Concat(PdfFontSetup.ThaiFallbacks).Select(f => Face(f, bold, false))
                .FirstOrDefault(e => e != null && e.Face.Map.ContainsKey('\u0E01'));

        /// <summary>The Windows cell height (usWinAscent + usWinDescent, else the hhea values) that a positive LOGFONT height names.</summary>
        private static double CellHeight(SubsetFont.Face face)
        {
            var (a, d) = Ascent(face);
            return Math.Max(1, a + d);
        }

        private static (int Ascent, int Descent) Ascent(SubsetFont.Face face)
        {
            if (face.Table("OS/2") is { Length: >= 78 } os2)
                return (os2[74] << 8 | os2[75], os2[76] << 8 | os2[77]);
            var hhea = face.Table("hhea")!;
            return ((short)(hhea[4] << 8 | hhea[5]), -(short)(hhea[6] << 8 | hhea[7]));
        }

        private int I32(int o) => BitConverter.ToInt32(_b, o);
        private int I16(int o) => BitConverter.ToInt16(_b, o);
        private int U16(int o) => BitConverter.ToUInt16(_b, o);
        private float F32(int o) => BitConverter.ToSingle(_b, o);
    }
}
