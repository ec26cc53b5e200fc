// Stands in for WPF-UI's Wpf.Ui.Controls.ProgressRing (IsIndeterminate).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls;

/// <summary>A ring that keeps turning a three-quarter arc while <see cref="IsIndeterminate"/> is true.</summary>
public sealed class ProgressRing : Control
{
    /// <summary>Identifies <see cref="IsIndeterminate"/>.</summary>
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((ProgressRing)d).Spin()));

    private readonly RotateTransform _turn = new();

    /// <summary>A ring drawn in the accent colour, turning about its centre.</summary>
    public ProgressRing()
    {
        SetResourceReference(ForegroundProperty, "AccentFillColorDefaultBrush");
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _turn;
    }

    /// <summary>True turns the ring without end, for work of unknown length.</summary>
    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    /// <summary>Starts the endless turn, or stops it.</summary>
    private void Spin() => _turn.BeginAnimation(RotateTransform.AngleProperty, IsIndeterminate
        ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
        : null);

    /// <summary>Draws the arc inside the control's square, its stroke a tenth of the side.</summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        double side = Math.Min(ActualWidth, ActualHeight);
        if (!IsIndeterminate || side <= 0) return;
        double thickness = Math.Max(1.5, side / 10), radius = (side - thickness) / 2;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        var arc = new StreamGeometry();
        using (var context = arc.Open())
        {
            context.BeginFigure(new Point(centre.X, centre.Y - radius), false, false);
            context.ArcTo(new Point(centre.X - radius, centre.Y), new Size(radius, radius), 0, true,
                SweepDirection.Clockwise, true, false);
        }
        drawingContext.DrawGeometry(null, new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, arc);
    }
}
