/*
 * Gathers the ticked data kinds, asks the document view model to mark their matches, and shows
 * either a prompt or the match count in the result text.
 */
using System.Collections.Generic;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>Auto-find &amp; mark panel: pick the kinds of data to look for,
///  run, and it marks every match for redaction.</summary>
public partial class FindRedactDialog
{
    private readonly DocumentViewModel _doc;

    public FindRedactDialog(DocumentViewModel doc)
    {
        InitializeComponent();
        _doc = doc;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        var kinds = new List<PatternSearch.Kind>();
        // IsChecked is a nullable bool, so comparing with true treats an undetermined box as
        // unticked.
        if (IdBox.IsChecked == true) kinds.Add(PatternSearch.Kind.ThaiNationalId);
        if (PhoneBox.IsChecked == true) kinds.Add(PatternSearch.Kind.Phone);
        if (EmailBox.IsChecked == true) kinds.Add(PatternSearch.Kind.Email);
        if (CustomBox.IsChecked == true) kinds.Add(PatternSearch.Kind.Custom);

        var loc = Loc.Instance;
        // With nothing ticked, it shows a prompt and returns before any marking runs.
        if (kinds.Count == 0) { Say(loc["sr.pick"]); return; }

        // The custom text is passed even when its box is unticked.
        int marked = _doc.MarkPatterns(kinds, CustomText.Text);
        // Zero matches gets its own message; otherwise the count fills the localized format
        // string.
        Say(marked == 0 ? loc["sr.none"] : string.Format(loc["sr.found"], marked));
    }

    private void Say(string text)
    {
        ResultText.Text = text;
        ResultText.Visibility = Visibility.Visible;
    }
}
