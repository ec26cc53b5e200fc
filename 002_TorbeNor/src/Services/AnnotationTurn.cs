/*
 * Rotates annotations along with a page turned in quarter turns. Quarter normalises the count and
 * calls Once repeatedly. After each step it swaps the page width and height, so the next step uses
 * the rotated page's height. Once moves the callout anchors through the point rotation and then
 * handles the annotation by kind. It moves lines, recentres notes, adds 90 to the angle of
 * angle-turned kinds, or rotates ink, cloud and connection points inside the box.
 */
using System.Windows;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Sayfa 90° döndürüldüğünde açıklamaları yeni sayfa koordinatlarına taşır.
/// </summary>
public static class AnnotationTurn
{
    /// <summary>
    /// Açıklamayı verilen sayıda çeyrek tur döndürür; her adımda sayfa genişliği ve yüksekliği yer değiştirir.
    /// </summary>
    public static void Quarter(Annotation a, int quarters, double pageW, double pageH)
    {
        // Brings any count into the range 0 to 3; for example, −1 becomes 3 and 5 becomes 1.
        int q = ((quarters % 4) + 4) % 4;
        for (int i = 0; i < q; i++)
        {
            Once(a, pageH);
            (pageW, pageH) = (pageH, pageW);
        }
    }

    /// <summary>Bu türler içerikleri yerine Rotation açısıyla döndürülür.</summary>
    public static bool TurnsByAngle(AnnotationKind k) => k is AnnotationKind.Rectangle or AnnotationKind.Ellipse
        or AnnotationKind.Image or AnnotationKind.Stamp or AnnotationKind.SignaturePreview;

    private static void Once(Annotation a, double pageH)
    {
        // One quarter turn of a page of height pageH maps (x, y) to (pageH − y, x). With pageH
        // 800, the point (100, 50) goes to (750, 100).
        Point rot(double x, double y) => new Point(pageH - y, x);
        if (a.CalloutTip is Point tp) a.CalloutTip = rot(tp.X, tp.Y);
        if (a.CalloutKnee is Point kn) a.CalloutKnee = rot(kn.X, kn.Y);

        switch (a.Kind)
        {
            case AnnotationKind.Line or AnnotationKind.Arrow:
                var p1 = rot(a.X, a.Y);
                var p2 = rot(a.X2, a.Y2);
                // Bends are offsets, so only the linear part (−y, x) applies, without the pageH
                // shift.
                for (int i = 0; i < a.Bends.Count; i++)
                    a.Bends[i] = new Point(-a.Bends[i].Y, a.Bends[i].X);
                (a.Width, a.Height) = (a.Height, a.Width);
                a.X = p1.X; a.Y = p1.Y; a.X2 = p2.X; a.Y2 = p2.Y;
                if (a.Bends.Count > 0) a.NotifyBends();
                return;
            case AnnotationKind.Note:
                var cn = rot(a.X + a.Width / 2, a.Y + a.Height / 2);
                a.X = cn.X - a.Width / 2; a.Y = cn.Y - a.Height / 2;
                return;
        }

        double ow = a.Width, oh = a.Height;
        var c = rot(a.X + ow / 2, a.Y + oh / 2);

        if (TurnsByAngle(a.Kind))
        {
            // Angle-turned kinds keep their unrotated width and height; only the centre moves, and
            // Rotation gains 90 within the range 0 to 359.
            a.X = c.X - ow / 2; a.Y = c.Y - oh / 2;
            a.Rotation = (((a.Rotation + 90) % 360) + 360) % 360;
            return;
        }

        if (a.Kind == AnnotationKind.Ink && a.Ink.Count > 0)
        {
            // This rotation of the ink, cloud and connection points repeats QuarterLocal's local
            // quarter step.
            double bw = a.InkBaseWidth > 0 ? a.InkBaseWidth : ow;
            double bh = a.InkBaseHeight > 0 ? a.InkBaseHeight : oh;
            for (int i = 0; i < a.Ink.Count; i++)
                a.Ink[i] = new Point(bh - a.Ink[i].Y, a.Ink[i].X);
            if (a.InkBaseWidth > 0 || a.InkBaseHeight > 0) (a.InkBaseWidth, a.InkBaseHeight) = (bh, bw);
            a.NotifyInkChanged();
        }
        if (a.CloudPoints.Count > 0)
        {
            a.CloudPoints = a.CloudPoints.Select(p => new Point(oh - p.Y, p.X)).ToList();
            a.InvalidateCloud();
        }
        foreach (var cp in a.ConnectionPoints) (cp.U, cp.V) = (1 - cp.V, cp.U);

        // Width and height swap, and the box is recentred on the rotated centre.
        a.Width = oh; a.Height = ow;
        a.X = c.X - oh / 2; a.Y = c.Y - ow / 2;
    }
}
