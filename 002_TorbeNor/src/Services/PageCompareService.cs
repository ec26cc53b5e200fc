using System.Collections.Generic;
using System.Windows;

namespace TorbeNor.Services;

/// <summary>
/// Says where, on a page, two renderings of it differ. The result is a list of rectangles rather than a
/// picture. When there is no difference the list is empty.
///
/// It compares the raster each page paints, not the paths or text behind it. A pixel that reads as paper
/// on both sides within the tolerance is never counted as ink.
///
/// The preset table (<see cref="PresetFor"/>) and the navigation helpers (<see cref="StepPlace"/>,
/// <see cref="NearestPlace"/>) do not depend on the viewers, so they can be tested on their own.
/// </summary>
public static class PageCompareService
{
  /// <summary>
  /// The default per-channel tolerance. Left and right pixel values differing by no more than this,
  /// likewise in blue, green and red, read as the same ink.
  /// </summary>
  public const int DefaultTolerance = 60;

  /// <summary>The least tolerance the Sensitivity slider reaches.</summary>
  public const int MinTolerance = 8;

  /// <summary>The greatest tolerance the Sensitivity slider reaches.</summary>
  public const int MaxTolerance = 160;

  /// <summary>Pixels per cell side, the unit the result is counted in.</summary>
  public const int CellSize = 8;

  /// <summary>The share of a cell's pixels that must differ before the cell counts as changed.</summary>
  public const int DefaultCellFillPercent = 25;

  /// <summary>Empty cells that may stand between two changed cells before they no longer merge into one region.</summary>
  public const int DefaultGapCells = 2;

  /// <summary>The share of a cell's changed pixels a side must hold before the cell counts for that side.</summary>
  public const int SideMajorityPercent = 25;

  /// <summary>The viewpoint to compare under.</summary>
  public enum Viewpoint
  {
    /// <summary>The document itself: strict, so deliberate edits read as changed.</summary>
    Edited,
    /// <summary>The simulated scan: generous, so paper tone and uneven light read as unchanged.</summary>
    Scanned,
    /// <summary>Between the other two.</summary>
    Translated,
  }

  /// <summary>The tolerance and cell fill a viewpoint compares with.</summary>
  public readonly record struct ViewpointPreset(int Tolerance, int CellFillPercent);

  /// <summary>The preset a viewpoint stands for.</summary>
  public static ViewpointPreset PresetFor(Viewpoint v) => v switch
  {
    Viewpoint.Scanned => new ViewpointPreset(120, 50),
    Viewpoint.Translated => new ViewpointPreset(DefaultTolerance, DefaultCellFillPercent),
    _ => new ViewpointPreset(30, 25),
  };

  /// <summary>
  /// A pixel is paper only when all three channels lie within the tolerance of white. At tolerance
  /// 60, each channel must be 195 or more.
  /// </summary>
  private static bool IsPaper(byte b, byte g, byte r, int tolerance) =>
    b >= 255 - tolerance && g >= 255 - tolerance && r >= 255 - tolerance;

  /// <summary>Turns the Sensitivity slider's position into a tolerance: further right is more sensitive, so the tolerance falls.</summary>
  public static int ToleranceFromSensitivity(double percent) =>
    (int)System.Math.Round(MaxTolerance - System.Math.Clamp(percent, 0, 100) / 100 * (MaxTolerance - MinTolerance));

  /// <summary>Where a tolerance sits on the Sensitivity slider.</summary>
  public static double SensitivityForTolerance(int tolerance) =>
    (MaxTolerance - System.Math.Clamp(tolerance, MinTolerance, MaxTolerance)) * 100.0 / (MaxTolerance - MinTolerance);

