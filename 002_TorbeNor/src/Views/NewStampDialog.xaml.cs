/*
 * Builds a text stamp from a typed label, a chosen shape and a colour, and shows a preview each
 * time an option changes. Shape and Hex turn the control state into the string arguments that
 * StampService receives. On a successful create, Created is set and the dialog returns true; on
 * cancel it returns false.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Utils;
using Wpf.Ui.Controls;

namespace TorbeNor.Views
{
    /// <summary>Small modal dialog for creating a text stamp: type a label, pick the
    /// style and colour, see a live preview, then create the stamp in the given group.</summary>
    public partial class NewStampDialog : FluentWindow
    {
        private readonly string _group;
        /// <summary>
        /// Option_Changed may fire while InitializeComponent is still running, before the other
        /// controls are assigned; the flag makes UpdatePreview return early until then.
        /// </summary>
        private bool _ready;           // set once InitializeComponent has run

        /// <summary>The stamp that was created; null unless the user created one.</summary>
        public StampItem? Created { get; private set; }

        public NewStampDialog(string group = "My stamps")
        {
            InitializeComponent();
            Loaded += (_, _) => DialogSizer.ClampHeight(this);
            _group = group;
            _ready = true;
            UpdatePreview();
        }

        /// <summary>
        /// Falls back to "rect" when neither BNone nor BRibbon is checked.
        /// </summary>
        private string Shape =>
            BNone.IsChecked == true ? "none" :
            BRibbon.IsChecked == true ? "ribbon" : "rect";

        /// <summary>
        /// For example, the default colour (198, 40, 40) gives "#C62828".
        /// </summary>
        private string Hex => $"#{_color.R:X2}{_color.G:X2}{_color.B:X2}";

        private System.Windows.Media.Color _color = System.Windows.Media.Color.FromRgb(198, 40, 40);

        private void UpdatePreview()
        {
            if (!_ready) return;
            // An empty box is previewed with the placeholder text, so the preview is never blank.
            var label = string.IsNullOrWhiteSpace(TextBox.Text)
                ? (TextBox.PlaceholderText ?? "APPROVED")
                : TextBox.Text.Trim();
            try
            {
                PreviewImg.Source = StampService.RenderTextStamp(label, Hex, Shape);
            }
            catch { PreviewImg.Source = null; }
        }

        private void Option_Changed(object sender, RoutedEventArgs e) => UpdatePreview();

        private void Colour_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new ColorPickerDialog(_color) { Owner = this };
            // If the picker is cancelled, the colour and preview stay unchanged.
            if (dlg.ShowDialog() == true)
            {
                _color = dlg.SelectedColor;
                ColorPreview.Background = new System.Windows.Media.SolidColorBrush(_color);
                UpdatePreview();
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            var label = TextBox.Text?.Trim() ?? "";
            // Unlike the preview, creating needs real text; the placeholder is never used here.
            if (string.IsNullOrWhiteSpace(label))
            {
                SoldadexDialog.Error(Loc.Instance["stamp"], Loc.Instance["stamp.new.notext"]);
                return;
            }
            try
            {
                Created = StampService.CreateTextStamp(label, Hex, Shape, _group);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and Created stays null.
                SoldadexDialog.Error(Loc.Instance["stamp"], ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
