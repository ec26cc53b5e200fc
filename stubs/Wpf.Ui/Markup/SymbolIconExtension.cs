// Stands in for WPF-UI's Wpf.Ui.Markup.SymbolIconExtension ({ui:SymbolIcon X}).
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

/// <summary>Makes a new <see cref="SymbolIcon"/> in XAML: <c>Icon="{ui:SymbolIcon Dismiss24}"</c>.</summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public sealed class SymbolIconExtension : MarkupExtension
{
    /// <summary>An extension for the given symbol.</summary>
    public SymbolIconExtension(SymbolRegular symbol) => Symbol = symbol;

    /// <summary>The symbol the icon shows.</summary>
    [ConstructorArgument("symbol")]
    public SymbolRegular Symbol { get; set; }

    /// <summary>A new icon each time, since one element can stand in only one place.</summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = Symbol };
}