  /// <summary>
  /// The place to step to from <paramref name="current"/> by <paramref name="by"/> among <paramref name="count"/>
  /// places, wrapping round. A current place off either end steps to the last place going back and to the
  /// first going forward. A count of zero has nowhere to be, <c>-1</c>.
  /// </summary>
  public static int StepPlace(int current, int count, int by)
  {
    if (count <= 0)
      return -1;
    // An out-of-range current, such as -1 when nothing is selected yet, enters at the end matching
    // the direction. A zero step counts as forward.
    if (current < 0 || current >= count)
      return by < 0 ? count - 1 : 0;
    // Adding count after the first modulo keeps backward steps in range, because C# % keeps the
    // sign of the dividend. With count 5, current 0 and by -1: (-1 % 5 + 5) % 5 = 4. With by -7:
    // (-7 % 5 + 5) % 5 = 3.
    return ((current + by) % count + count) % count;
  }

  /// <summary>Which of <paramref name="places"/> lies nearest a fraction down the page, or -1 if there are none.</summary>
  public static int NearestPlace(IReadOnlyList<ChangedPlace> places, double fraction)
  {
    var nearest = -1;
    var distance = double.MaxValue;
    for (var i = 0; i < places.Count; i++)
    {
      var apart = System.Math.Abs(places[i].Middle - fraction);
      // The comparison is strict, so on a tie the earlier place in the list wins. An empty list
      // leaves -1.
      if (apart < distance)
      {
        distance = apart;
        nearest = i;
      }
    }
    return nearest;
  }

  /// <summary>Which side a changed cell's ink lies on.</summary>
  public enum ChangeSide
  {
    /// <summary>Ink on the left page where the right one shows paper.</summary>
    LeftOnly,
    /// <summary>Ink on the right page where the left one shows paper.</summary>
    RightOnly,
    /// <summary>Ink on both pages, or on each side in a share of its own.</summary>
    Both,
  }

  /// <summary>A merged region of changed cells of one side, as fractions of the page.</summary>
  public readonly record struct ChangedRegion(double X, double Y, double Width, double Height, ChangeSide Side)
  {
    /// <summary>The place in the viewed pixels, given their size.</summary>
    public Rect ToRect(double w, double h) => new(X * w, Y * h, Width * w, Height * h);

    /// <summary>Whether it belongs on the pane <paramref name="leftPane"/> names.</summary>
    public bool ShowsOn(bool leftPane) =>
      Side == ChangeSide.Both || Side == (leftPane ? ChangeSide.LeftOnly : ChangeSide.RightOnly);
  }

  /// <summary>What <see cref="Compare"/> found.</summary>
  public sealed record Result(long ChangedPixels, long ReportedPixels, long TotalPixels,
    IReadOnlyList<ChangedRegion> Regions, long SharedInk = 0, long DifferingInk = 0,
    IReadOnlyList<ChangedPlace>? Places = null)
  {
    /// <summary>Changed places, top-down, each merging cells of any side.</summary>
    public IReadOnlyList<ChangedPlace> Places { get; init; } = Places ?? System.Array.Empty<ChangedPlace>();

    /// <summary>Share of the ink that differs between the pages.</summary>
    public double DifferingInkFraction =>
      SharedInk + DifferingInk == 0 ? 0 : (double)DifferingInk / (SharedInk + DifferingInk);

    /// <summary>Whether any change was found at all.</summary>
    public bool AnyChange => Regions.Count > 0;

    /// <summary>Share of the page reported as changed (<see cref="ReportedPixels"/> over the whole rendering).</summary>
    public double ChangedFraction => TotalPixels == 0 ? 0 : (double)ReportedPixels / TotalPixels;

    /// <summary>How many of <see cref="Places"/> are the left page's alone.</summary>
    public int PlacesOnlyLeft => CountPlaces(left: true, right: false);

    /// <summary>How many of <see cref="Places"/> are the right page's alone.</summary>
    public int PlacesOnlyRight => CountPlaces(left: false, right: true);

    /// <summary>How many of <see cref="Places"/> belong to neither page alone.</summary>
    public int PlacesOnBoth => Places.Count - PlacesOnlyLeft - PlacesOnlyRight;

    private int CountPlaces(bool left, bool right)
    {
      var n = 0;
      foreach (var place in Places)
        if (!place.OnBoth && place.OnLeft == left && place.OnRight == right)
          n++;
      return n;
    }

    /// <summary>Counts changed regions of one side.</summary>
    public int CountOf(ChangeSide side)
    {
      var n = 0;
      foreach (var region in Regions)
        if (region.Side == side) n++;
      return n;
    }

    /// <summary>No change at all: an empty page, no regions.</summary>
    public static readonly Result None = new(0, 0, 0, System.Array.Empty<ChangedRegion>());
  }

