using System.IO;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace TorbeNor.Services;

/// <summary>
/// Local OCR using PaddleOCR's ONNX models: one detector finds the lines; a
/// recogniser for the language the document is written in reads each one.
/// Models are downloaded once, checked against their known size and sha256,
/// and kept on disk.
/// </summary>
public static class PaddleOcrService
{
    public sealed record ModelFile(string Name, string Sha256, long Bytes);

    /// <summary>Where the models are downloaded from.</summary>
    public const string DownloadBase = "https://dl.torbenor.example/models/ppocr/";

    const float Thresh = 0.3f;
    const float BoxThresh = 0.3f;
    const float UnclipRatio = 1.6f;
    const int MaxSide = 2000;
    const int MinSideLen = 736;
    const int MaxCandidates = 1000;
    const int RecHeight = 48;
    const int RecMinWidth = 320;
    internal const double MaxAspect = 9;
    const double MinLinePt = 5;
    const float Garbage = 0.25f;
    public const float Strong = 0.9f;
    public const float TryMoreBelow = 0.8f;
    public const float NativeEnough = 0.25f;
    public const int SampleLines = 8;
    public const float SureEnough = 0.6f;
    const int TileAbove = 4000;
    const int TileSide = 1000;
    const int TileOverlap = 250;
    public const float AskTyphoonBelow = 0.85f;

    public static readonly ModelFile Detector = new(
        "PP-OCRv6_det_small.onnx",
        "090f04abcd9d9a7498bc4ebf677e4cb9bdce1fe4197ddb7e529f1ef44e1ff94f",
        9_929_594);

    /// <summary>One per writing system PaddleOCR publishes a mobile recogniser for.</summary>
    public static readonly IReadOnlyDictionary<string, ModelFile> Recognisers = new Dictionary<string, ModelFile>
    {
        ["th"]         = new("th_PP-OCRv5_rec_mobile.onnx",         "de541dd83161c241ff426f7ecfd602a0ba77d686cf3ab9a6c255ea82fd08006e", 7_915_294),
        ["ch"]         = new("ch_PP-OCRv5_rec_mobile.onnx",         "5825fc7ebf84ae7a412be049820b4d86d77620f204a041697b0494669b1742c5", 16_631_306),
        ["japan"]      = new("japan_PP-OCRv4_rec_mobile.onnx",      "e1075a67dba758ecfc7ebc78a10ae61c95ac8fb66a9c86fab5541e33f085cb7a", 9_753_335),
        ["korean"]     = new("korean_PP-OCRv5_rec_mobile.onnx",     "cd6e2ea50f6943ca7271eb8c56a877a5a90720b7047fe9c41a2e541a25773c9b", 13_488_748),
        ["latin"]      = new("latin_PP-OCRv5_rec_mobile.onnx",      "b20bd37c168a570f583afbc8cd7925603890efbcdc000a59e22c269d160b5f5a", 7_904_513),
        ["cyrillic"]   = new("cyrillic_PP-OCRv5_rec_mobile.onnx",   "90f761b4bfcce0c8c561c0cb5c887b0971d3ec01c32164bdf7374a35b0982711", 8_074_092),
        ["arabic"]     = new("arabic_PP-OCRv5_rec_mobile.onnx",     "c1192e632d0baa9146ae5b756a0e635e3dc63c1733737ebfd1629e87144e9295", 8_023_828),
        ["devanagari"] = new("devanagari_PP-OCRv5_rec_mobile.onnx", "d6f0a906580e3fa6b324a318718f1f31f268b6ea8ef985f91c2012a37f52c91e", 7_940_361),
        ["el"]         = new("el_PP-OCRv5_rec_mobile.onnx",         "b4368bccd557123c702b7549fee6cd1e94b581337d1c9b65310f109131542b7f", 7_832_350),
        ["ta"]         = new("ta_PP-OCRv5_rec_mobile.onnx",         "a42448808b7dea87597336f12438935f40353f1949e8360acd9e06b4da21bfe1", 7_909_926),
        ["te"]         = new("te_PP-OCRv5_rec_mobile.onnx",         "a3690451b50028a09a3316a1274f7c05728151ea3f8fd392696397a7fefcbd92", 7_923_102),
        ["ka"]         = new("ka_PP-OCRv4_rec_mobile.onnx",         "9c1e186ea1d13cf6c853e57b42d382c3961fdd6acc2409e0d0dc44defc9f152b", 7_681_381),
    };

    /// <summary>The recognisers downloaded by default.</summary>
    public static readonly string[] Trio = { "th", "ch", "latin" };

    /// <summary>The order further recognisers are tried in when the first ones read a page poorly.</summary>
    public static readonly string[] MoreOrder = { "korean", "cyrillic", "arabic", "devanagari", "el", "japan", "ta", "te", "ka" };

    /// <summary>Downloaded once, kept.</summary>
    static readonly string ModelDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torbeNor", "ppocr");

    /// <summary>The size of the detector and the default recognisers.</summary>
    public static long DownloadBytes => Detector.Bytes
        + Trio.Sum(c => Recognisers[c].Bytes);

    static string PathOf(ModelFile m) => Path.Combine(ModelDir, m.Name);
    static bool Have(ModelFile m) => File.Exists(PathOf(m)) && new FileInfo(PathOf(m)).Length == m.Bytes;

    public static bool IsAvailable => Have(Detector) && Have(Recognisers["th"]);

    public static bool IsAvailableFor(string recogniser) =>
        Have(Detector) && Recognisers.TryGetValue(recogniser, out var m) && Have(m);

    /// <summary>Which recognisers are on disk.</summary>
    public static IEnumerable<string> Installed =>
        Recognisers.Where(kv => Have(kv.Value)).Select(kv => kv.Key);

