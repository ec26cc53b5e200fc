using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// Pen rendering: drawing attributes per pen style and a speed-derived pressure profile.
///
///   - Plain       round, constant 2.6 pt, pressure ignored
///   - Weighted    round, 3.6 pt, speed -&gt; PressureFactor over [0.15, 0.95]
///   - Fountain    rectangular 1.2 x 6 pt nib rotated 45 deg, pressure ignored
/// </summary>
public static class PenStyles
{
    public const double PlainWidth = 2.6;
    public const double VariableWidth = 3.6;
    public const double NibWidth      = 1.2;
    public const double NibHeight     = 6.0;
    public const double NibAngleDegrees = 45.0;

    // Pressure model. Speed is points per second between samples; faster strokes
    // back pressure off toward MinPressure.
    public const float MinPressure = 0.15f;
    public const float MaxPressure = 0.95f;

    // At or below this speed a sample gets MaxPressure.
    public const double SlowSpeed = 187.5;

    // At or above this speed a sample gets MinPressure.
    public const double FastSpeed = 2000.0;

    // Arc length of the window the speed is measured over, centred on each sample.
    public const double SmoothArc = 14.0;

    // Sample rate assumed when a stroke's duration gives none; measured rates are clamped.
    public const double NominalRate = 125.0;
    public const double MinRate     = 20.0;
    public const double MaxRate     = 2000.0;

    /// <summary>The drawing attributes for one pen style over a base colour.</summary>
    public static DrawingAttributes Attributes(PenStyle style, Color color)
    {
        var a = new DrawingAttributes
        {
            Color = color,
            IsHighlighter = false,
            FitToCurve = false,
        };

        switch (style)
        {
            case PenStyle.Fountain:
                a.StylusTip = StylusTip.Rectangle;
                a.Width = NibWidth;
                a.Height = NibHeight;
                var m = new Matrix();
                m.Rotate(NibAngleDegrees);
                // The 45 degree rotation makes the rectangular nib draw thick and thin strokes by
                // direction.
                a.StylusTipTransform = m;
                a.IgnorePressure = true;
                break;

            case PenStyle.Weighted:
            // Pressure and Weighted share the round 3.6 pt tip with pressure honoured.
            case PenStyle.Pressure:
                a.StylusTip = StylusTip.Ellipse;
                a.Width = a.Height = VariableWidth;
                a.IgnorePressure = false;
                break;

            default: // Plain
                a.StylusTip = StylusTip.Ellipse;
                a.Width = a.Height = PlainWidth;
                a.IgnorePressure = true;
                break;
        }

        return a;
    }

    /// <summary>
    /// Sample rate of a recorded stroke in points per second, clamped to
    /// [MinRate, MaxRate]; NominalRate when it cannot be measured.
    /// </summary>
    public static double SampleRate(int pointCount, TimeSpan duration)
    {
        double seconds = duration.TotalSeconds;
        if (pointCount < 2 || seconds <= 0 || double.IsNaN(seconds))
            return NominalRate;
        // Rate is intervals per second, e.g. 51 points over 0.4 s gives 125.
        return Math.Clamp((pointCount - 1) / seconds, MinRate, MaxRate);
    }

    /// <summary>
    /// PressureFactor per sample for variable-width rendering.
    ///
    /// Each sample's speed is measured over the samples within half of SmoothArc on
    /// either side (at least its direct neighbours), then mapped linearly from
    /// MaxPressure at SlowSpeed down to MinPressure at FastSpeed.
    /// </summary>
    public static float[] SpeedPressures(IReadOnlyList<Point> points, TimeSpan duration)
    {
        int n = points?.Count ?? 0;
        if (n == 0) return Array.Empty<float>();
        // A single sample has no speed, so it gets full pressure.
        if (n == 1) return new[] { MaxPressure };

        double rate = SampleRate(n, duration);

        var arc = new double[n];
        for (int i = 1; i < n; i++)
        {
            double dx = points[i].X - points[i - 1].X;
            double dy = points[i].Y - points[i - 1].Y;
            arc[i] = arc[i - 1] + Math.Sqrt(dx * dx + dy * dy);
        }

        var pressures = new float[n];
        double halfWindow = SmoothArc / 2;
        int lo = 0, hi = 0;
        for (int i = 0; i < n; i++)
        {
            while (lo < i && arc[i] - arc[lo] > halfWindow) lo++;
            while (hi < n - 1 && arc[hi] - arc[i] < halfWindow) hi++;
            // When the window holds no other sample, the direct neighbour is used so b - a is
            // never zero.
            int a = lo == i && i > 0 ? i - 1 : lo;
            int b = hi == i && i < n - 1 ? i + 1 : hi;
            // Arc per sample step times samples per second gives points per second.
            double s = (arc[b] - arc[a]) * rate / (b - a);

            double w = (s - SlowSpeed) / (FastSpeed - SlowSpeed);
            w = w < 0 ? 0 : (w > 1 ? 1 : w);
            // e.g. w 0.5 gives 0.55.
            double pressure = MaxPressure - (MaxPressure - MinPressure) * w;
            pressures[i] = (float)pressure;
        }
        return pressures;
    }
}
