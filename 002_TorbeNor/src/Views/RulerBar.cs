using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Views;

/// <summary>Подписанная шкала для линейки. Верхняя и левая ползут с прокруткой; шкала
/// рисуется по <b>оконным</b> координатам — ровно там, где холст рисует страницу.</summary>
public sealed class RulerBar : FrameworkElement
{
    private double _ppp;
    private double _origin;
    private bool _active;

    private static Brush Freeze(Brush b) { b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    private static readonly Brush Bg = Freeze(new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF2)));
    private static readonly Brush TickBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x9A, 0xA0, 0xA6)));
    private static readonly Brush TextBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x5F, 0x63, 0x68)));
    private static readonly Pen TickPen = FreezePen(new Pen(TickBrush, 1));
    private static readonly Typeface Face = new("Segoe UI");

    /// <summary>Допустимые шаги подписей линейки, в единицах отсчёта.</summary>
    private static readonly double[] Steps =
        [0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100, 200, 500, 1000];

    /// <summary>Верхняя линейка — да, левая — нет.</summary>
    public bool Horizontal { get; set; } = true;

    /// <summary>В единицах отсчёта — в PDF-точках, по умолчанию.</summary>
    public double PointsPerUnit { get; set; } = 1;

    /// <summary>Масштаб (пикселей на точку), положение нуля в пикселях и есть ли что показывать.</summary>
    public void Update(double pixelsPerPoint, double originPx, bool active)
    {
        _ppp = pixelsPerPoint;
        _origin = originPx;
        _active = active;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;

        // Фон рисуется всегда; риски и подписи — только когда есть что показать.
        dc.DrawRectangle(Bg, null, new Rect(0, 0, w, h));

        var length = Horizontal ? w : h;       // вдоль страницы
        var thick = Horizontal ? h : w;
        if (!_active || _ppp <= 0 || length <= 0)
            return;
        // A non-positive unit size falls back to one point per unit so the scale never divides by
        // zero.
        var px = _ppp * (PointsPerUnit <= 0 ? 1 : PointsPerUnit);   // пиксели на единицу
        if (px <= 0) return;

        // Шаг — первый, где риски расходятся на ≥46 пикселей (две ширины подписи с воздухом).
        double step = Steps[^1];
        // The first step giving at least 46 px wins; if none does, the largest, 1000, is kept.
        foreach (var s in Steps)
            if (s * px >= 46) { step = s; break; }
        var decimals = step % 1 != 0 ? "0.##" : "0";
        // Rounded down to a whole step so labels stay on multiples of the step, e.g. origin 130
        // px, 2 px per unit, step 25 gives first = -75.
        var first = Math.Floor((0 - _origin) / px / step) * step;   // первая видимая отметка

        for (var v = first; ; v += step)
        {
            var at = _origin + v * px;
            // One pixel of slack each side lets ticks right on the edge still draw.
            if (at > length + 1) break;
            if (at >= -1)
            {
                if (Horizontal) dc.DrawLine(TickPen, new Point(at, thick * 0.45), new Point(at, thick));
                else dc.DrawLine(TickPen, new Point(thick * 0.45, at), new Point(thick, at));

                // Marks left of or above the origin get ticks but no labels; the tolerance absorbs
                // float error at zero.
                if (v >= -1e-9)
                {
                    var label = new FormattedText(v.ToString(decimals, System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        Face, 8, TextBrush, 1);
                    if (Horizontal) dc.DrawText(label, new Point(at - label.WidthIncludingTrailingWhitespace / 2, 1));
                    else
                    {
                        // на боку: поворот −90°, чтобы читалось снизу вверх
                        var t = new TransformGroup();
                        t.Children.Add(new RotateTransform(-90));
                        // After rotation the label's width runs along the ruler, so half the width
                        // centres it on the tick.
                        t.Children.Add(new TranslateTransform(1, at + label.WidthIncludingTrailingWhitespace / 2));
                        dc.PushTransform(t);
                        dc.DrawText(label, new Point(0, 0));
                        dc.Pop();
                    }
                }
            }
            // Четыре промежуточные риски между подписями.
            for (var i = 1; i < 5; i++)
            {
                // Minor ticks follow every major mark, including ones before the visible start, so
                // the first partial interval is filled.
                var sub = at + step / 5 * i * px;
                if (sub > length) break;
                if (sub < 0) continue;
                if (Horizontal) dc.DrawLine(TickPen, new Point(sub, thick * 0.72), new Point(sub, thick));
                else dc.DrawLine(TickPen, new Point(thick * 0.72, sub), new Point(thick, sub));
            }
        }
    }
}