    public static async Task DownloadAsync(IEnumerable<string> recognisers,
        Action<long, long>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(ModelDir);
        var files = new List<ModelFile> { Detector };
        files.AddRange(recognisers.Distinct().Select(c => Recognisers[c]));
        long done = 0, total = files.Sum(f => f.Bytes);
        foreach (var f in files)
        {
            if (Have(f)) { done += f.Bytes; progress?.Invoke(done, total); continue; }
            await Downloads.FetchAsync(DownloadBase + f.Name, PathOf(f), f.Sha256,
                n => { done += n; progress?.Invoke(done, total); }, ct, 1);
        }
    }

    public static Task DownloadAsync(Action<long, long>? progress = null, CancellationToken ct = default)
        => DownloadAsync(Trio, progress, ct);

    static InferenceSession? _det;
    static readonly Dictionary<string, (InferenceSession S, string[] Chars)> _recs = new();
    static readonly object Gate = new();
    static readonly SessionOptions Opt = new()
    {
        GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
    };

    /// <summary>Loaded the first time it is needed, once.</summary>
    static InferenceSession DetSession()
    {
        lock (Gate) return _det ??= new InferenceSession(PathOf(Detector), Opt);
    }

    /// <summary>A recogniser and the characters it reads, remembered.</summary>
    static (InferenceSession S, string[] Chars) RecSession(string code)
    {
        lock (Gate)
        {
            if (_recs.TryGetValue(code, out var hit)) return hit;
            var s = new InferenceSession(PathOf(Recognisers[code]), Opt);
            // PaddleOCR writes the characters as a newline-joined list in the ONNX metadata.
            var text = s.ModelMetadata.CustomMetadataMap.TryGetValue("character", out var c) ? c : "";
            return _recs[code] = (s, Alphabet(text));
        }
    }

    /// <summary>A model's own list of characters, with the CTC blank at 0 and a
    /// space appended at the end. A trailing newline in the list does not add
    /// an empty entry.</summary>
    internal static string[] Alphabet(string metadata)
    {
        var chars = metadata.Replace("\r", "").Split('\n').ToList();
        if (chars.Count > 0 && chars[^1].Length == 0) chars.RemoveAt(chars.Count - 1);
        var list = new List<string> { "" };
        list.AddRange(chars);
        list.Add(" ");
        return list.ToArray();
    }

    /// <summary>The text line boxes on an image, in reading order, in the image's own pixels.</summary>
    internal static List<Rect2d> Detect(Mat bgr)
    {
        var det = DetSession();
        int width = bgr.Width, height = bgr.Height;
        double resize = 1.0;
        // The long side is first capped at MaxSide. Example: a 2480 by 3508 page scales by
        // 2000/3508, to about 1414 by 2000.
        if (Math.Max(width, height) > MaxSide)
            resize = (double)MaxSide / Math.Max(width, height);
        double resizedW = width * resize, resizedH = height * resize;
        if (Math.Min(resizedW, resizedH) < MinSideLen)
        {
            // The short side is then raised to MinSideLen so small text is not shrunk away. This
            // may push the long side back above MaxSide.
            double small = (double)MinSideLen / Math.Min(resizedW, resizedH);
            resizedW *= small;
            resizedH *= small;
        }
        // Rounded to the nearest multiple of 32, at least 32, so the detector gets the side
        // lengths it accepts. Example: 1000 by 1414 scales to 736 by about 1041, which rounds to
        // 736 by 1024.
        int outW = Math.Max(32, (int)(Math.Round(resizedW / 32.0, MidpointRounding.ToEven) * 32.0));
        int outH = Math.Max(32, (int)(Math.Round(resizedH / 32.0, MidpointRounding.ToEven) * 32.0));

        using var resized = new Mat();
        Cv2.Resize(bgr, resized, new OpenCvSharp.Size(outW, outH));
        var input = new DenseTensor<float>(new[] { 1, 3, outH, outW });
        Normalise(resized, input, 0);
        using var results = det.Run(new[] { NamedOnnxValue.CreateFromTensor("x", input) });
        var map = results.First().AsTensor<float>();
        using var probability = new Mat(outH, outW, MatType.CV_32FC1);
        for (int y = 0; y < outH; y++)
            for (int x = 0; x < outW; x++)
                probability.Set(y, x, map[0, 0, y, x]);
        // The scale factors map map pixels back to the original image. They use the rounded size,
        // so the small stretch from rounding is undone too.
        return BoxesFrom(probability, (double)width / outW, (double)height / outH);
    }

