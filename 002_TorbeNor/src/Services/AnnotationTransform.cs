/*
 * Moves an annotation through any page-point mapping. Apply branches by kind. Lines and arrows
 * have their endpoints and bends mapped directly, and notes are only recentred. Other kinds are
 * tested by Decompose at their centre. If the local change there is a mirror, quarter turns and a
 * uniform scale, the annotation is rebuilt in its own frame by MirrorLocal, QuarterLocal and
 * ScaleLocal. Otherwise its stored points are remapped by MapPoints, or its box is scaled about
 * the mapped centre.
 */
using System.Windows;
using TorbeNor.Models;

namespace TorbeNor.Services;

public static class AnnotationTransform
{
    public static void Apply(Annotation a, Func<Point, Point> map)
    {
        if (a.Kind is AnnotationKind.Line or AnnotationKind.Arrow)
        {
            var p1 = map(new Point(a.X, a.Y));
            var p2 = map(new Point(a.X2, a.Y2));
            // Stroke width follows the area scale at the line's midpoint. A map that doubles both
            // axes gives det 4 and scale 2, so a thickness of 1.5 becomes 3.
            double jac = Decompose(map, new Point((a.X + a.X2) / 2, (a.Y + a.Y2) / 2)).scale;
            for (int i = 0; i < a.Bends.Count; i++)
            {
                // Bends are offsets from the start point, so each one is made into a page point,
                // mapped, and stored again as an offset from the mapped start p1.
                var b = map(new Point(a.X + a.Bends[i].X, a.Y + a.Bends[i].Y));
                a.Bends[i] = new Point(b.X - p1.X, b.Y - p1.Y);
            }
            a.X = p1.X; a.Y = p1.Y; a.X2 = p2.X; a.Y2 = p2.Y;
            if (a.Bends.Count > 0) a.NotifyBends();
            a.StrokeThickness *= jac;
            return;
        }
        // Callout anchors are absolute page points and are mapped directly for every non-line
        // kind, notes included.
        if (a.CalloutTip is Point tp) a.CalloutTip = map(tp);
        if (a.CalloutKnee is Point kn) a.CalloutKnee = map(kn);

        var c = new Point(a.X + a.Width / 2, a.Y + a.Height / 2);
        var nc = map(c);
        var (quarters, mirror, scale, similar) = Decompose(map, c);

        // Notes keep their size and orientation; only their centre follows the map.
        if (a.Kind == AnnotationKind.Note)
        {
            a.X = nc.X - a.Width / 2;
            a.Y = nc.Y - a.Height / 2;
            return;
        }
        if (!similar)
        {
            // The point lists are turned into page coordinates without applying Rotation, so they
            // are remapped only for unrotated shapes. Rotated shapes and shapes without points
            // fall back to a uniform resize about the mapped centre.
            if (a.Rotation == 0 && ((a.Kind == AnnotationKind.Ink && a.Ink.Count > 0)
                                    || a.CloudPoints.Count > 0))
                MapPoints(a, map);
            else
            {
                a.Width *= scale;
                a.Height *= scale;
                a.X = nc.X - a.Width / 2;
                a.Y = nc.Y - a.Height / 2;
            }
            ScaleStyle(a, scale);
            return;
        }

        // Decompose matches a flip applied before the quarter turns, so the mirror runs first,
        // then the turns, then the scale. Last, the box is recentred on the mapped centre.
        if (mirror) MirrorLocal(a);
        for (int k = 0; k < quarters; k++) QuarterLocal(a);
        ScaleLocal(a, scale);
        a.X = nc.X - a.Width / 2;
        a.Y = nc.Y - a.Height / 2;
    }

    /// <summary>Dönüşümün verilen noktadaki yerel Jacobian'ını çeyrek dönüş, ayna ve
    /// tek tip ölçeğe ayırır; bunlarla ifade edilemiyorsa similar false döner.</summary>
    internal static (int quarters, bool mirror, double scale, bool similar) Decompose(
        Func<Point, Point> map, Point at)
    {
        // Unit-step differences give the images of the x and y unit vectors, which are the columns
        // of the local Jacobian. det is its area factor and scale is the square root of that.
        var o = map(at);
        var u = map(new Point(at.X + 1, at.Y)) - o;
        var v = map(new Point(at.X, at.Y + 1)) - o;
        double det = u.X * v.Y - u.Y * v.X;
        double scale = Math.Sqrt(Math.Abs(det));
        // A collapsed map has no orientation, so it reports no similarity and a neutral scale of
        // 1.
        if (scale < 1e-9) return (0, false, 1, false);
        var uu = u / scale;
        var uv = v / scale;
        // Tries all eight combinations of an optional x-flip followed by 0 to 3 quarter steps (x,
        // y) → (−y, x), compared with a 1e-3 tolerance. For example, u = (0, 2) and v = (−2, 0)
        // give scale 2 and match mirror 0 with q 1.
        for (int mirror = 0; mirror < 2; mirror++)
            for (int q = 0; q < 4; q++)
            {
                var ex = new Vector(mirror == 1 ? -1 : 1, 0);
                var ey = new Vector(0, 1);
                for (int i = 0; i < q; i++)
                {
                    ex = new Vector(-ex.Y, ex.X);
                    ey = new Vector(-ey.Y, ey.X);
                }
                if ((ex - uu).Length < 1e-3 && (ey - uv).Length < 1e-3)
                    return (q, mirror == 1, scale, true);
            }
        // Shear or unequal scaling matches no candidate, but mirror still reports whether the
        // orientation flipped.
        return (0, det < 0, scale, false);
    }

