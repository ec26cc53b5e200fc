using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// The order Tab visits a page's form fields in: the fields listed in that order, the selected
/// one moved up or down. <see cref="Order"/> is their /Annots indexes in the new order.
/// ลำดับการกด Tab ระหว่างช่องฟอร์มบนหน้า
/// </summary>
public sealed class TabOrderDialog : FluentWindow
{
    private readonly ListBox _list = new() { MinHeight = 160, MaxHeight = 360 };

    /// <summary>The fields' /Annots indexes, the first visited first.</summary>
    public IReadOnlyList<int> Order => _list.Items.Cast<ListBoxItem>().Select(item => (int)item.Tag).ToList();

    public TabOrderDialog(IReadOnlyList<(int AnnotIndex, string Name)> fields)
    {
        var t = Loc.Instance;
        Title = t["form.order.title"];
        Width = 360;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        foreach (var (index, name) in fields) _list.Items.Add(new ListBoxItem { Content = name, Tag = index });
        _list.SelectedIndex = 0;

        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(_list);
        body.Children.Add(FormLayout.Buttons(
            FormLayout.Button(t["form.order.up"], (_, _) => Move(-1)),
            FormLayout.Button(t["form.order.down"], (_, _) => Move(1))));
        body.Children.Add(FormLayout.Buttons(
            FormLayout.Button(t["btn.ok"], (_, _) => DialogResult = true),
            FormLayout.Button(t["common.cancel"], (_, _) => DialogResult = false)));
        Content = body;
    }

    /// <summary>The selected field one place earlier (-1) or later (+1), still selected.</summary>
    private void Move(int by)
    {
        int from = _list.SelectedIndex, to = from + by;
        if (from < 0 || to < 0 || to >= _list.Items.Count) return;
        var item = _list.Items[from];
        _list.Items.RemoveAt(from);
        _list.Items.Insert(to, item);
        _list.SelectedIndex = to;
    }
}