    /// <summary>The boxes on a probability map, scaled back to the page and sorted into reading order.</summary>
    internal static List<Rect2d> BoxesFrom(Mat map, double scaleX, double scaleY)
    {
        int outW = map.Width, outH = map.Height;
        using var fast = new Mat();
        Cv2.Threshold(map, fast, Thresh, 255.0, ThresholdTypes.Binary);
        // FindContours needs an 8-bit binary image. The threshold writes 255 in float, and the
        // conversion keeps it as 255.
        fast.ConvertTo(fast, MatType.CV_8UC1);
        using var dilation = Mat.Ones(2, 2, MatType.CV_8UC1);
        // The 2 by 2 dilation joins pixels that are one gap apart, so a broken line gives one
        // contour.
        Cv2.Dilate(fast, fast, dilation);
        Cv2.FindContours(fast, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

        var boxes = new List<(Rect2d Box, double Y, double X)>();
        // At most MaxCandidates contours are looked at, in the order FindContours gives them.
        foreach (var contour in contours.Take(MaxCandidates))
        {
            var minimum = Cv2.MinAreaRect(contour);
            // Boxes under 3 map pixels on their short side are too thin to hold text.
            if (Math.Min(minimum.Size.Width, minimum.Size.Height) < 3f) continue;
            // The mean probability inside the rotated box must reach BoxThresh. A box whose pixels
            // only just pass Thresh at its edges is dropped here.
            if (MeanInside(map, minimum.Points()) < BoxThresh) continue;

            double area = minimum.Size.Width * minimum.Size.Height;
            double perimeter = 2f * (minimum.Size.Width + minimum.Size.Height);
            if (perimeter <= 0) continue;
            // The box is grown by its area times UnclipRatio over its perimeter, on every side.
            // Example: a 100 by 10 box gives 1000 × 1.6 / 220, about 7.3, so it becomes about
            // 114.5 by 24.5.
            double distance = area * UnclipRatio / perimeter;
            var grown = new RotatedRect(minimum.Center, new Size2f(
                minimum.Size.Width + 2 * distance,
                minimum.Size.Height + 2 * distance), minimum.Angle);
            if (Math.Min(grown.Size.Width, grown.Size.Height) < 5f) continue;

            var quad = grown.Points();
            // The axis-aligned bounds of the grown, rotated box are clamped to the page. Growing
            // can push them past the edges.
            double left = Math.Clamp(quad.Min(p => p.X) * scaleX, 0, outW * scaleX);
            double right = Math.Clamp(quad.Max(p => p.X) * scaleX, 0, outW * scaleX);
            double top = Math.Clamp(quad.Min(p => p.Y) * scaleY, 0, outH * scaleY);
            double bottom = Math.Clamp(quad.Max(p => p.Y) * scaleY, 0, outH * scaleY);
            if (right - left <= 3 || bottom - top <= 3) continue;
            boxes.Add((new Rect2d(left, top, right - left, bottom - top),
                (top + bottom) / 2, left));
        }
        boxes.Sort((a, b) =>
        {
            // Two boxes count as one row when their centres are within half the smaller height;
            // then they are ordered left to right. This comparison is not transitive, so on
            // crowded pages the order can depend on where a box starts.
            double tolerance = Math.Min(a.Box.Height, b.Box.Height) * 0.5;
            return Math.Abs(a.Y - b.Y) > tolerance ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
        });
        return boxes.Select(b => b.Box).ToList();
    }

    static double MeanInside(Mat map, Point2f[] quad)
    {
        int left = (int)Math.Clamp(Math.Floor(quad.Min(p => p.X)), 0, map.Width - 1);
        int right = (int)Math.Clamp(Math.Ceiling(quad.Max(p => p.X)), 0, map.Width - 1);
        int top = (int)Math.Clamp(Math.Floor(quad.Min(p => p.Y)), 0, map.Height - 1);
        int bottom = (int)Math.Clamp(Math.Ceiling(quad.Max(p => p.Y)), 0, map.Height - 1);
        // The mask covers only the clamped bounding box of the quad. Points are shifted into its
        // corner so FillPoly marks the right pixels.
        using var mask = new Mat(bottom - top + 1, right - left + 1,
            MatType.CV_8UC1, Scalar.All(0));
        var shifted = quad.Select(p => new Point(
            (int)Math.Round(p.X) - left, (int)Math.Round(p.Y) - top)).ToArray();
        Cv2.FillPoly(mask, new[] { shifted }, Scalar.All(1));
        using var zone = new Mat(map, new OpenCvSharp.Rect(left, top,
            right - left + 1, bottom - top + 1));
        return Cv2.Mean(zone, mask).Val0;
    }

    static void Normalise(Mat bgr, DenseTensor<float> into, int batch)
    {
        int h = bgr.Height, w = bgr.Width;
        var indexer = bgr.GetGenericIndexer<Vec3b>();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var p = indexer[y, x];
                // Each channel goes from 0–255 to −1..1, in the image's own BGR order.
                into[batch, 0, y, x] = (p.Item0 / 255f - 0.5f) / 0.5f;
                into[batch, 1, y, x] = (p.Item1 / 255f - 0.5f) / 0.5f;
                into[batch, 2, y, x] = (p.Item2 / 255f - 0.5f) / 0.5f;
            }
    }

    /// <summary>One line crop read by a recogniser, decoded by CTC,
    /// which is what every PP-OCR model's post-processing does.</summary>
    internal static (string Text, float Score) Recognise(Mat crop, string recogniser = "th")
    {
        var (rec, chars) = RecSession(recogniser);
        if (crop.Width < 2 || crop.Height < 2) return ("", 0f);
        // The crop is scaled to RecHeight pixels tall with its aspect kept. Example: a 30 by 300
        // crop becomes 48 by 480.
        int width = (int)Math.Ceiling(RecHeight * (double)crop.Width / crop.Height);
        // A narrow line is laid on a canvas at least RecMinWidth wide. The part the image does not
        // cover stays zero in the tensor, which is mid-grey after normalising.
        int padded = Math.Max(RecMinWidth, width);
        using var resized = new Mat();
        Cv2.Resize(crop, resized, new OpenCvSharp.Size(width, RecHeight));
        var input = new DenseTensor<float>(new[] { 1, 3, RecHeight, padded });
        Normalise(resized, input, 0);
        using var results = rec.Run(new[] { NamedOnnxValue.CreateFromTensor("x", input) });
        var output = results.First().AsTensor<float>();
        int sequence = output.Dimensions[1], classes = output.Dimensions[2];
        var best = new int[sequence];
        var conf = new float[sequence];
        for (int s = 0; s < sequence; s++)
        {
            int winner = 0;
            float top = output[0, s, 0];
            for (int c = 1; c < classes; c++)
                if (output[0, s, c] > top) { top = output[0, s, c]; winner = c; }
            best[s] = winner; conf[s] = top;
        }
        var read = Ctc(best, conf, chars);
        // Arabic comes back in visual order; turn it into logical order.
        return recogniser == "arabic" ? (ArabicLogical(read.Text), read.Score) : read;
    }

    /// <summary>The part of CTC that needs no model: collapse the repeats, drop
    /// the blanks (index 0), and take the mean confidence of what was kept.</summary>
    internal static (string Text, float Score) Ctc(int[] best, float[] conf, string[] chars)
    {
        var text = new StringBuilder();
        double sum = 0;
        int kept = 0;
        for (int s = 0; s < best.Length; s++)
        {
            // Blank (index 0) is dropped. A repeat is dropped only when the step before holds the
            // same index, so "a, blank, a" still gives two letters.
            if (best[s] == 0) continue;
            if (s > 0 && best[s] == best[s - 1]) continue;
            // An index past the alphabet adds no text but still counts toward the score.
            if (best[s] < chars.Length) text.Append(chars[best[s]]);
            sum += conf[s];
            kept++;
        }
        // The mean confidence over kept steps. A line with none scores 0, not NaN.
        return (OcrText.Tidy(text.ToString()), kept == 0 ? 0 : (float)(sum / kept));
    }

