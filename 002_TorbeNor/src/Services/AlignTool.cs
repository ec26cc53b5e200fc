using System.Windows;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>Lining up selected annotations: where each one's outline lies, and moving it.</summary>
public static class AlignTool
{
    /// <summary>The edge, centre or spacing a group is lined up by.</summary>
    public enum Kind { Left, Center, Right, Top, Middle, Bottom, SpaceAcross, SpaceDown }

    /// <summary>
    /// The box an annotation covers on the page: a line's ends and bends, a box turned by its
    /// rotation, and a callout's points.
    /// </summary>
    public static Rect Bounds(Annotation a)
    {
        var r = Rect.Empty;
        if (!a.IsBox) foreach (var p in a.PathPoints()) r.Union(p);
        else
        {
            r = new Rect(a.X, a.Y, Math.Max(0, a.Width), Math.Max(0, a.Height));
            if (a.Rotation % 360 != 0)
                r = Rect.Transform(r, new System.Windows.Media.RotateTransform(a.Rotation, a.X + a.Width / 2, a.Y + a.Height / 2).Value);
        }
        if (a.CalloutTip is Point t) r.Union(t);
        if (a.CalloutKnee is Point k) r.Union(k);
        return r;
    }

    /// <summary>Moves the annotation by dx, dy: its box, or both ends of a line (bends, strokes
    /// and corners are relative and go along). A callout's points move with <see cref="Annotation.ShiftCallout"/>.</summary>
    public static void Move(Annotation a, double dx, double dy)
    {
        a.X += dx;
        a.Y += dy;
        if (a.IsBox) return;
        a.X2 += dx;
        a.Y2 += dy;
    }
}
