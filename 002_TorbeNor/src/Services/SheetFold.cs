/*
 * Computes a page-turn fold from drag progress and grab height, then answers the geometry and
 * shading questions needed to draw it. Build places the lifted corner and takes the crease as the
 * perpendicular bisector of grab-to-corner. It measures how far the page reaches past that crease
 * and sizes a roll whose radius changes linearly along the crease. Angle, Project and Lift map a
 * point's depth behind the crease onto that roll. Wedge clips the page rectangle to the band
 * between two roll angles, and Strips with Slice cut the far half of the roll into
 * chord-approximated bands, each shaded by ShadeAt.
 */
namespace TorbeNor.Services;

using System;
using System.Collections.Generic;

/// <summary>
/// Geometry of one page fold for the page-turn animation: the grab point,
/// the lifted corner, the crease line (<see cref="Across"/> / <see cref="Along"/>),
/// the curl radius and its cone, plus the shading of the curled strips.
/// </summary>
public sealed class SheetFold
{
    public const double SwingLead = 0.42;
    public const double DragSteer = 0.9;
    public const double MaxLean = 0.62;
    /// <summary>
    /// Caps the roll radius as a share of page width, scaled by openness; RollShare limits the
    /// widest half-turn to 45% of the fold depth.
    /// </summary>
    public const double RollRadius = 0.062;
    public const double RollShare = 0.45;
    public const double ConeMax = 0.85;
    private const double LightZ = 0.9;
    public const double Sky = 0.7;
    public const double Sun = 0.3;
    public const double SkyOpen = 0.7;
    public const double Gloss = 0.1;
    public const double GlossHardness = 26d;
    /// <summary>
    /// Buffer size for Wedge: clipping the four-corner rectangle by two half-planes adds at most
    /// one corner per pass, so six fit.
    /// </summary>
    public const int WedgeCorners = 8;
    public const double BandWidth = 1.4;

    private SheetFold()
    {
    }

    public bool Active { get; private init; }

    public FoldPt Grab { get; private init; }

    public FoldPt Corner { get; private init; }

    public FoldPt Mid { get; private init; }

    public FoldPt Across { get; private init; }

    public FoldPt Along { get; private init; }

    public double Radius { get; private init; }

    public double RadiusSlope { get; private init; }

    public double Cone { get; private init; }

    public double Depth { get; private init; }

    public double SideMin { get; private init; }

    public double SideMax { get; private init; }

    public double Openness { get; private init; }

    public double CreaseAngle => Math.Atan2(Along.Y, Along.X);

    /// <summary>
    /// Arc length of a half-turn on the widest part of the roll, where RadiusAt reaches
    /// Radius·(1+Cone); a Depth beyond it makes HasFlatBack true.
    /// </summary>
    public double RollEnd => Math.PI * Radius * (1d + Cone);

    public double RadiusAt(double along)
    {
        return Math.Max(0d, Radius + RadiusSlope * along);
    }

    /// <summary>
    /// Turns a depth behind the crease into a roll angle as arc length over radius; with no roll
    /// the page is either flat (0) or folded straight over (π).
    /// </summary>
    public double Angle(double depth, double along)
    {
        double radius = RadiusAt(along);
        if (radius > 1e-06)
        {
            return depth / radius;
        }
        return depth > 0d ? Math.PI : 0d;
    }

    /// <summary>
    /// Positive when p lies deeper than the arc that reaches angle at p's own radius; it is linear
    /// in p, so its zero set is a straight line that ClipHalf can clip against.
    /// </summary>
    public double PastAngle(FoldPt p, double angle)
    {
        FoldPt offset = p - Mid;
        return -offset.Dot(Across) - angle * RadiusAt(offset.Dot(Along));
    }

    /// <summary>
    /// Across-crease offset of a point after rolling: −r·sin θ on the roll, and past θ = π the flat
    /// back continues as depth − πr, so the two pieces meet at 0. With r = 10, depth 5π gives θ =
    /// π/2 and −10; depth 40 gives 40 − 31.4 = 8.6.
    /// </summary>
    public double Project(double depth, double along)
    {
        double radius = RadiusAt(along);
        if (radius <= 1e-06)
        {
            return depth;
        }
        double angle = depth / radius;
        if (angle >= Math.PI)
        {
            return depth - Math.PI * radius;
        }
        return -radius * Math.Sin(angle);
    }