    /// <summary>A line more than <see cref="MaxAspect"/> times as wide as it is tall,
    /// cut at its widest blank columns into pieces the recogniser reads one by one.</summary>
    internal static List<(int X0, int X1)> Pieces(Mat grey, Rect box)
    {
        int pitch = (int)(MaxAspect * box.Height);
        // A line no wider than MaxAspect times its height is read whole. With a height under 1,
        // the pitch is below 8 and the line is also read whole.
        if (box.Width <= pitch || pitch < 8) return new List<(int, int)> { (box.X, box.X + box.Width) };

        var ink = new int[box.Width];
        var pixels = grey.GetGenericIndexer<byte>();
        for (int y = box.Y; y < box.Y + box.Height; y++)
            for (int x = 0; x < box.Width; x++)
                if (pixels[y, box.X + x] < 160) ink[x]++;

        var pieces = new List<(int, int)>();
        int start = 0;
        while (box.Width - start > pitch)
        {
            // Cuts are looked for only in the second half of each range, so no piece is narrower
            // than half the pitch unless the line ends.
            int search = start + pitch / 2;
            int end = Math.Min(start + pitch, box.Width - 1);
            // Widest blank run in the second half of the range.
            int bestRun = 0, cut = end, run = 0;
            for (int x = search; x < end; x++)
            {
                if (ink[x] == 0) run++;
                else
                {
                    if (run > bestRun) { bestRun = run; cut = x - run / 2; }
                    run = 0;
                }
            }
            if (run > bestRun) { bestRun = run; cut = end - run / 2; }
            // A gap of at least 3 blank columns is cut in its middle. With no such gap the line is
            // cut hard at the range end, which can split a glyph.
            int next = bestRun >= 3 ? cut : end;
            // This keeps the loop moving forward, so it always ends.
            if (next <= start) next = end;
            pieces.Add((box.X + start, box.X + next));
            start = next;
        }
        pieces.Add((box.X + start, box.X + box.Width));
        return pieces;
    }

    /// <summary>How much of a page is sent for a second reading.</summary>
    public enum TyphoonUse
    {
        None,
        /// <summary>Only the lines the recogniser is unsure of.</summary>
        Assist,
        /// <summary>Every line.</summary>
        All,
        /// <summary>Every line, read on this computer.</summary>
        Local,
        /// <summary>Every line, read through a chat service.</summary>
        Chat,
    }

    internal static (string Text, float Score) ReadLine(Mat bgr, Mat grey, Rect box, string recogniser = "th")
    {
        var (text, score, _) = ReadLineAndTurn(bgr, grey, box, recogniser);
        return (text, score);
    }

    /// <summary>The read, and which quarter-turn it took to be read: 0 the way the
    /// detector cropped it, 90 and 270 the two readings of a line set vertically.</summary>
    internal static (string Text, float Score, int Turn) ReadLineAndTurn(Mat bgr, Mat grey, Rect box, string recogniser = "th")
    {
        // Only a box over 1.6 times as tall as wide, and at least 12 pixels tall, is tried as a
        // vertical line.
        if (!(box.Height > box.Width * 1.6 && box.Height >= 12))
        {
            var (text, score) = ReadUpright(bgr, grey, box, recogniser);
            return (text, score, 0);
        }
        // A tall, narrow box may be a vertical line: read it both ways and keep the better.
        var upright = ReadUpright(bgr, grey, box, recogniser);
        var turned = ReadTurned(bgr, box, recogniser);
        // On a tie the upright reading wins.
        return turned.Score > upright.Score ? turned : (upright.Text, upright.Score, 0);
    }

    static (string Text, float Score, int Turn) ReadTurned(Mat bgr, Rect box, string recogniser)
    {
        var clip = box & new Rect(0, 0, bgr.Width, bgr.Height);
        if (clip.Width < 2 || clip.Height < 2) return ("", 0, 0);
        using var crop = new Mat(bgr, clip);
        using var a = new Mat();
        using var b = new Mat();
        Cv2.Rotate(crop, a, RotateFlags.Rotate90Clockwise);
        Cv2.Rotate(crop, b, RotateFlags.Rotate90Counterclockwise);
        var up = Recognise(a, recogniser);
        var down = Recognise(b, recogniser);
        // A clockwise turn is reported as 270 and a counter-clockwise turn as 90. CropForTyphoon
        // undoes them with these same rotations, so the two must change together.
        return up.Score >= down.Score ? (up.Text, up.Score, 270) : (down.Text, down.Score, 90);
    }

    static (string Text, float Score) ReadUpright(Mat bgr, Mat grey, Rect box, string recogniser)
    {
        var readings = new List<string>();
        // A line's score is its weakest piece, so one bad piece marks the whole line as doubtful.
        float score = 1f;
        foreach (var (x0, x1) in Pieces(grey, box))
        {
            var piece = new OpenCvSharp.Rect(x0, box.Y, Math.Max(1, x1 - x0), box.Height) & new OpenCvSharp.Rect(0, 0, bgr.Width, bgr.Height);
            if (piece.Width < 2 || piece.Height < 2) continue;
            using var part = new Mat(bgr, piece);
            var (text, s) = Recognise(part, recogniser);
            readings.Add(text);
            score = Math.Min(score, s);
        }
        // Arabic lines run right to left, so the pieces do too.
        if (recogniser == "arabic") readings.Reverse();
        // These recognisers' pieces are joined with no space. All the others are joined with a
        // space.
        bool latin = recogniser == "th" || recogniser == "ch" || recogniser == "japan";
        return (string.Join(latin ? "" : " ",
            readings.Select(t => t.Trim())), readings.Count == 0 ? 0 : score);
    }

