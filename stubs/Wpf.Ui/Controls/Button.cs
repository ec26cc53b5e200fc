// Stands in for WPF-UI's Wpf.Ui.Controls.Button (Appearance, Icon).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>A WPF button with an accent or transparent look and an optional icon before its content.</summary>
public class Button : System.Windows.Controls.Button
{
    /// <summary>Identifies <see cref="Appearance"/>.</summary>
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    /// <summary>Identifies <see cref="Icon"/>.</summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(SymbolIcon), typeof(Button),
        new PropertyMetadata(null, (d, e) => ((Button)d).ContentTemplate = e.NewValue is null ? null : IconAndContent));

    /// <summary>Shows the icon, then the content, side by side.</summary>
    private static readonly DataTemplate IconAndContent = BuildIconAndContent();

    /// <summary>How the button is coloured.</summary>
    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>The icon shown before the content, or null for none.</summary>
    public SymbolIcon? Icon
    {
        get => (SymbolIcon?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Primary takes the accent fill with white text; Transparent drops fill and border; the
    /// plain look goes back to the WPF button's own brushes.
    /// </summary>
    private void ApplyAppearance()
    {
        ClearValue(BackgroundProperty);
        ClearValue(ForegroundProperty);
        ClearValue(BorderBrushProperty);
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                SetResourceReference(BorderBrushProperty, "AccentFillColorDefaultBrush");
                Foreground = Brushes.White;
                break;
            case ControlAppearance.Transparent:
                Background = Brushes.Transparent;
                BorderBrush = Brushes.Transparent;
                SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
                break;
        }
    }

    /// <summary>
    /// A horizontal panel of two presenters of the owning button's <see cref="Icon"/> and content;
    /// the content's presenter folds away when there is none.
    /// </summary>
    private static DataTemplate BuildIconAndContent()
    {
        static Binding Owner(string path) =>
            new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) };

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetBinding(ContentPresenter.ContentProperty, Owner(nameof(Icon)));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        var content = new FrameworkElementFactory(typeof(ContentPresenter), "Content");
        content.SetBinding(ContentPresenter.ContentProperty, Owner(nameof(Content)));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(icon);
        panel.AppendChild(content);

        var template = new DataTemplate { VisualTree = panel };
        var noContent = new DataTrigger { Binding = Owner(nameof(Content)), Value = null };
        noContent.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "Content"));
        template.Triggers.Add(noContent);
        template.Seal();
        return template;
    }
}
