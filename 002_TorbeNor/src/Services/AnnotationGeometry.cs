/*
 * Bakes a rotated annotation's rotation into its point data before it is written to PDF.
 * ForWriting is the entry point, and TurnsIntoPoints tests the same kind conditions without
 * looking at the angle. Rectangles, ellipses and clouds are reduced by Outline to an ordered point
 * list, rotated by the function from Turn, and rebuilt as a Cloud carrying those points. Ink
 * strokes are scaled, rotated and rebased instead. Both paths recompute the bounding box from the
 * rotated points and copy style and identity through Copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// หมุนรูปทรงลงใน geometry จริง (จุดของกรอบ/วงรี/เมฆ และเส้นหมึก) ก่อนเขียนลง PDF
/// แทนการอาศัยการหมุนด้วยเมทริกซ์ของ appearance
/// </summary>
public static class AnnotationGeometry
{
    /// <summary>รูปที่จะเขียนลง PDF (หมุนแล้วลงใน geometry) — เมื่อไม่หมุน → ตัวเองทั้งตัว</summary>
    public static Annotation ForWriting(Annotation a)
    {
        // A whole-turn angle (0, 360, −720, …) returns the same instance unchanged. Unsupported
        // kinds, and Ink with no points, are also returned as-is, still unrotated.
        if (Math.Abs(a.Rotation % 360) < 1e-9) return a;
        return a.Kind switch
        {
            AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Cloud =>
                TurnedOutline(a),
            AnnotationKind.Ink when a.Ink.Count > 0 => TurnedInk(a),
            _ => a
        };
    }

    /// <summary>
    /// Matches the kinds ForWriting converts, regardless of the rotation angle.
    /// </summary>
    public static bool TurnsIntoPoints(Annotation a) => a.Kind is AnnotationKind.Rectangle or AnnotationKind.Ellipse or AnnotationKind.Cloud
                                                     || (a.Kind == AnnotationKind.Ink && a.Ink.Count > 0);

    private static Func<Point, Point> Turn(Annotation a)
    {
        double cx = a.X + a.Width / 2, cy = a.Y + a.Height / 2;
        double rad = a.Rotation * Math.PI / 180, c = Math.Cos(rad), s = Math.Sin(rad);
        // Rotates about the box centre by Rotation degrees; with y pointing down, a positive angle
        // turns clockwise on screen. Example: box 0,0 100×50 has centre (50,25), and at 90° the
        // point (100,25) maps to (50,75).
        return p => new Point(cx + (p.X - cx) * c - (p.Y - cy) * s, cy + (p.X - cx) * s + (p.Y - cy) * c);
    }

    private static Annotation TurnedOutline(Annotation a)
    {
        var turn = Turn(a);
        var raw = Outline(a).Select(p => turn(new Point(a.X + p.X, a.Y + p.Y))).ToList();
        var (x0, y0, _, _) = Bounds(raw);
        // The new box is the min/max of the rotated points, with width and height floored at 1 so
        // a degenerate shape still gets a usable frame.
        double w = Math.Max(1, Bounds(raw).maxX - x0), h = Math.Max(1, Bounds(raw).maxY - y0);
        var b = Copy(a, AnnotationKind.Cloud);      // เขียนเป็นรูปหลายเหลี่ยมผ่าน Cloud + CloudPoints
        b.X = x0; b.Y = y0; b.Width = w; b.Height = h;
        b.StraightPoly = a.Kind != AnnotationKind.Cloud || a.StraightPoly;      // กรอบ/วงรี = เส้นตรง; เมฆคงค่าเดิม
        b.CloudPoints = raw.Select(p => new Point(p.X - x0, p.Y - y0)).ToList();  // จุดเทียบมุมซ้ายบนของกรอบใหม่
        b.HatchFrame = (turn(new Point(a.X, a.Y)), a.Rotation); // มุมต้นทางที่หมุนแล้ว + มุมหมุน สำหรับวางลายแรเงา
        return b;
    }

    /// <summary>เส้นขอบของรูปเป็นจุดตามลำดับ ในพิกัดภายในกรอบ</summary>
    private static List<Point> Outline(Annotation a)
    {
        double w = a.Width, h = a.Height;
        // A cloud uses its own points only if it has at least three. Otherwise, like an unrounded
        // rectangle, it falls through to the four box corners.
        if (a.Kind == AnnotationKind.Cloud && a.CloudPoints.Count >= 3) return a.CloudPoints.ToList();
        if (a.Kind == AnnotationKind.Ellipse)
            return Enumerable.Range(0, 96).Select(i => { double t = 2 * Math.PI * i / 96;
                return new Point(w / 2 + (w / 2) * Math.Cos(t), h / 2 + (h / 2) * Math.Sin(t)); }).ToList();
        // Example: a 100×50 rectangle asking for radius 40 is clamped to 25. It then gets four
        // 9-point quarter arcs (36 points) running clockwise from the top edge through each
        // corner.
        double r = a.Kind == AnnotationKind.Rectangle ? Math.Clamp(a.CornerRadius, 0, Math.Min(w, h) / 2) : 0;
        if (r <= 0.01) return new List<Point> { new(0, 0), new(w, 0), new(w, h), new(0, h) };
        var pts = new List<Point>(); void Arc(double cx, double cy, double from)
        { for (int i = 0; i <= 8; i++) { double t = (from + 90.0 * i / 8) * Math.PI / 180; pts.Add(new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t))); } }
        Arc(w - r, r, 270); Arc(w - r, h - r, 0); Arc(r, h - r, 90); Arc(r, r, 180);
        return pts;
    }

    private static Annotation TurnedInk(Annotation a)
    {
        var turn = Turn(a);
        double sx = a.InkScaleX, sy = a.InkScaleY;
        // Stored ink points are scaled by InkScaleX/Y, offset to page position and rotated. The
        // resulting box becomes the new base size, so the copy needs no further scaling.
        var world = a.Ink.Select(p => turn(new Point(a.X + p.X * sx, a.Y + p.Y * sy))).ToList();
        var (x0, y0, maxX, maxY) = Bounds(world);
        var pts = world.Select(p => new Point(p.X - x0, p.Y - y0)).ToList();
        var b = Copy(a, AnnotationKind.Ink, pts);
        b.X = x0; b.Y = y0; b.Width = Math.Max(1, maxX - x0); b.Height = Math.Max(1, maxY - y0);
        b.InkBaseWidth = b.Width; b.InkBaseHeight = b.Height;
        return b;
    }

    /// <summary>
    /// Min/Max throw on an empty list. The callers are safe because Outline always returns points
    /// and TurnedInk only runs when Ink is non-empty.
    /// </summary>
    private static (double x0, double y0, double maxX, double maxY) Bounds(List<Point> pts)
        => (pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));

    /// <summary>
    /// Carries over identity and style fields only. Any field not listed, including Rotation and
    /// CornerRadius, keeps the value a new Annotation starts with.
    /// </summary>
    private static Annotation Copy(Annotation a, AnnotationKind kind, List<Point>? ink = null) => new()
    {
        Kind = kind,
        Id = a.Id,
        ForeignName = a.ForeignName,
        ForeignNameOf = a.ForeignNameOf,
        Ink = ink ?? new List<Point>(),
        IsHighlighter = a.IsHighlighter, Color = a.Color, StrokeThickness = a.StrokeThickness, StrokeStyle = a.StrokeStyle, Opacity = a.Opacity,
        HasFill = a.HasFill, FillColor = a.FillColor, FillOpacity = a.FillOpacity, FillPattern = a.FillPattern, HatchSpacing = a.HatchSpacing,
        CloudBump = a.CloudBump, Text = a.Text, NoteRc = a.NoteRc, ForeignAuthor = a.ForeignAuthor, ForeignSubject = a.ForeignSubject,
        ForeignIntent = a.ForeignIntent, MarkLineY = a.MarkLineY, MarkLineWidth = a.MarkLineWidth
    };
}
