using System.Windows.Data;
using System.Windows.Markup;

namespace TorbeNor.Mvvm;

/// <summary>
/// {tr:Key} — the string for the UI's active language, a binding (Path=[Key] on Loc.Instance)
/// so it refreshes when the language changes.
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension()
    {
    }

    public TrExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The indexer path "[Key]" on Loc.Instance is what lets a language change refresh every
        // bound string at once.
        return new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
    }
}

/// <summary>
/// {tip:WhyKey|DescriptionKey} — a tooltip that gives the reason a control is
/// unavailable when there is one, and the control's description otherwise.
/// </summary>
public sealed class TipExtension : MarkupExtension
{
    public TipExtension()
    {
    }

    public TipExtension(string why, string key)
    {
        Why = why;
        Key = key;
    }

    /// <summary>
    /// The binding path of the reason (`""` when there is none) — bound, not
    /// evaluated, so the tooltip follows changes while the window is open.
    /// </summary>
    [ConstructorArgument("why")]
    public string Why { get; set; } = "";

    /// <summary>The description's key, in the active language.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Why is a path on the control's data context, while the description comes from
        // Loc.Instance, so either one changing refreshes the tooltip.
        return new MultiBinding
        {
            Converter = ReasonOrDescription.Instance,
            Mode = BindingMode.OneWay,
            Bindings =
            {
                new Binding(Why),
                new Binding($"[{Key}]") { Source = Loc.Instance },
            },
        }.ProvideValue(serviceProvider);
    }
}

/// <summary>
/// Gives {tip:WhyKey|DescriptionKey} its value — (why, description) → why when
/// there is one, else the description.
/// </summary>
public sealed class ReasonOrDescription : IMultiValueConverter
{
    /// <summary>Stateless, so one is all a page needs.</summary>
    public static readonly ReasonOrDescription Instance = new();

    public object? Convert(object?[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // An empty or non-string reason counts as none, so the description shows.
        if (values.Length > 0 && values[0] is string why && why.Length > 0) return why;
        // With fewer than two values the tooltip is null rather than throwing.
        return values.Length > 1 ? values[1] : null;
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>
/// {trLines:Key} — the multi-line string for the active language, split into
/// its non-empty, trimmed lines (they become paragraphs).
/// </summary>
public sealed class TrLinesExtension : MarkupExtension
{
    public TrLinesExtension()
    {
    }

    public TrLinesExtension(string key)
    {
        Key = key;
    }

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new Binding($"[{Key}]")
            {
                Source = Loc.Instance,
                Mode = BindingMode.OneWay,
                Converter = SplitLinesConverter.Instance,
            }
            .ProvideValue(serviceProvider);
    }
}

internal sealed class SplitLinesConverter : IValueConverter
{
    public static readonly SplitLinesConverter Instance = new();

    public object Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string value gives an empty array; blank lines and surrounding spaces
        // never become paragraphs.
        return (value as string ?? "").Split('\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// One-way only: there is nothing to write back to a language string.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
