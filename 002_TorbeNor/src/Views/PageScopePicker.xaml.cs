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

        /// <summary>
        /// The pages chosen, into the picker's <see cref="PageScope"/> (its data) and out of a document of
        /// <paramref name="pageCount"/> pages; empty, and said so under <paramref name="title"/>, when the range names none.
        /// </summary>
        public List<int> ChosenPages(int pageCount, int current, IReadOnlyCollection<int> selected, string title)
        {
            var scope = (PageScope)DataContext;
            scope.Kind = OptAll.IsChecked == true ? PageScopeKind.All : OptSelected.IsChecked == true ? PageScopeKind.Selected
                : OptRange.IsChecked == true ? PageScopeKind.Range : PageScopeKind.Current;
            scope.Range = RangeBox.Text;
            var pages = scope.Pages(pageCount, current, selected);
            if (pages.Count == 0) SoldadexDialog.Info(title, Loc.Instance["msg.nopagesinrange"]);
            return pages;
        }
    }
}