  /// <summary>One changed place, as fractions of the page, and the sides its cells lie on.</summary>
  public readonly record struct ChangedPlace(double X, double Y, double Width, double Height,
    bool OnLeft, bool OnRight, bool OnBoth)
  {
    /// <summary>The place in the viewed pixels, as <see cref="ChangedRegion.ToRect"/>.</summary>
    public Rect ToRect(double w, double h) => new(X * w, Y * h, Width * w, Height * h);

    /// <summary>Where the place lies down the page, a fraction from its top.</summary>
    public double Middle => Y + Height / 2;

    /// <summary>Whether it belongs on the pane <paramref name="leftPane"/> names.</summary>
    public bool ShowsOn(bool leftPane) => OnBoth || (leftPane ? OnLeft : OnRight);
  }

  /// <summary>What <see cref="Overlay"/> painted.</summary>
  public sealed record OverlayImage(byte[] Bgr, int Width, int Height, long SharedInk, long ColouredInk)
  {
    /// <summary>What share of the page's ink is coloured.</summary>
    public double ColouredFraction =>
      SharedInk + ColouredInk == 0 ? 0 : (double)ColouredInk / (SharedInk + ColouredInk);
  }

  /// <summary>
  /// Compares two BGR renderings cell by cell. A cell counts as changed when at least
  /// <paramref name="cellFillPercent"/> percent of its pixels differ by more than <paramref name="tolerance"/>
  /// in some channel; changed cells of the same side merge into regions, and changed cells of any side into
  /// places, across up to <paramref name="gapCells"/> empty cells. Where one rendering does not cover a pixel
  /// it counts as paper.
  /// </summary>
  public static Result Compare(byte[] a, int aw, int ah, byte[] b, int bw, int bh,
    int tolerance = DefaultTolerance, int cellFillPercent = DefaultCellFillPercent, int gapCells = DefaultGapCells)
  {
    // The compared area spans the larger width and the larger height. Uncovered pixels on the
    // smaller image read as white, so an added strip shows as one side's ink.
    var w = System.Math.Max(aw, bw);
    var h = System.Math.Max(ah, bh);
    if (w <= 0 || h <= 0)
      return Result.None;
    // Clamping to 0..255 keeps the per-channel comparisons and the 255 - tolerance bound
    // meaningful.
    tolerance = System.Math.Clamp(tolerance, 0, 255);

    const int cell = CellSize;
    // Cells are counted by rounding up. A width of 100 gives 13 columns, and the last column is 4
    // pixels wide.
    var cols = (w + cell - 1) / cell;
    var rows = (h + cell - 1) / cell;
    var leftOnly = new int[cols * rows];
    var rightOnly = new int[cols * rows];
    var both = new int[cols * rows];

    long changedPixels = 0, sharedInk = 0, differingInk = 0;

    for (var y = 0; y < h; y++)
    {
      var rowBase = y / cell * cols;
      var aInA = y < ah;
      var aInB = y < bh;
      // Row offsets assume tightly packed 3-byte BGR rows with no padding, so each buffer must
      // hold at least width * height * 3 bytes.
      var aRow = aInA ? y * aw * 3 : 0;
      var bRow = aInB ? y * bw * 3 : 0;

      for (var x = 0; x < w; x++)
      {
        // Anything outside a rendering is exactly as empty as paper.
        byte aBlue = 255, aGreen = 255, aRed = 255;
        byte bBlue = 255, bGreen = 255, bRed = 255;
        if (aInA && x < aw)
        {
          var i = aRow + x * 3;
          aBlue = a[i]; aGreen = a[i + 1]; aRed = a[i + 2];
        }
        if (aInB && x < bw)
        {
          var i = bRow + x * 3;
          bBlue = b[i]; bGreen = b[i + 1]; bRed = b[i + 2];
        }

        var paperA = IsPaper(aBlue, aGreen, aRed, tolerance);
        var paperB = IsPaper(bBlue, bGreen, bRed, tolerance);
        var agree = System.Math.Abs(aBlue - bBlue) <= tolerance
          && System.Math.Abs(aGreen - bGreen) <= tolerance
          && System.Math.Abs(aRed - bRed) <= tolerance;
        // Pixels that agree never reach the cell counts. They only add to the shared ink, and only
        // when the left pixel is not paper.
        if (agree)
        {
          if (!paperA)
            sharedInk++;
          continue;
        }

        changedPixels++;
        // Two differing pixels that are both paper-like still count as changed, but they are not
        // counted as differing ink.
        if (!paperA || !paperB)
          differingInk++;
        var cellIndex = rowBase + x / cell;
        if (!paperA && paperB)
          leftOnly[cellIndex]++;
        else if (paperA && !paperB)
          rightOnly[cellIndex]++;
        else
          both[cellIndex]++;
      }
    }

    // With no changed pixel there are no regions and no places. TotalPixels is still kept, so
    // ChangedFraction reads 0 rather than dividing by zero.
    if (changedPixels == 0)
      return new Result(0, 0, (long)w * h, System.Array.Empty<ChangedRegion>(), sharedInk, 0);

    // A cell counts once enough of its own area differs; cells at the right and bottom edge may be smaller.
    var side = new ChangeSide?[cols * rows];
    long reportedPixels = 0;
    for (var row = 0; row < rows; row++)
    {
      var cellHeight = System.Math.Min(cell, h - row * cell);
      for (var col = 0; col < cols; col++)
      {
        var index = row * cols + col;
        var count = leftOnly[index] + rightOnly[index] + both[index];
        // An empty cell is skipped here. It can never become changed, though the merge may still
        // reach across it.
        if (count == 0)
          continue;
        var area = cellHeight * System.Math.Min(cell, w - col * cell);
        // The fill test multiplies instead of dividing, which keeps it in integers. A 4x8 edge
        // cell has an area of 32, so at 25% it needs 8 differing pixels.
        if (count * 100 >= area * cellFillPercent)
        {
          side[index] = SideOf(leftOnly[index], rightOnly[index], both[index], count);
          // Only pixels in cells that pass the fill test count as reported. Scattered differences
          // below the threshold stay in ChangedPixels alone.
          reportedPixels += count;
        }
      }
    }

    var regions = Merge(side, cols, rows, w, h, gapCells);
    var places = Gather(side, cols, rows, w, h, gapCells);

    return new Result(changedPixels, reportedPixels, (long)w * h, regions, sharedInk, differingInk, places);
  }