    private static void MirrorLocal(Annotation a)
    {
        // Negates the angle into the range 0 to 359: 30 becomes 330, −30 becomes 30, and 0 stays
        // 0.
        a.Rotation = (360 - a.Rotation % 360) % 360;
        if (AnnotationTurn.TurnsByAngle(a.Kind)) return;
        if (a.Kind == AnnotationKind.Ink && a.Ink.Count > 0)
        {
            // Ink points are measured in the base box when one is recorded, otherwise in the
            // current width.
            double bw = a.InkBaseWidth > 0 ? a.InkBaseWidth : a.Width;
            for (int i = 0; i < a.Ink.Count; i++)
                a.Ink[i] = new Point(bw - a.Ink[i].X, a.Ink[i].Y);
            a.NotifyInkChanged();
        }
        if (a.CloudPoints.Count > 0)
        {
            double w = a.Width;
            a.CloudPoints = a.CloudPoints.Select(p => new Point(w - p.X, p.Y)).ToList();
            a.InvalidateCloud();
        }
        // Connection points are fractions of the box, so a horizontal flip reverses U.
        foreach (var c in a.ConnectionPoints) c.U = 1 - c.U;
    }

    private static void QuarterLocal(Annotation a)
    {
        if (AnnotationTurn.TurnsByAngle(a.Kind))
        {
            a.Rotation = (a.Rotation + 90) % 360;
            return;
        }
        double ow = a.Width, oh = a.Height;
        if (a.Kind == AnnotationKind.Ink && a.Ink.Count > 0)
        {
            double bw = a.InkBaseWidth > 0 ? a.InkBaseWidth : ow;
            double bh = a.InkBaseHeight > 0 ? a.InkBaseHeight : oh;
            // A quarter step maps local (x, y) to (h − y, x), the same (−y, x) step that Decompose
            // tests. The box's width and height then swap.
            for (int i = 0; i < a.Ink.Count; i++)
                a.Ink[i] = new Point(bh - a.Ink[i].Y, a.Ink[i].X);
            // The base dimensions are swapped only if they were recorded, so ink without a base
            // keeps using its current size.
            if (a.InkBaseWidth > 0 || a.InkBaseHeight > 0) (a.InkBaseWidth, a.InkBaseHeight) = (bh, bw);
            a.NotifyInkChanged();
        }
        if (a.CloudPoints.Count > 0)
        {
            a.CloudPoints = a.CloudPoints.Select(p => new Point(oh - p.Y, p.X)).ToList();
            a.InvalidateCloud();
        }
        foreach (var c in a.ConnectionPoints) (c.U, c.V) = (1 - c.V, c.U);
        a.Width = oh;
        a.Height = ow;
    }

    private static void ScaleLocal(Annotation a, double s)
    {
        // A scale within 1e-9 of 1 leaves the annotation unchanged, style included.
        if (Math.Abs(s - 1) < 1e-9) return;
        // Ink points are not rescaled here. If no base box is recorded yet, the current size is
        // stored as the base before Width and Height grow, so the points stay in their old frame.
        if (a.Kind == AnnotationKind.Ink && a.InkBaseWidth <= 0 && a.Ink.Count > 0)
        {
            a.InkBaseWidth = a.Width;
            a.InkBaseHeight = a.Height;
        }
        if (a.CloudPoints.Count > 0)
        {
            a.CloudPoints = a.CloudPoints.Select(p => new Point(p.X * s, p.Y * s)).ToList();
            a.InvalidateCloud();
        }
        a.Width *= s;
        a.Height *= s;
        ScaleStyle(a, s);
    }

    /// <summary>Çizgi kalınlığı, köşe yarıçapı, bulut çıkıntısı ve serbest metnin yazı
    /// boyutunu ölçekle çarpar.</summary>
    private static void ScaleStyle(Annotation a, double s)
    {
        if (Math.Abs(s - 1) < 1e-9) return;
        a.StrokeThickness *= s;
        a.CornerRadius    *= s;
        a.CloudBump       *= s;
        if (a.Kind == AnnotationKind.FreeText) a.FontSize *= s;
    }

    private static void MapPoints(Annotation a, Func<Point, Point> map)
    {
        bool ink = a.Kind == AnnotationKind.Ink && a.Ink.Count > 0;
        // Ink points are scaled into the current box with InkScaleX and InkScaleY, while cloud
        // points are used as stored. Both are then offset by the box origin to reach page
        // coordinates.
        double sx = ink ? a.InkScaleX : 1, sy = ink ? a.InkScaleY : 1;
        var mapped = (ink ? a.Ink : a.CloudPoints)
            .Select(p => map(new Point(a.X + p.X * sx, a.Y + p.Y * sy))).ToList();
        // The list is never empty here, because Apply calls this only when ink or cloud points
        // exist.
        double x0 = mapped.Min(p => p.X), y0 = mapped.Min(p => p.Y);
        double x1 = mapped.Max(p => p.X), y1 = mapped.Max(p => p.Y);
        var local = mapped.Select(p => new Point(p.X - x0, p.Y - y0)).ToList();
        a.X = x0; a.Y = y0;
        // The bounding box of the mapped points becomes the new frame. The 1-unit minimum stops a
        // stroke that maps to a straight line from getting zero width or height.
        a.Width = Math.Max(1, x1 - x0);
        a.Height = Math.Max(1, y1 - y0);
        if (ink)
        {
            for (int i = 0; i < local.Count; i++) a.Ink[i] = local[i];
            // The new base box equals the new size, because the points were rebased into it.
            a.InkBaseWidth = a.Width; a.InkBaseHeight = a.Height;
            a.NotifyInkChanged();
        }
        else
        {
            a.CloudPoints = local;
            a.InvalidateCloud();
        }
    }
}
