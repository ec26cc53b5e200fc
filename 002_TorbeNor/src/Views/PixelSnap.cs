/*
 * Provides an attached property that, when true, gives an element a fresh TranslateTransform and
 * re-snaps it after every layout pass. Snap measures the element's origin in device pixels and,
 * when either axis is off by 0.02 px or more, shifts the translation by that fraction, converted
 * back through the parent-to-device scale. The handler is kept on the element in a private
 * attached property, so disabling or re-enabling first detaches the earlier one.
 */
using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Views;

/// <summary>Keeps a FrameworkElement on whole device pixels by adjusting a TranslateTransform
/// after each layout pass.</summary>
public static class PixelSnap
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PixelSnap),
            new PropertyMetadata(false, OnEnabledChanged));

    private static readonly DependencyProperty HandlerProperty =
        DependencyProperty.RegisterAttached("Handler", typeof(EventHandler), typeof(PixelSnap));

    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        if (fe.GetValue(HandlerProperty) is EventHandler old)
            fe.LayoutUpdated -= old;

        if (e.NewValue is not true) return;

        // Replaces any existing RenderTransform, since Snap only adjusts an unfrozen
        // TranslateTransform.
        fe.RenderTransform = new TranslateTransform();
        EventHandler h = (_, _) => Snap(fe);
        fe.SetValue(HandlerProperty, h);
        fe.LayoutUpdated += h;
    }

    /// <summary>Shifts the element's translation so that its top-left corner lands on a whole device pixel.</summary>
    public static void Snap(FrameworkElement fe)
    {
        var rt = fe.RenderTransform;
        if (rt is not TranslateTransform tt || rt.IsFrozen) return;

        var hasSource = PresentationSource.FromVisual(fe);
        // Skips elements not connected under their presentation source's root, where
        // TransformToAncestor cannot be used.
        if (hasSource?.RootVisual is not { } root || !root.IsAncestorOf(fe))
            return;
        // The device matrix carries the DPI scale; identity is used when there is no composition
        // target.
        var d = hasSource.CompositionTarget?.TransformToDevice ?? Matrix.Identity;

        Point pt;
        try
        {
            // The origin already includes the current translation, so after one correction the
            // next pass finds an offset below the threshold and stops.
            pt = fe.TransformToAncestor(root).Transform(new Point(0, 0));
        }
        catch (InvalidOperationException)
        {
            return;
        }

        var p = d.Transform(pt);
        // Signed offset from the nearest pixel: device x 100.4 gives 0.4, and 100.6 gives -0.4.
        var gx = p.X - Math.Round(p.X);
        var gy = p.Y - Math.Round(p.Y);
        if (Math.Abs(gx) < 0.02 && Math.Abs(gy) < 0.02) return;

        var hP = VisualTreeHelper.GetParent(fe) as Visual;
        var parentTf = hP is not null && root.IsAncestorOf(hP)
            ? hP.TransformToAncestor(root) as Transform
            : null;
        var parent = parentTf?.Value ?? Matrix.Identity;
        // Converts device offsets into the translate's units: at 150% DPI under an unscaled
        // parent, 0.4 device px becomes 0.4 / 1.5 ≈ 0.267.
        var combined = Matrix.Multiply(parent, d);

        double gridW = Math.Abs(combined.M11), gridH = Math.Abs(combined.M22);
        // A near-zero scale would make the division blow up, so snapping is skipped.
        if (gridW < 1e-6 || gridH < 1e-6) return;
        tt.X -= gx / gridW;
        tt.Y -= gy / gridH;
    }
}