  /// <summary>
  /// Paints where two pages agree as they are and where they differ in each side's colour, weighted by the
  /// darkness of its ink. Width/Height are the maximum of the two images'; where one does not cover a pixel
  /// it counts as paper.
  /// </summary>
  public static OverlayImage Overlay(byte[] a, int aw, int ah, byte[] b, int bw, int bh,
    (byte Red, byte Green, byte Blue) leftColour, (byte Red, byte Green, byte Blue) rightColour,
    int tolerance = DefaultTolerance)
  {
    var w = System.Math.Max(aw, bw);
    var h = System.Math.Max(ah, bh);
    // The buffer is allocated before the size check, so an empty page yields a zero-length buffer.
    var pixels = new byte[(long)w * h * 3];
    if (w <= 0 || h <= 0)
      return new OverlayImage(pixels, 0, 0, 0, 0);

    tolerance = System.Math.Clamp(tolerance, 0, 255);
    long shared = 0, coloured = 0;

    for (var y = 0; y < h; y++)
    {
      var aInA = y < ah;
      var aInB = y < bh;
      var aRow = aInA ? y * aw * 3 : 0;
      var bRow = aInB ? y * bw * 3 : 0;
      var outRow = y * w * 3;

      for (var x = 0; x < w; x++)
      {
        // Anything outside a rendering is as empty as paper, so an extra frame reads as added or removed
        // rather than as a change over its whole area.
        var aBlue = (byte)255; var aGreen = (byte)255; var aRed = (byte)255;
        var bBlue = (byte)255; var bGreen = (byte)255; var bRed = (byte)255;
        if (aInA && x < aw)
        {
          var i = aRow + x * 3;
          aBlue = a[i]; aGreen = a[i + 1]; aRed = a[i + 2];
        }
        if (aInB && x < bw)
        {
          var i = bRow + x * 3;
          bBlue = b[i]; bGreen = b[i + 1]; bRed = b[i + 2];
        }

        var o = outRow + x * 3;
        // Tone agreement per channel, exactly as Compare's.
        if (System.Math.Abs(aBlue - bBlue) <= tolerance && System.Math.Abs(aGreen - bGreen) <= tolerance && System.Math.Abs(aRed - bRed) <= tolerance)
        {
          pixels[o] = aBlue; pixels[o + 1] = aGreen; pixels[o + 2] = aRed;
          if (!IsPaper(aBlue, aGreen, aRed, tolerance))
            shared++;
        }
        else
        {
          // Each side's own ink, by its darkness, mixed over white in that side's colour.
          var aInk = 1 - Luma(aBlue, aGreen, aRed) / 255;
          var bInk = 1 - Luma(bBlue, bGreen, bRed) / 255;
          var red = 255.0;
          var green = 255.0;
          var blue = 255.0;
          if (aInk > 0)
          {
            red = Mix(red, leftColour.Red, aInk);
            green = Mix(green, leftColour.Green, aInk);
            blue = Mix(blue, leftColour.Blue, aInk);
          }
          if (bInk > 0)
          {
            // The right colour is mixed over the result of the left one, so where both sides have
            // ink the right side dominates. Swapping the two blocks would change the overlap
            // colour.
            red = Mix(red, rightColour.Red, bInk);
            green = Mix(green, rightColour.Green, bInk);
            blue = Mix(blue, rightColour.Blue, bInk);
          }
          // Mixing values between 0 and 255 stays in range. The clamp only guards the cast to
          // byte.
          pixels[o] = (byte)System.Math.Clamp(blue, 0, 255);
          pixels[o + 1] = (byte)System.Math.Clamp(green, 0, 255);
          pixels[o + 2] = (byte)System.Math.Clamp(red, 0, 255);
          if (!IsPaper(aBlue, aGreen, aRed, tolerance) || !IsPaper(bBlue, bGreen, bRed, tolerance))
            coloured++;
        }
      }
    }

    return new OverlayImage(pixels, w, h, shared, coloured);
  }