    /// <summary>Drops boxes much smaller than the page's typical line, short
    /// square-ish boxes, and any box mostly inside a larger one.</summary>
    internal static List<Rect2d> Prune(List<Rect2d> boxes)
    {
        // Under four boxes there is no reliable typical height, so nothing is dropped.
        if (boxes.Count < 4) return boxes;
        var heights = boxes.Select(b => b.Height).OrderBy(h => h).ToList();
        // The median height, taken as the upper middle on an even count.
        double typical = heights[heights.Count / 2];
        var kept = new List<Rect2d>();
        for (int i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            if (b.Height < 0.45 * typical) continue;
            // A box under three quarters of the typical height is dropped if it is also less than
            // 1.5 times as wide as tall, such as a stray mark.
            if (b.Height < 0.75 * typical && b.Width < 1.5 * b.Height) continue;
            bool contained = false;
            for (int j = 0; j < boxes.Count && !contained; j++)
            {
                if (j == i) continue;
                var o = boxes[j];
                // Only a strictly larger box can contain this one, so two equal boxes never remove
                // each other.
                if (o.Width * o.Height <= b.Width * b.Height) continue; // only larger rectangles
                double x = Math.Max(0, Math.Min(o.Right, b.Right) - Math.Max(o.Left, b.Left));
                double y = Math.Max(0, Math.Min(o.Bottom, b.Bottom) - Math.Max(o.Top, b.Top));
                // The box is dropped when at least 60% of its area lies inside a larger box.
                contained = x * y >= 0.6 * b.Width * b.Height;
            }
            if (!contained) kept.Add(b);
        }
        return kept;
    }

    /// <summary>
    /// Which script a page is written in: the largest lines are read by every
    /// installed candidate recogniser, and the one that reads them with the highest
    /// mean confidence, while most of what it reads is in its own script, wins.
    /// </summary>
    /// <returns>
    /// The recogniser, the confidence, and the text it read. Empty when the page has no lines.
    /// </returns>
    public static (string Code, float Confidence, string Text) DetectScript(byte[] png, int dpi, IEnumerable<string> candidates,
        CancellationToken ct = default)
    {
        using var bgr = Cv2.ImDecode(png, ImreadModes.Color);
        using var grey = new Mat();
        Cv2.CvtColor(bgr, grey, ColorConversionCodes.BGR2GRAY);
        double pt = 72.0 / dpi;
        var lines = Prune(Detect(bgr))
            .Select(b => new OpenCvSharp.Rect((int)b.X, (int)b.Y, (int)Math.Ceiling(b.Width), (int)Math.Ceiling(b.Height))
                         & new OpenCvSharp.Rect(0, 0, bgr.Width, bgr.Height))
            .Where(r => r.Height * pt >= MinLinePt && r.Width > 2)
            .OrderByDescending(r => r.Width * r.Height).Take(SampleLines).ToList();
        if (lines.Count == 0) return ("", 0, "");

        var inAlphabet = candidates.Distinct().Where(IsAvailableFor).ToList();
        // Both names refer to the same list, so adding "japan" below also changes inAlphabet.
        var installed = inAlphabet;
        // Chinese text may be Japanese: compare against the Japanese recogniser too.
        if (installed.Contains("ch") && IsAvailableFor("japan") && (!installed.Contains("japan")))
            installed.Add("japan");
        string best = ""; float bestMean = -1;
        string mixed = ""; float mixedMean = -1;
        string bestText = "", mixedText = "";

        foreach (var code in installed)
        {
            ct.ThrowIfCancellationRequested();
            float sum = 0; int kept = 0;
            var text = new StringBuilder();
            foreach (var row in lines)
            {
                var (line, conf) = ReadLine(bgr, grey, row, code);
                if (line.Trim().Length == 0) continue;
                sum += conf; kept++;
                text.Append(line).Append('\n');
            }
            float mean = kept == 0 ? 0 : sum / kept;
            var sample = text.ToString();
            // A recogniser whose text is mostly outside its own script cannot win outright. It is
            // kept only as a fallback.
            if (NativeShare(code, sample) >= NativeEnough)
            {
                if (mean > bestMean) { best = code; bestMean = mean; bestText = sample; }
            }
            else if (mean > mixedMean) { mixed = code; mixedMean = mean; mixedText = sample; }
        }
        if (best.Length > 0)
            return (PreferJapanese(best, bestText), Math.Max(0, bestMean), bestText);
        // A fallback's confidence is halved, so it stays below Strong and seldom reaches
        // SureEnough.
        return (mixed, Math.Max(0, mixedMean) * 0.5f, mixedText);
    }

    /// <summary>
    /// Turn an Arabic string from the recogniser's visual order into logical order:
    /// the whole string is reversed, then each run of other characters (digits,
    /// Latin) is turned back so it still reads left to right.
    /// </summary>
    public static string ArabicLogical(string visual)
    {
        static bool Arabic(char c) => IsOneOf(c, 0x0600, 0x06FF) || IsOneOf(c, 0x0750, 0x077F)
                                      || IsOneOf(c, 0xFB50, 0xFDFF) || IsOneOf(c, 0xFE70, 0xFEFF);
        if (!visual.Any(Arabic))
            return visual;
        // The string is reversed as UTF-16 code units, so a surrogate pair outside the Arabic
        // ranges would be split.
        var text = visual.Reverse().ToArray();
        for (int i = 0; i < text.Length;)
        {
            // Whitespace stays in reversed order. Only runs of other characters are turned back.
            if (Arabic(text[i]) || char.IsWhiteSpace(text[i])) { i++; continue; }
            int j = i;
            while (j < text.Length && !Arabic(text[j]) && !char.IsWhiteSpace(text[j])) j++;
            Array.Reverse(text, i, j - i);
            i = j;
        }
        return new string(text);
    }