    /// <summary>
    /// Height above the page: 0 at the crease, 2r at the top of the half-turn and beyond it;
    /// negative depth stays on the page.
    /// </summary>
    public double Lift(double depth, double along)
    {
        double radius = RadiusAt(along);
        if (radius <= 1e-06)
        {
            return 0d;
        }
        double angle = Math.Min(Math.Max(0d, depth) / radius, Math.PI);
        return (1d - Math.Cos(angle)) * radius;
    }

    /// <summary>
    /// Allocating wrapper over the buffer version; returns an empty array when the clipped area
    /// collapses below a triangle.
    /// </summary>
    public FoldPt[] Wedge(double from, double to, double width, double height)
    {
        FoldPt[] buffer = new FoldPt[WedgeCorners];
        int count = Wedge(from, to, width, height, buffer);
        if (count < 3)
        {
            return Array.Empty<FoldPt>();
        }
        FoldPt[] result = new FoldPt[count];
        Array.Copy(buffer, result, count);
        return result;
    }

    /// <summary>
    /// Clips the page rectangle to points past angle from and, unless to is +∞, not past angle to.
    /// The two stack buffers swap roles between passes, and into must have room for the returned
    /// count.
    /// </summary>
    public int Wedge(double from, double to, double width, double height, FoldPt[] into)
    {
        Span<FoldPt> first = stackalloc FoldPt[WedgeCorners];
        Span<FoldPt> second = stackalloc FoldPt[WedgeCorners];
        first[0] = new FoldPt(0d, 0d);
        first[1] = new FoldPt(width, 0d);
        first[2] = new FoldPt(width, height);
        first[3] = new FoldPt(0d, height);
        int count = ClipHalf(first, 4, from, 1d, second);
        Span<FoldPt> result = second;
        if (count >= 3 && !double.IsPositiveInfinity(to))
        {
            count = ClipHalf(second, count, to, -1d, first);
            result = first;
        }
        if (count < 3)
        {
            return 0;
        }
        for (int i = 0; i < count; i++)
        {
            into[i] = result[i];
        }
        return count;
    }

    /// <summary>
    /// One Sutherland–Hodgman pass keeps vertices with sign·PastAngle ≥ 0. On each edge that
    /// changes side it inserts the crossing point, interpolated by the ratio of the two signed
    /// distances.
    /// </summary>
    private int ClipHalf(Span<FoldPt> poly, int n, double angle, double sign, Span<FoldPt> outp)
    {
        int count = 0;
        for (int i = 0; i < n; i++)
        {
            FoldPt current = poly[i];
            FoldPt next = poly[(i + 1) % n];
            double currentSide = sign * PastAngle(current, angle);
            double nextSide = sign * PastAngle(next, angle);
            if (currentSide >= 0d)
            {
                outp[count++] = current;
            }
            if (currentSide >= 0d != nextSide >= 0d)
            {
                outp[count++] = current + (next - current) * (currentSide / (currentSide - nextSide));
            }
        }
        return count;
    }

    /// <summary>
    /// How far the flat back reaches beyond the roll at the deepest page corner.
    /// </summary>
    public double Lead => Math.Max(0d, Depth - Math.PI * RadiusAt(DeepAlong));

    public double DeepAlong { get; private init; }

    public bool HasFlatBack => Active && Depth > RollEnd;

    public FoldStrip FlatBack => Slice(Math.PI, Math.PI);

    public double Behind(FoldPt p)
    {
        return -(p - Mid).Dot(Across);
    }

