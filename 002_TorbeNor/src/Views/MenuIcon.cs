/*
 * Puts a new symbol icon on a context-menu item and returns that same item, so calls can chain
 * inline.
 */
using System.Windows.Controls;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor.Views;

/// <summary>Gives a context-menu item its symbol.</summary>
internal static class MenuIcon
{
    public static MenuItem With(MenuItem item, SymbolRegular symbol)
    {
        item.Icon = new SymbolIcon { Symbol = symbol };
        return item;
    }
}