    public static string PreferJapanese(string best, string sample)
        => (best == "ch" || best == "japan")
           && sample.Any(c => IsOneOf(c, 0xFF66, 0xFF9F) || IsOneOf(c, 0x3040, 0x30FF))
            ? "japan" : best;

    /// <summary>Whether a character lies in an inclusive range of code units.</summary>
    static bool IsOneOf(char c, int low, int high) => c >= low && c < high + 1;

    /// <summary>The language a page is written in: the default and installed
    /// recognisers first, then the others in turn when those read it poorly, and
    /// lastly the caller's assistant, if one is given.</summary>
    public static async Task<Detection?> DetectLanguageAsync(byte[] png, int dpi,
        Action<string, string>? say, Func<byte[], Task<string?>>? askAi, Action<long, long>? download, CancellationToken ct)
    {
        say?.Invoke("ocr.lang.detecting", "");
        // The defaults come first, then anything else already on disk, each once.
        var first = Trio.Concat(Installed).Distinct().ToList();
        var (code, conf, _) = await Task.Run(() => DetectScript(png, dpi, first, ct), ct);
        // A strong first answer returns at once, with no further downloads.
        if (code.Length > 0 && conf >= Strong) return new(OcrLanguages.ForRecogniser(code), conf, false, "first");

        // Further recognisers are downloaded only when the first pass is below TryMoreBelow. Each
        // one may start a download.
        if (conf < TryMoreBelow)
            foreach (var more in MoreOrder.Where(m => !first.Contains(m)))
            {
                ct.ThrowIfCancellationRequested();
                var seen = OcrLanguages.ForRecogniser(more);
                say?.Invoke("ocr.lang.trying", seen.Key);
                await DownloadAsync(new[] { more }, download, ct);
                var (c2, p2, t2) = await Task.Run(() => DetectScript(png, dpi, new[] { more }, ct), ct);
                // The best seen so far is carried on, so the assistant and the weak fallback below
                // can use it.
                if (p2 > conf) { conf = p2; code = c2; }
                if (c2.Length > 0 && p2 >= Strong)
                    return new(OcrLanguages.ForRecogniser(c2), p2, false, "more");
            }

        if (askAi is not null)
        {
            say?.Invoke("ocr.lang.asking", "");
            var answer = await askAi(Shrink(png, 1100));
            var guess = answer is null ? null : OcrLanguages.FromName(answer);
            // A match between the assistant and a weak recogniser result marks the detection Weak
            // only while the confidence is below Strong.
            bool agreed = guess is not null && code.Length > 0
                          && guess.Key == OcrLanguages.ForRecogniser(code).Key;
            if (guess is not null)
                return new(guess, conf, agreed && conf < Strong, "ai");
        }
        // A weak first pass is still a language the caller can decide what to do with;
        // a page with no text at all is not.
        return code.Length > 0 && conf >= SureEnough
            ? new(OcrLanguages.ForRecogniser(code), conf, true, "weak") : null;
    }

    /// <summary>A PNG no larger than <paramref name="maxSide"/> on its longer side.</summary>
    public static byte[] Shrink(byte[] png, int maxSide)
    {
        using var image = Cv2.ImDecode(png, ImreadModes.Color);
        int longest = Math.Max(image.Width, image.Height);
        // An image already small enough is returned as the same array, not re-encoded.
        if (longest <= maxSide) return png;
        double scale = (double)maxSide / longest;
        using var small = new Mat();
        Cv2.Resize(image, small, new OpenCvSharp.Size((int)(image.Width * scale), (int)(image.Height * scale)), 0, 0, InterpolationFlags.Area);
        Cv2.ImEncode(".png", small, out var bytes);
        return bytes;
    }

    public sealed record Detection(OcrLanguages.Language Language, float Confidence, bool Weak, string Stage);

    public sealed record Progress(int Page, int Pages, int TyphoonDone, int TyphoonTotal);

    public static float NativeShare(string code, string text)
    {
        int letters = 0, native = 0;
        foreach (var c in text)
        {
            if (!char.IsLetter(c)) continue;
            letters++;
            if (IsNative(code, c)) native++;
        }
        // With no letters the share is 0, so an empty or digit-only reading never passes
        // NativeEnough.
        return letters == 0 ? 0 : (float)native / letters;
    }

    static bool IsNative(string code, char c) => code switch
    {
        "th" => c is >= (char)0x0E00 and <= (char)0x0E7F,
        "ch" or "japan" => IsOneOf(c, 0x3400, 0x4DBF) || IsOneOf(c, 0x4E00, 0x9FFF)
                           || IsOneOf(c, 0xFF66, 0xFF9F) || IsOneOf(c, 0x3040, 0x30FF),
        "korean" => IsOneOf(c, 0x1100, 0x11FF) || IsOneOf(c, 0x3130, 0x318F)
                    || IsOneOf(c, 0xAC00, 0xD7AF),
        "latin" => IsOneOf(c, 'A', 'Z') || IsOneOf(c, 'a', 'z')
                   || IsOneOf(c, 0xC0, 0x24F) || IsOneOf(c, 0x1E00, 0x1EFF),
        "cyrillic" => IsOneOf(c, 0x0400, 0x04FF),
        "arabic" => IsOneOf(c, 0x0600, 0x06FF) || IsOneOf(c, 0x0750, 0x077F)
                    || IsOneOf(c, 0xFB50, 0xFDFF) || IsOneOf(c, 0xFE70, 0xFEFF),
        "devanagari" => IsOneOf(c, 0x0900, 0x097F),
        "el" => IsOneOf(c, 0x0370, 0x03FF) || IsOneOf(c, 0x1F00, 0x1FFF),
        "ta" => IsOneOf(c, 0x0B80, 0x0BFF),
        "te" => IsOneOf(c, 0x0C00, 0x0C7F),
        "ka" => IsOneOf(c, 0x0C80, 0x0CFF),
        _ => true,
    };