    /// <summary>
    /// Progress and grab height are clamped to [0,1]; pages of one unit or less, or a corner that
    /// has not moved, yield Flat.
    /// </summary>
    public static SheetFold Build(double progress, double grabY, double dragDy, double width, double height, bool spineOnLeft)
    {
        if (width <= 1d || height <= 1d)
        {
            return Flat;
        }
        double pull = Math.Clamp(progress, 0d, 1d);
        double grabFraction = Math.Clamp(grabY, 0d, 1d);
        double openness = PageFlip.Openness(pull);
        double spineX = spineOnLeft ? 0d : width;
        double outerX = spineOnLeft ? width : 0d;
        double direction = spineOnLeft ? -1d : 1d;
        FoldPt grab = new FoldPt(outerX, grabFraction * height);
        FoldPt spinePoint = new FoldPt(spineX, grab.Y);
        // At full progress the corner travels two page widths toward the spine. Lean tilts it by
        // grab height and vertical drag, scaled by openness and held within 0.62 of the travel.
        double travel = direction * 2d * width * pull;
        double lean = SwingLead * height * (0.5 - grabFraction) * openness + Math.Clamp(dragDy, -height, height) * DragSteer * openness;
        double maxLean = MaxLean * Math.Abs(travel);
        lean = Math.Clamp(lean, -maxLean, maxLean);
        FoldPt corner = new FoldPt(grab.X + travel, grab.Y + lean);
        FoldPt fromSpine = corner - spinePoint;
        double spineDistance = fromSpine.Length;
        // Keeps the corner no farther from the spine point than the page is wide.
        if (spineDistance > width && spineDistance > 1e-09)
        {
            corner = spinePoint + fromSpine * (width / spineDistance);
        }
        FoldPt move = corner - grab;
        double moveLength = move.Length;
        if (moveLength < 1e-06)
        {
            return Flat;
        }
        FoldPt across = move * (1d / moveLength);
        // Across points from grab to corner and Along is it turned a quarter-turn; the crease
        // through mid is their perpendicular bisector, so folding maps grab onto corner.
        FoldPt along = new FoldPt(-across.Y, across.X);
        FoldPt mid = grab + move * 0.5;
        double depth = 0d;
        double deepAlong = 0d;
        double sideMin = double.MaxValue;
        double sideMax = double.MinValue;
        // Depth is the largest distance of any page corner on the grab side of the crease, stored
        // with its along coordinate; SideMin and SideMax bound the page along the crease.
        foreach (FoldPt pageCorner in new FoldPt[] { new FoldPt(0d, 0d), new FoldPt(width, 0d), new FoldPt(0d, height), new FoldPt(width, height) })
        {
            FoldPt offset = pageCorner - mid;
            double alongOffset = offset.Dot(along);
            if (-offset.Dot(across) > depth)
            {
                depth = -offset.Dot(across);
                deepAlong = alongOffset;
            }
            sideMin = Math.Min(sideMin, alongOffset);
            sideMax = Math.Max(sideMax, alongOffset);
        }
        // Cone is 0 for a centre grab and 0.85 at the top or bottom edge.
        double cone = ConeMax * Math.Abs(2d * grabFraction - 1d);
        // Example: width 400 with openness 1 caps the radius at 24.8, while depth 100 with no cone
        // allows 0.45·100/π ≈ 14.3, so 14.3 is used; radii under a quarter unit become 0.
        double radius = Math.Max(0d, Math.Min(RollRadius * width * openness, RollShare * depth / (Math.PI * (1d + cone))));
        if (radius < 0.25)
        {
            radius = 0d;
        }
        double reach = Math.Max(Math.Abs(sideMin), Math.Abs(sideMax));
        // The slope makes the radius reach Radius·(1+Cone) at the farther crease end; the other
        // end then stays at least Radius·(1−Cone).
        double slopeSign = Math.Abs(sideMax) >= Math.Abs(sideMin) ? 1d : -1d;
        return new SheetFold
        {
            Active = depth > 0.5,
            Grab = grab,
            Corner = corner,
            Mid = mid,
            Across = across,
            Along = along,
            Radius = radius,
            Cone = cone,
            RadiusSlope = reach > 1e-06 ? radius * cone * slopeSign / reach : 0d,
            Depth = depth,
            DeepAlong = deepAlong,
            SideMin = sideMin,
            SideMax = sideMax,
            Openness = openness
        };
    }

