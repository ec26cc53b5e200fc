/*
 * Edits the settings of a stamp field of a given kind, either for a new field or prefilled from an
 * existing Annotation. The constructor shows only the panels that apply to the kind. It then seeds
 * the mode, prompt, date format, options, single or many choice, and mark from the field, or from
 * defaults when the field leaves them unset. The public properties read the controls live, so
 * callers read them after the dialog returns true. Ok_Click keeps the window open when a new tick
 * group has no options or a "text" field has no prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using TorbeNor.Models;
using TorbeNor.Mvvm;

namespace TorbeNor.Views
{
    public partial class StampFieldDialog : FluentWindow
    {
        /// <summary>
        /// Tick symbols offered in MarkBox. The first one is the fallback whenever no mark, or an
        /// unlisted mark, is given.
        /// </summary>
        internal static readonly string[] Marks = ["✓", "✗", "X", "■", "●"];
        private readonly string _kind;
        private readonly bool _newGroup;

        /// <summary>What the operator sees at stamp time — a question for a checkbox
        /// group, the field's own label for date/name.</summary>
        public string Prompt => PromptBox.Text.Trim();

        /// <summary>
        /// When neither auto radio button is checked, the mode is "ask".
        /// </summary>
        public string Mode => ModeAuto.IsChecked == true ? "auto" : ModeAutoEdit.IsChecked == true ? "autoedit" : "ask";
        public string Format => (FormatBox.SelectedItem as PdfStampFillDialog.FormatChoice)?.Format ?? "dd mmm yyyy";
        /// <summary>
        /// Line endings are normalised, each line is trimmed and blank lines are dropped. For
        /// example, "Yes\r\n  \r\n No " gives ["Yes", "No"].
        /// </summary>
        public IReadOnlyList<string> Options => OptionsBox.Text.Replace("\r\n", "\n").Split('\n')
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        public bool Single => SingleRadio.IsChecked == true;
        public string Mark => MarkBox.SelectedItem as string ?? Marks[0];

        /// <summary>Only a brand-new tick group (no field given) shows the editable
        /// options list.</summary>
        public StampFieldDialog(string kind, Annotation? field = null)
        {
            InitializeComponent();
            _kind = kind;
            // Only a tick kind opened without an existing field counts as a new group with
            // editable options.
            _newGroup = kind == "tick" && field is null;

            KindText.Text = L("sf.kind." + kind);
            FormatBox.ItemsSource = PdfStampFillDialog.DateFormats
                .Select(f => new PdfStampFillDialog.FormatChoice(f)).ToList();
            MarkBox.ItemsSource = Marks;

            ModePanel.Visibility = kind is "date" or "name" ? Visibility.Visible : Visibility.Collapsed;
            FormatPanel.Visibility = kind == "date" ? Visibility.Visible : Visibility.Collapsed;
            TickPanel.Visibility = kind == "tick" ? Visibility.Visible : Visibility.Collapsed;
            OptionsBox.Visibility = _newGroup ? Visibility.Visible : Visibility.Collapsed;

            PromptLabel.Text = kind == "tick"
                ? L(_newGroup ? "sf.question" : "sf.option") : L("sf.prompt");

            // A field without a stored mode gets "autoedit" for date and name and "ask" otherwise.
            // Any mode string other than "auto" or "autoedit" checks ModeAsk.
            string mode = field?.StampFieldMode
                ?? (kind is "date" or "name" ? "autoedit" : "ask");
            (mode == "auto" ? ModeAuto : mode == "autoedit" ? ModeAutoEdit : ModeAsk).IsChecked = true;
            PromptBox.Text = field?.StampFieldPrompt ?? kind switch
            {
                "date" => L("sf.default.date"),
                "name" => L("sf.default.name"),
                "tick" => L("sf.default.question"),
                _ => "",
            };
            string fmt = field?.StampFieldFormat;
            // A null or empty stored format falls back to "dd mmm yyyy". A format missing from
            // DateFormats selects the first listed choice.
            string fmt2 = fmt is { Length: > 0 } ? fmt : "dd mmm yyyy";
            FormatBox.SelectedItem = FormatBox.ItemsSource.Cast<PdfStampFillDialog.FormatChoice>()
                .FirstOrDefault(c => c.Format == fmt2)
                ?? FormatBox.ItemsSource.Cast<PdfStampFillDialog.FormatChoice>().First();
            // The localized default options come as one '|'-separated string, and each option is
            // shown on its own line.
            if (_newGroup) OptionsBox.Text = string.Join(Environment.NewLine,
                L("sf.default.options").Split('|'));
            (field?.StampFieldSingle == false ? ManyRadio : SingleRadio).IsChecked = true;
            MarkBox.SelectedItem = Marks.Contains(field?.StampFieldMark) ? field.StampFieldMark : Marks[0];

            // Focus and selection wait until the window has loaded, so the operator can type
            // straight over the default prompt.
            Loaded += (_, _) => { PromptBox.Focus(); PromptBox.SelectAll(); };
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A failed check focuses the offending box and leaves DialogResult unset, so the
            // dialog stays open.
            if (_newGroup && Options.Count == 0) { OptionsBox.Focus(); return; }
            if (_kind == "text" && Prompt.Length == 0) { PromptBox.Focus(); return; }
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }

        private static string L(string key) => Loc.Instance[key];
    }
}
