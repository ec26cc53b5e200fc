using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem    = System.Windows.Controls.MenuItem;
using ListViewItem = System.Windows.Controls.ListViewItem;

namespace TorbeNor.Views;

/// <summary>
/// How big a ribbon control is drawn.
/// </summary>
public enum RibbonSize { Large, Medium, Small }