    /// <summary>The boxes for a page: the whole-page detector, and on a very large
    /// page also overlapping tiles, adding only boxes not already found.</summary>
    static List<Rect2d> DetectWholeOrTiled(Mat bgr, CancellationToken ct)
    {
        // Pages up to TileAbove pixels are detected once. Larger ones are also tiled, because the
        // detector shrinks the page to MaxSide and loses small text.
        if (Math.Max(bgr.Width, bgr.Height) <= TileAbove) return Detect(bgr);
        var found = Detect(bgr);
        // Tiles start every 750 pixels and are 1000 wide, so a line up to 250 pixels across fits
        // whole in at least one tile.
        const int step = TileSide - TileOverlap;
        for (int y = 0; y < bgr.Height; y += step)
            for (int x = 0; x < bgr.Width; x += step)
            {
                ct.ThrowIfCancellationRequested();
                var tile = new OpenCvSharp.Rect(x, y,
                    Math.Min(TileSide, bgr.Width - x), Math.Min(TileSide, bgr.Height - y));
                // Slivers at the right or bottom edge are too small to detect in.
                if (tile.Width < 64 || tile.Height < 64) continue;
                using var crop = new Mat(bgr, tile);
                foreach (var b in Detect(crop))
                {
                    var moved = new Rect2d(b.X + tile.X, b.Y + tile.Y, b.Width, b.Height);
                    if (!AlreadyHave(found, moved)) found.Add(moved);
                }
                // Once a tile reaches the right edge, the row stops, so the last sliver is not
                // revisited.
                if (x + tile.Width >= bgr.Width) break;
            }
        return found;
    }

    static bool AlreadyHave(List<Rect2d> have, Rect2d b)
    {
        foreach (var hb in have)
        {
            double left = Math.Max(hb.X, b.X), top = Math.Max(hb.Y, b.Y);
            double right = Math.Min(hb.X + hb.Width, b.X + b.Width);
            double bottom = Math.Min(hb.Y + hb.Height, b.Y + b.Height);
            // A box is a duplicate when its overlap is over half the smaller of the two areas.
            if (right > left && bottom > top && (right - left) * (bottom - top) > 0.5 * Math.Min(hb.Width * hb.Height, b.Width * b.Height))
                return true;
        }
        return false;
    }

    /// <summary>Every line of a rendered page, in reading order, in PDF points.
    /// Lines too small to be read are left out.</summary>
    public static List<OcrLine> ReadPage(byte[] png, int dpi, CancellationToken ct = default, string recogniser = "th")
    {
        using var bgr = Cv2.ImDecode(png, ImreadModes.Color);
        using var grey = new Mat();
        Cv2.CvtColor(bgr, grey, ColorConversionCodes.BGR2GRAY);
        double pt = 72.0 / dpi;
        var lines = new List<OcrLine>();
        foreach (var b in Prune(DetectWholeOrTiled(bgr, ct)))
        {
            ct.ThrowIfCancellationRequested();
            var box = new OpenCvSharp.Rect((int)b.X, (int)b.Y,
                (int)Math.Ceiling(b.Width), (int)Math.Ceiling(b.Height))
                & new OpenCvSharp.Rect(0, 0, bgr.Width, bgr.Height);
            if (box.Height * pt < MinLinePt || box.Width < 2) continue;
            var (text, score, turn) = ReadLineAndTurn(bgr, grey, box, recogniser);
            if (!OcrText.CouldBeALine(text)) continue;
            lines.Add(new OcrLine(box.X * pt, box.Y * pt,
                (box.X + box.Width) * pt, (box.Y + box.Height) * pt, text, score, false, turn));
        }
        // On a tiled page an all-caps tag and the number directly below it
        // can come back as two lines; they are joined into one.
        return Math.Max(bgr.Width, bgr.Height) > TileAbove ? PairBalloonHalves(lines) : lines;
    }

    /// <summary>Joins a short all-caps word with the number just below it into one line, "NAME-123".</summary>
    internal static List<OcrLine> PairBalloonHalves(List<OcrLine> lines)
    {
        static bool IsLetters(string t) => t.Length is >= 2 and <= 4 && t.All(char.IsAsciiLetterUpper);
        static bool IsNumber(string t)
        {
            // Two to seven characters: at least two leading digits, and at most one trailing
            // capital letter, such as "123A".
            if (t.Length is < 2 or > 7) return false;
            int digits = t.TakeWhile(char.IsAsciiDigit).Count();
            if (digits < 2) return false;
            return digits == t.Length || digits == t.Length - 1 && char.IsAsciiLetterUpper(t[^1]);
        }
        var names = new List<int>();
        var numbers = new List<int>();
        for (int i = 0; i < lines.Count; i++)
        {
            // Vertical lines are never paired.
            if (lines[i].Turn != 0) continue;
            var t = lines[i].Text.Trim();
            if (IsLetters(t)) names.Add(i);
            else if (IsNumber(t.Replace(" ", ""))) numbers.Add(i);
        }
        if (names.Count == 0 || numbers.Count == 0) return lines;
        var pairs = new List<(double Distance, int Name, int Number)>();
        foreach (var a in names)
        {
            var n = lines[a];
            double height = Math.Max(1, n.Height);
            double cx = (n.X0 + n.X1) / 2;
            foreach (var b in numbers)
            {
                var m = lines[b];
                double gap = m.Y0 - n.Y1;
                // The number's top must be from 30% of the name's height above its bottom to 90%
                // below it.
                if (gap < -height * 0.3 || gap > height * 0.9) continue;
                double mcx = (m.X0 + m.X1) / 2;
                // Centres must line up within 0.6 of the narrower width, and neither width may be
                // more than 3 times the other.
                if (Math.Abs(mcx - cx) > 0.6 * Math.Min(n.Width, m.Width)) continue;
                if (Math.Max(n.Width, m.Width) / Math.Max(1d, Math.Min(n.Width, m.Width)) > 3) continue;
                pairs.Add((Math.Abs(gap) + Math.Abs(mcx - cx), a, b));
            }
        }
        if (pairs.Count == 0) return lines;
        // Closest pairs are taken first, so each name and each number joins at most one pair.
        pairs.Sort((x, y) => x.Distance.CompareTo(y.Distance));
        var usedN = new HashSet<int>();
        var usedM = new HashSet<int>();
        var merged = new List<OcrLine>();
        var eaten = new HashSet<int>();
        foreach (var (_, a, b) in pairs)
        {
            if (!usedN.Add(a)) continue;
            // If the number is already taken, the name is freed for a later, farther pair.
            if (!usedM.Add(b)) { usedN.Remove(a); continue; }
            var n = lines[a];
            var m = lines[b];
            merged.Add(new OcrLine(Math.Min(n.X0, m.X0), n.Y0, Math.Max(n.X1, m.X1), m.Y1,
                $"{n.Text.Trim()}-{m.Text.Trim().Replace(" ", "")}",
                Math.Min(n.Score, m.Score), false, 0));
            eaten.Add(a);
            eaten.Add(b);
        }
        var rest = new List<OcrLine>(lines.Count);
        for (int i = 0; i < lines.Count; i++)
            if (!eaten.Contains(i)) rest.Add(lines[i]);
        // Merged lines go at the end, out of reading order.
        rest.AddRange(merged);
        return rest;
    }