  private static double Luma(byte blue, byte green, byte red) => (red * 77 + green * 150 + blue * 29) / 256.0;

  private static double Mix(double under, byte over, double alpha) => under * (1 - alpha) + over * alpha;

  /// <summary>
  /// Which side of a changed cell its ink lies on: both when ink on both pages, or each page's own ink,
  /// reaches <see cref="SideMajorityPercent"/> of the changed pixels; otherwise the side with more.
  /// </summary>
  private static ChangeSide SideOf(int left, int right, int both, int total)
  {
    // Percentages are compared as integer products. With 20 changed pixels the floor is 500, so 5
    // both-side pixels (5 * 100 = 500) are enough for Both.
    var floor = total * SideMajorityPercent;
    if (both * 100 >= floor)
      return ChangeSide.Both;
    if (left * 100 >= floor && right * 100 >= floor)
      return ChangeSide.Both;
    // When left and right are equal and neither reaches the floor, the cell goes to LeftOnly.
    return left < right ? ChangeSide.RightOnly : ChangeSide.LeftOnly;
  }

  private static List<ChangedRegion> Merge(ChangeSide?[] side, int cols, int rows, int w, int h, int gapCells)
  {
    // The reach is one more than the gap, so cells with up to gapCells empty cells between them
    // join. The neighbourhood is a square, so diagonal neighbours join too. With gap 2, cells up
    // to 3 apart in each axis merge.
    var reach = 1 + System.Math.Max(0, gapCells);
    var seen = new bool[side.Length];
    var regions = new List<ChangedRegion>();
    var stack = new Stack<int>();
    for (var start = 0; start < side.Length; start++)
    {
      // Only cells of the same side join a region. Regions of different sides may therefore
      // overlap, and their list follows the scan order of their first cell rather than being
      // sorted.
      if (side[start] is not ChangeSide kind || seen[start])
        continue;
      // A cell is marked seen when it is pushed, not when it is popped, so no cell is pushed
      // twice.
      seen[start] = true;
      stack.Push(start);
      int left = cols, right = -1, top = rows, bottom = -1;
      while (stack.Count > 0)
      {
        var i = stack.Pop();
        var x = i % cols;
        var y = i / cols;
        if (x < left) left = x;
        if (x > right) right = x;
        if (y < top) top = y;
        if (y > bottom) bottom = y;
        for (var dy = -reach; dy <= reach; dy++)
        for (var dx = -reach; dx <= reach; dx++)
        {
          var xx = x + dx;
          var yy = y + dy;
          if (xx < 0 || yy < 0 || xx >= cols || yy >= rows)
            continue;
          var j = yy * cols + xx;
          if (seen[j] || side[j] != kind)
            continue;
          seen[j] = true;
          stack.Push(j);
        }
      }
      // The right and bottom cells may stand beyond the page.
      var minX = (double)(left * CellSize) / w;
      var minY = (double)(top * CellSize) / h;
      // The far edge is clamped to 1. With w = 100 and a last column of 12, (12 + 1) * 8 / 100 =
      // 1.04, which becomes 1.
      var maxX = System.Math.Min(1, (double)((right + 1) * CellSize) / w);
      var maxY = System.Math.Min(1, (double)((bottom + 1) * CellSize) / h);
      regions.Add(new ChangedRegion(minX, minY, maxX - minX, maxY - minY, kind));
    }
    return regions;
  }