    /// <summary>
    /// With a roll, splits angles π/2 to π into bands whose sines fall in equal steps, so each
    /// covers an equal share of projected width. The slice count follows radius over BandWidth, at
    /// least 2 and at most rollSlices when that exceeds 2. For 4 slices the breaks are π − asin
    /// 0.75, 0.5, 0.25, then π. The flat back closes the list.
    /// </summary>
    public FoldStrip[] Strips(int rollSlices)
    {
        if (!Active)
        {
            return Array.Empty<FoldStrip>();
        }
        if (Radius <= 1e-06)
        {
            return new FoldStrip[] { Slice(Math.PI, Math.PI) };
        }
        int slices = Math.Clamp((int)Math.Ceiling(Math.Max(RadiusAt(SideMin), RadiusAt(SideMax)) / BandWidth), 2, Math.Max(2, rollSlices));
        List<FoldStrip> strips = new List<FoldStrip>(slices + 1);
        double start = Math.PI / 2d;
        for (int i = 1; i <= slices; i++)
        {
            double end = i == slices ? Math.PI : Math.PI - Math.Asin(Math.Clamp(1d - (double)i / slices, 0d, 1d));
            if (end > start)
            {
                strips.Add(Slice(start, end));
            }
            start = end;
        }
        strips.Add(Slice(Math.PI, Math.PI));
        return strips.ToArray();
    }

    /// <summary>
    /// Replaces −sin θ over [from, to] by its chord offset + slope·θ and hands FoldStrip those
    /// coefficients scaled by the radius terms. The flat back uses slope 1 and offset −π, which
    /// times r gives depth − πr, as in Project.
    /// </summary>
    private FoldStrip Slice(double from, double to)
    {
        double middle = (from + to) / 2d;
        double slope;
        double offset;
        if (from >= Math.PI - 1e-09 || Radius <= 1e-06)
        {
            slope = 1d;
            offset = -Math.PI;
        }
        else
        {
            slope = (Math.Sin(from) - Math.Sin(to)) / (to - from);
            offset = -(Math.Sin(from) + slope * from);
        }
        return new FoldStrip(from, to, -slope, offset * RadiusSlope, offset * Radius, middle, ShadeAt(middle));
    }

    /// <summary>
    /// The roll's normal at angle has height −cos θ and tilt −sin θ toward Across, pointing
    /// straight up at π. Sky, sun and gloss light are summed and divided by FlatLight, so a flat
    /// surface scores 0, darker ones up to 1 and brighter ones down to −1.
    /// </summary>
    public double ShadeAt(double angle)
    {
        double up = -Math.Cos(angle);
        double side = -Math.Sin(angle);
        double diffuse = side * Across.Dot(LightUnitXY) + up * LightUnitZ;
        double specular = side * Across.Dot(HalfUnitXY) + up * HalfUnitZ;
        double light = Sky * (SkyOpen + (1d - SkyOpen) * up) + Sun * Math.Max(0d, diffuse) + Gloss * Math.Pow(Math.Max(0d, specular), GlossHardness);
        return Math.Clamp(1d - light / FlatLight, -1d, 1d);
    }

    /// <summary>
    /// Unit light direction and the half vector between it and +Z. These are declared before
    /// FlatLight and ShadowThrow, which read them during static initialization.
    /// </summary>
    private static readonly FoldPt LightXY = new FoldPt(-0.34, -0.28);
    private static readonly double LightLen = Math.Sqrt(LightXY.X * LightXY.X + LightXY.Y * LightXY.Y + LightZ * LightZ);
    private static readonly FoldPt LightUnitXY = LightXY * (1d / LightLen);
    private static readonly double LightUnitZ = LightZ / LightLen;
    private static readonly double HalfLen = Math.Sqrt(LightUnitXY.X * LightUnitXY.X + LightUnitXY.Y * LightUnitXY.Y + (LightUnitZ + 1d) * (LightUnitZ + 1d));
    private static readonly FoldPt HalfUnitXY = LightUnitXY * (1d / HalfLen);
    private static readonly double HalfUnitZ = (LightUnitZ + 1d) / HalfLen;
    private static readonly double FlatLight = Sky + Sun * LightUnitZ + Gloss * Math.Pow(HalfUnitZ, GlossHardness);

    /// <summary>
    /// All defaults: inactive, with zero geometry.
    /// </summary>
    public static SheetFold Flat { get; } = new SheetFold();

    /// <summary>
    /// Shadow offset per unit of height above the page, found by casting along the light direction
    /// onto the page.
    /// </summary>
    public static FoldPt ShadowThrow { get; } = new FoldPt(-LightXY.X / LightZ, -LightXY.Y / LightZ);
}
