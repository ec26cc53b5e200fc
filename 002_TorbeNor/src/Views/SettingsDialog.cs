/*
 * Builds the settings window in code as a scrolling stack of headed sections whose controls write
 * straight into the shared AppSettings instance through the small Choice, Text and Check helpers.
 * The AI section pairs a list bound to the settings' profile list with one set of fields for the
 * selected profile. ShowProfile fills those fields while _showing makes their change handlers
 * return early, and Edit writes each user change to the selected profile and then calls
 * SyncActiveAi. OCR language files go through OcrService, and the printer choices are loaded and
 * saved in their own file on each click.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using PasswordBox = System.Windows.Controls.PasswordBox;

namespace TorbeNor.Views;

/// <summary>
/// The settings <see cref="AppSettings"/> holds that have no other home: language and theme, who the
/// user is, the AI profiles, OCR, Explorer's menu and the update check. Each change takes effect at
/// once; the settings are written as the window closes (the language as soon as it is chosen).
/// </summary>
public sealed class SettingsDialog : FluentWindow
{
    private readonly AppSettings _s = AppSettings.Current;
    private readonly ListBox _profiles = new() { DisplayMemberPath = nameof(AiProfile.Name), Height = 120 };
    private readonly TextBox _aiName = new(), _aiUrl = new();
    private readonly PasswordBox _aiKey = new();
    private readonly ComboBox _aiModel = new() { IsEditable = true };
    private readonly StackPanel _aiFields = new();
    /// <summary>True while the fields show the chosen profile: nothing is written back.</summary>
    private bool _showing;

    private static string T(string key) => Loc.Instance[key];

    /// <param name="applyTheme">Shows a theme as soon as it is chosen (the theme service lives with the window).</param>
    public SettingsDialog(Action<AppTheme> applyTheme)
    {
        Title = T("set.title");
        Width = 560;
        MaxHeight = 760;
        // The window grows to fit its sections up to MaxHeight; past that, the ScrollViewer set as
        // Content scrolls the body.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new Thickness(20) };

        // Choice selects the entry matching the stored language before it hooks SelectionChanged,
        // so building the window does not call ChooseLanguage.
        var language = Choice([("en", "English"), ("th", "ไทย")], _s.Language, v => _s.ChooseLanguage(v));
        var theme = Choice([(AppTheme.System, T("set.theme.system")), (AppTheme.Light, T("set.theme.light")), (AppTheme.Dark, T("set.theme.dark"))],
            _s.Theme, v => { _s.Theme = v; applyTheme(v); });
        Section(body, "set.g.look", (T("set.language"), language), (T("set.theme"), theme));

        Section(body, "set.g.you",
            (T("set.name"), Text(_s.IdName, v => _s.IdName = v)),
            (T("set.email"), Text(_s.IdEmail, v => _s.IdEmail = v)));

        body.Children.Add(Heading("set.g.ai"));
        body.Children.Add(AiProfiles());

        // Each OCR language keeps its key as the value, and its label is the Thai or English name
        // depending on the current interface language.
        var ocrLanguages = OcrLanguages.All.Select(l => (l.Key, Loc.Instance.IsThai ? l.Th : l.En)).ToArray();
        var typhoonKey = new PasswordBox { Password = _s.TyphoonApiKey };
        // Every keystroke stores the trimmed key in memory; it reaches disk with the other
        // settings when the window closes.
        typhoonKey.PasswordChanged += (_, _) => _s.TyphoonApiKey = typhoonKey.Password.Trim();
        Section(body, "set.g.ocr",
            (T("set.ocr.language"), Choice(ocrLanguages, _s.OcrLanguage.Length > 0 ? _s.OcrLanguage : OcrLanguages.Auto, v => _s.OcrLanguage = v)),
            (T("set.ocr.typhoonkey"), typhoonKey),
            ("", Check("set.ocr.proofread", _s.ThaiOcrProofreader == "typhoon", v => _s.ThaiOcrProofreader = v ? "typhoon" : "")),
            (T("set.ocr.files"), OcrFiles()));

        Section(body, "set.g.system",
            ("", Check("set.updates", _s.UpdateCheckEnabled, v => _s.UpdateCheckEnabled = v)));

        // The printer's choices (printer.json), offered too over each printed job opened to be saved.
        var printed = PrintedChoices.Load();
        // These two choices are saved to the printer's file on every click, independently of the
        // settings save that happens on close.
        Section(body, "printjob.title",
            ("", Check("printjob.openafter", printed.OpenAfter, v => { printed.OpenAfter = v; printed.Save(); })),
            ("", Check("printjob.aspictures", printed.AsPictures, v => { printed.AsPictures = v; printed.Save(); })));

        body.Children.Add(FormLayout.Buttons(FormLayout.Button(T("exp.done.close"), (_, _) => Close())));
        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The settings edited above live only in memory until this single save when the window
        // closes.
        Closed += (_, _) => _s.Save();
    }

    /// <summary>The list of profiles, a provider to add one for, and the chosen profile's fields.</summary>
    private UIElement AiProfiles()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The list shows the settings' own profile collection, so each add, remove or rename below
        // calls Items.Refresh to redraw it.
        _profiles.ItemsSource = _s.AiProfiles;
        _profiles.SelectionChanged += (_, _) => ShowProfile();
        panel.Children.Add(_profiles);

        var provider = new ComboBox { ItemsSource = AiProviders.All, DisplayMemberPath = nameof(AiProvider.Name), SelectedIndex = 0, MinWidth = 200 };
        var add = FormLayout.Button(T("set.ai.add"), (_, _) =>
        {
            if (provider.SelectedItem is not AiProvider p) return;
            var profile = _s.AddAi(p);
            _profiles.Items.Refresh();
            // Selecting the new profile raises SelectionChanged, which runs ShowProfile to fill
            // the fields with its values.
            _profiles.SelectedItem = profile;
        });
        var remove = FormLayout.Button(T("set.ai.remove"), (_, _) =>
        {
            if (_profiles.SelectedItem is not AiProfile p) return;
            _s.AiProfiles.Remove(p);
            // After a removal, SyncActiveAi runs so the AI that calls go to matches the remaining
            // profiles.
            _s.SyncActiveAi();
            _profiles.Items.Refresh();
        });
        var row = FormLayout.Buttons(add, remove);
        row.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Insert(0, provider);
        panel.Children.Add(row);

        _aiName.LostFocus += (_, _) =>
        {
            // The rename is checked once, when focus leaves the box, and only when the trimmed
            // text differs from the current name; a name RenameAi refuses brings a warning and
            // puts the old name back.
            if (_showing || _profiles.SelectedItem is not AiProfile p || _aiName.Text.Trim() == p.Name) return;
            if (_s.RenameAi(p, _aiName.Text)) _profiles.Items.Refresh();
            else
            {
                SoldadexDialog.Warn(T("set.title"), T("set.ai.nametaken"));
                _aiName.Text = p.Name;
            }
        };
        // Changing the URL also refreshes the model suggestions, because AiProviders.Match picks
        // the provider from the URL.
        _aiUrl.TextChanged += (_, _) => Edit(p => { p.BaseUrl = _aiUrl.Text.Trim(); FillModels(p); });
        _aiKey.PasswordChanged += (_, _) => Edit(p => p.ApiKey = _aiKey.Password.Trim());
        // An editable ComboBox has no TextChanged event of its own, so the handler listens for the
        // routed TextChanged event that its inner text box raises.
        _aiModel.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Edit(p => p.Model = _aiModel.Text.Trim())));
        _aiFields.Children.Add(FormLayout.Rows((T("set.ai.name"), _aiName), (T("set.ai.url"), _aiUrl),
            (T("set.ai.key"), _aiKey), (T("set.ai.model"), _aiModel)));
        panel.Children.Add(_aiFields);
        // ShowProfile is called even when no profile is active, so that with nothing selected the
        // fields are collapsed.
        if (_s.ActiveAi() is { } active) _profiles.SelectedItem = active;
        ShowProfile();
        return panel;
    }

    /// <summary>
    /// Tesseract's languages: those in its folder, one of <see cref="OcrService.Downloadable"/>
    /// fetched now, or a .traineddata file added from disk (<see cref="OcrService.AddLanguageFile"/>),
    /// for a computer that cannot download it when OCR first needs it.
    /// </summary>
    private static UIElement OcrFiles()
    {
        var installed = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Show rebuilds the list of installed languages; it runs once at build time and again
        // after each download or added file.
        void Show() => installed.Text = OcrService.IsAvailable
            ? string.Join(", ", OcrService.AvailableLanguages().Select(OcrService.FriendlyName)) : T("set.ocr.none");
        var pick = new ComboBox { ItemsSource = OcrService.Downloadable, DisplayMemberPath = nameof(OcrService.OcrLang.Name), SelectedIndex = 0, MinWidth = 160 };
        var download = FormLayout.Button(T("set.ocr.download"), async (sender, _) =>
        {
            if (pick.SelectedItem is not OcrService.OcrLang language || sender is not Button button) return;
            // The button stays disabled while the download runs, so the same download cannot be
            // started twice, and it is enabled again afterwards.
            button.IsEnabled = false;
            try { await OcrService.DownloadLanguageAsync(language.Code); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                SoldadexDialog.Error(T("set.title"), string.Format(T("ocr.model.failed"), e.Message));
            }
            button.IsEnabled = true;
            Show();
        });
        var add = FormLayout.Button(T("set.ocr.addfile"), (_, _) =>
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "Tesseract (*.traineddata)|*.traineddata" };
            if (open.ShowDialog() != true) return;
            try { OcrService.AddLanguageFile(open.FileName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SoldadexDialog.Error(T("set.title"), e.Message); }
            Show();
        });
        Show();
        var row = FormLayout.Buttons(download, add);
        row.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Insert(0, pick);
        return new StackPanel { Children = { installed, row } };
    }

    /// <summary>Fills the fields from the chosen profile; with none chosen they are hidden.</summary>
    private void ShowProfile()
    {
        var p = _profiles.SelectedItem as AiProfile;
        _aiFields.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        if (p == null) return;
        // Each assignment below raises a change event, and _showing makes Edit and the rename
        // check return early, so filling the fields never writes partial values back into the
        // profile.
        _showing = true;
        _aiName.Text = p.Name;
        _aiUrl.Text = p.BaseUrl;
        _aiKey.Password = p.ApiKey;
        FillModels(p);
        _aiModel.Text = p.Model;
        _showing = false;
    }

    /// <summary>The models the profile's provider commonly serves, to pick from or type over.</summary>
    private void FillModels(AiProfile p)
    {
        // The typed text is read first and written back after ItemsSource is replaced, because
        // replacing the item list of an editable ComboBox can change its text.
        var typed = _aiModel.Text;
        _aiModel.ItemsSource = AiProviders.Match(p.BaseUrl).CommonModels;
        _aiModel.Text = typed;
    }

    /// <summary>A change to the chosen profile, copied to the AI every call goes to.</summary>
    private void Edit(Action<AiProfile> change)
    {
        if (_showing || _profiles.SelectedItem is not AiProfile p) return;
        change(p);
        // Each edit is copied at once to the AI that calls go to, not only when the window closes.
        _s.SyncActiveAi();
    }

    private static void Section(Panel body, string heading, params (string Label, UIElement Field)[] rows)
    {
        body.Children.Add(Heading(heading));
        body.Children.Add(FormLayout.Rows(rows));
    }

    private static TextBlock Heading(string key) =>
        new() { Text = T(key), FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 8, 0, 4) };

    /// <summary>A drop-down of the values with their texts; choosing one hands it on.</summary>
    private static ComboBox Choice<TValue>((TValue Value, string Text)[] items, TValue current, Action<TValue> chosen)
    {
        var box = new ComboBox();
        foreach (var (value, text) in items) box.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        // FindIndex returns -1 when no item matches, and Math.Max turns that into 0. For example,
        // a stored language of "fr" shows "English" without storing "en".
        box.SelectedIndex = Math.Max(0, Array.FindIndex(items, i => Equals(i.Value, current)));
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is ComboBoxItem { Tag: TValue v }) chosen(v); };
        return box;
    }

    private static TextBox Text(string current, Action<string> changed)
    {
        var box = new TextBox { Text = current };
        // The trimmed text is handed on after every keystroke, not only when the box loses focus.
        box.TextChanged += (_, _) => changed(box.Text.Trim());
        return box;
    }

    private static CheckBox Check(string key, bool current, Action<bool> changed)
    {
        var box = new CheckBox { Content = T(key), IsChecked = current };
        // Click is used instead of Checked and Unchecked because it fires on a user toggle and not
        // when IsChecked is set above; a null IsChecked counts as false.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }
}