  private static List<ChangedPlace> Gather(ChangeSide?[] side, int cols, int rows, int w, int h, int gapCells)
  {
    var reach = 1 + System.Math.Max(0, gapCells);
    var seen = new bool[side.Length];
    var places = new List<ChangedPlace>();
    var stack = new Stack<int>();
    for (var start = 0; start < side.Length; start++)
    {
      // Unlike Merge, this joins changed cells of any side, so one place can carry several side
      // flags at once.
      if (!side[start].HasValue || seen[start])
        continue;
      seen[start] = true;
      stack.Push(start);
      int left = cols, right = -1, top = rows, bottom = -1;
      var onLeft = false;
      var onRight = false;
      var onBoth = false;
      while (stack.Count > 0)
      {
        var i = stack.Pop();
        var x = i % cols;
        var y = i / cols;
        if (x < left) left = x;
        if (x > right) right = x;
        if (y < top) top = y;
        if (y > bottom) bottom = y;
        switch (side[i])
        {
          case ChangeSide.LeftOnly: onLeft = true; break;
          case ChangeSide.RightOnly: onRight = true; break;
          // Only Both reaches the default branch here, because unset cells are never pushed.
          default: onBoth = true; break;
        }
        for (var dy = -reach; dy <= reach; dy++)
        for (var dx = -reach; dx <= reach; dx++)
        {
          var xx = x + dx;
          var yy = y + dy;
          if (xx < 0 || yy < 0 || xx >= cols || yy >= rows)
            continue;
          var j = yy * cols + xx;
          if (seen[j] || !side[j].HasValue)
            continue;
          seen[j] = true;
          stack.Push(j);
        }
      }
      // The right and bottom cells may stand beyond the page.
      var minX = (double)(left * CellSize) / w;
      var minY = (double)(top * CellSize) / h;
      var maxX = System.Math.Min(1, (double)((right + 1) * CellSize) / w);
      var maxY = System.Math.Min(1, (double)((bottom + 1) * CellSize) / h);
      places.Add(new ChangedPlace(minX, minY, maxX - minX, maxY - minY, onLeft, onRight, onBoth));
    }
    // Top-down, then left to right.
    places.Sort((p, q) => p.Y == q.Y ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
    return places;
  }
}
