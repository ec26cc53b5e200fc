using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorbeNor.Views
{
  // Прецизионные манипуляторы углов подложки (12 px).
  internal static class QuadGrips
  {
    public const double Radius = 7;   // визуализатор 14 px
    public const double Reach = 12;   // зона захвата в ПИКСЕЛЯХ ЭКРАНА, не %%
    public const int BigNudge = 10;

    /// <summary>Ближайший угол в радиусе reach от at (экранные px); -1 — не попал.</summary>
    public static int Nearest(Point[] screenPts, Point at, double reach = Reach)
    {
      int best = -1;
      // Compares squared distances to avoid a square root; starting at reach² means only points
      // strictly closer than reach can win, and ties keep the lower index.
      double br = reach * reach;
      for (int i = 0; i < screenPts.Length; i++)
      {
        double dx = at.X - screenPts[i].X, dy = at.Y - screenPts[i].Y;
        double r2 = dx * dx + dy * dy;
        if (r2 < br) { br = r2; best = i; }
      }
      return best;
    }

    /// <summary>Точка внутри многоугольника (ray casting).</summary>
    public static bool Inside(Point[] screenPts, Point at)
    {
      bool inside = false;
      int n = screenPts.Length;
      for (int i = 0, j = n - 1; i < n; j = i++)
      {
        // An edge counts only if it straddles the horizontal line through at; that same test
        // guarantees the divisor below is never zero.
        if (((screenPts[i].Y > at.Y) != (screenPts[j].Y > at.Y)) &&
            (at.X < (screenPts[j].X - screenPts[i].X) * (at.Y - screenPts[i].Y)
                    / (screenPts[j].Y - screenPts[i].Y) + screenPts[i].X))
          inside = !inside;
      }
      return inside;
    }

    // Замороженные кисти манипуляторов: обычный и выбранный.
    public static readonly Brush Fill = Frozen(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
    public static readonly Brush Stroke = Frozen(Color.FromRgb(0xE8, 0x11, 0x23));
    public static readonly Brush PickedFill = Frozen(Color.FromRgb(0xE8, 0x11, 0x23));
    public static readonly Brush PickedStroke = Frozen(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    public static Ellipse New()
    {
      return new Ellipse { Fill = Fill, Stroke = Stroke, Visibility = Visibility.Collapsed };
    }

    /// <summary>Манипулятор: центр на картинке, размер компенсирован зумом (∝ 1/scale),
    /// чтобы на экране он оставался постоянным. picked — крупнее и в обратных цветах.</summary>
    public static void Place(Ellipse grip, Point atPicture, double scale, bool picked)
    {
      // Zero, negative or NaN scale falls back to 1, so sizes never become infinite or negative.
      if (!(scale > 0)) scale = 1;
      // At scale 2 the base diameter is 7 picture units, still 14 screen px; the picked grip is
      // 15% larger.
      double d = 2 * Radius / scale * (picked ? 1.15 : 1);
      grip.Width = grip.Height = d;
      grip.StrokeThickness = 1.8 / scale;
      grip.Fill = picked ? PickedFill : Fill;
      grip.Stroke = picked ? PickedStroke : Stroke;
      Canvas.SetLeft(grip, atPicture.X - d / 2);
      Canvas.SetTop(grip, atPicture.Y - d / 2);
      // The picked grip sits one layer above the others so it stays on top where grips overlap.
      Panel.SetZIndex(grip, picked ? 7 : 6);
    }

    /// <summary>Шаг с клавиатуры: стрелка = 1 px картинки, +Shift = BigNudge px;
    /// результат — доля размера картинки.</summary>
    public static (double dxP, double dyP) NudgeStep(int dx, int dy, bool shift, int picW, int picH)
    {
      int px = shift ? BigNudge : 1;
      // Divides by size minus one, so one pixel maps to 1/(picW-1) of the width; e.g. picW 1001
      // gives 0.001 per arrow press, 0.01 with Shift. Max(1, …) keeps a 0- or 1-pixel picture from
      // dividing by zero.
      return ((double)dx * px / Math.Max(1, picW - 1), (double)dy * px / Math.Max(1, picH - 1));
    }
  }
}
