using TorbeNor.Mvvm;
using System.Windows;
using System.Windows.Controls;
using Button = Wpf.Ui.Controls.Button;

namespace TorbeNor.Views
{
    // The one "which pages?" choice every page-level dialog shows.
    public partial class PageScopePicker : UserControl
    {
        public PageScopePicker()
        {
            InitializeComponent();
        }

        // Focusing the page box is the same as choosing that option.
        private void Range_Focused(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Clicking or tabbing into the box moves the choice to Range, even when the box is
            // left empty.
            OptRange.IsChecked = true;
            if (DataContext is PageScope scope) scope.Kind = PageScopeKind.Range;
        }
    }
}