    /// <summary>A line's crop from the page, with a margin, turned upright and
    /// enlarged so the glyphs stand roughly 64 pixels tall, as a PNG.</summary>
    internal static byte[] CropForTyphoon(Mat bgr, OcrLine line, int dpi)
    {
        // Cap is the glyph height in points. For a turned line it is the box width.
        double cap = line.Turn == 0 ? line.Height : line.Width; // PDF points, on the axis the glyphs stand
        double points = dpi / 72.0;
        double padding = 0.25 * cap;
        var box = new OpenCvSharp.Rect(
            (int)((line.X0 - padding) * points), (int)((line.Y0 - padding) * points),
            (int)((line.Width + 2 * padding) * points), (int)((line.Height + 2 * padding) * points))
            & new OpenCvSharp.Rect(0, 0, bgr.Width, bgr.Height);
        using var crop = new Mat(bgr, box);
        using var upright = new Mat();
        if (line.Turn == 270) Cv2.Rotate(crop, upright, RotateFlags.Rotate90Clockwise);
        else if (line.Turn == 90) Cv2.Rotate(crop, upright, RotateFlags.Rotate90Counterclockwise);
        else crop.CopyTo(upright);
        // The crop is only ever enlarged, up to about 64 pixels of glyph height; a larger one is
        // left as it is.
        double enlarge = Math.Max(1, 64 / Math.Max(1, cap * points));
        using var grown = new Mat();
        if (enlarge > 1)
            Cv2.Resize(upright, grown, new OpenCvSharp.Size((int)(upright.Width * enlarge), (int)(upright.Height * enlarge)), 0, 0, InterpolationFlags.Lanczos4);
        Cv2.ImEncode(".png", enlarge > 1 ? grown : upright, out var bytes);
        return bytes;
    }

    public delegate string? LineReader(int page, byte[] crop);

    /// <summary>Every page: the recogniser reads it and what it is confident of is
    /// laid down as invisible text. The images stay untouched, so opening the
    /// result makes no difference to how it looks.</summary>
    /// <param name="typhoon">When given and <paramref name="use"/> is not None, the lines
    /// chosen by <paramref name="use"/> are read again by it, and its answers replace
    /// the recogniser's.</param>
    public static byte[] MakeSearchable(byte[] bytes, TyphoonUse use, LineReader? typhoon, Action<Progress>? progress = null,
        CancellationToken ct = default, string recogniser = "th")
    {
        int pages = OcrService.PageCount(bytes);
        var pageLines = new List<System.Collections.Generic.List<OcrLine>>(pages);
        int typhoonDone = 0;
        bool viaTyphoon = typhoon is not null && use != TyphoonUse.None;
        for (int p = 0; p < pages; p++)
        {
            ct.ThrowIfCancellationRequested();
            var png = OcrService.RenderPagePng(bytes, p);
            var lines = ReadPage(png, OcrService.Dpi, ct, recogniser);
            progress?.Invoke(new Progress(p + 1, pages, typhoonDone, 0));
            if (viaTyphoon)
            {
                // Assist sends only lines below AskTyphoonBelow. The other non-None modes send
                // every line.
                var asked = lines.Where(l => use is TyphoonUse.All or TyphoonUse.Local or TyphoonUse.Chat || l.Score < AskTyphoonBelow).ToList();
                if (asked.Count > 0)
                {
                    using var bgr = Cv2.ImDecode(png, ImreadModes.Color);
                    int done = 0;
                    for (int index = 0; index < lines.Count; index++)
                    {
                        // Contains compares records by value, so two identical lines on a page are
                        // both asked.
                        if (!asked.Contains(lines[index])) continue;
                        ct.ThrowIfCancellationRequested();
                        progress?.Invoke(new Progress(p + 1, pages, done, asked.Count));
                        var packet = typhoon!(p, CropForTyphoon(bgr, lines[index], OcrService.Dpi));
                        done++;
                        typhoonDone++;
                        // An empty or blank answer keeps the recogniser's reading. A real answer
                        // is taken with score 1.
                        if (!string.IsNullOrWhiteSpace(packet)) lines[index] = lines[index]
                            with { Text = OcrText.Tidy(packet.Trim()),
                                Score = 1, FromTyphoon = true };
                    }
                    progress?.Invoke(new Progress(p + 1, pages, done, asked.Count));
                }
            }
            // Lines below Garbage are not written unless the helper gave them.
            pageLines.Add(lines.Where(l => l.FromTyphoon || l.Score >= Garbage).ToList());
        }

        ct.ThrowIfCancellationRequested();
        // The page count, render function and 300 dpi must match those used above, so the text
        // lines up with the images.
        return OcrTextLayer.Apply(bytes, pageLines, p => OcrService.RenderPagePng(bytes, p), OcrService.Dpi);
    }
}
