using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

public partial class OcrDialog : FluentWindow
{
    public string LanguageKey { get; private set; } = "auto";
    /// what the typhoon radios settled on — the Service's own words.
    public PaddleOcrService.TyphoonUse Typhoon { get; private set; }
    public bool UsesAi => Typhoon is PaddleOcrService.TyphoonUse.Assist or PaddleOcrService.TyphoonUse.All or PaddleOcrService.TyphoonUse.Chat;
    public bool SaveAsNewFile { get; private set; } = true;

    private readonly bool _thai = Loc.Instance.IsThai;
    /// while the controls are wired up and the settings are still arriving,
    /// picking is merely showing: nothing is written back until this reads false.
    private bool _forced, _loading = true;

    public OcrDialog()
    {
        InitializeComponent();
        var s = AppSettings.Current;
        // read the saved intention before anything below writes to it
        var t = s.OcrTyphoonUse;
        foreach (var l in OcrLanguages.All) LangBox.Items.Add(_thai ? l.Th : l.En);
        var i = Array.FindIndex(OcrLanguages.All, l => l.Key == s.OcrLanguage);
        // A saved language key no longer in the list shows the first entry.
        LangBox.SelectedIndex = i < 0 ? 0 : i;
        // a saved choice the key on this machine cannot serve falls back to none; nothing is saved
        var ready = TyphoonOcrService.IsConfigured;
        if (string.Equals(t, "local", StringComparison.OrdinalIgnoreCase)) TyphoonLocal.IsChecked = true;
        else if (AiService.IsConfigured && string.Equals(t, "chat", StringComparison.OrdinalIgnoreCase)) TyphoonChat.IsChecked = true;
        else if (ready && string.Equals(t, "all", StringComparison.OrdinalIgnoreCase)) TyphoonAll.IsChecked = true;
        else if (ready && string.Equals(t, "assist", StringComparison.OrdinalIgnoreCase)) TyphoonAssist.IsChecked = true;
        else TyphoonNone.IsChecked = true;
        AiPick.Fill(AiPickBox, s.AiProfileForOcr);
        AiPickPanel.Visibility = AiPick.Any ? Visibility.Visible : Visibility.Collapsed;
        SaveNewBox.IsChecked = s.OcrSaveAsNewFile;
        // Cleared before RefreshReaders so that a reader the saved language cannot serve is forced
        // off on screen, while the forced pass itself still writes nothing.
        _loading = false;
        RefreshReaders();
    }

    private OcrLanguages.Language Chosen => OcrLanguages.All[Math.Max(0, LangBox.SelectedIndex)];

    private void Lang_Changed(object sender, RoutedEventArgs e)
    {
        // SelectionChanged can fire while InitializeComponent is still building the controls below
        // the box, so those controls may not exist yet.
        if (LangNote == null || TyphoonNote == null) return;
        RefreshReaders();
        // only a reader's own picking is remembered, never the scheduling
        if (!IsInitialized || _loading) return;
        AppSettings.Current.OcrLanguage = Chosen.Key;
        AppSettings.Current.Save();
    }

    /// which readers are on offer depends on both questions together: what
    /// the picture is in, and what the key on this machine can do. With a
    /// Tesseract language none of the typhoon readers is on offer.
    private void RefreshReaders()
    {
        if (TyphoonNote == null) return;
        var lang = Chosen;
        // A reader can be offered only when the language is one it speaks and not a Tesseract
        // language; the online choices also need the key.
        var heard = lang.TyphoonSpeaks && !lang.IsTesseract;
        var reachable = heard && TyphoonOcrService.IsConfigured;
        TyphoonLocal.IsEnabled = heard;
        TyphoonAssist.IsEnabled = reachable;
        TyphoonAll.IsEnabled = reachable;
        // the chat reader needs only a configured AI profile
        TyphoonChat.IsEnabled = AiService.IsConfigured && !lang.IsTesseract;
        FreeTierButton.IsEnabled = heard;
        LangNote.Text = Loc.Instance[lang.IsTesseract ? "ocr.lang.tess.note" : lang.Key == "auto" ? "ocr.lang.note" : "ocr.lang.paddle.note"];
        // what the picture is in may have just taken the typhoon's reading of it away
        if ((TyphoonLocal.IsChecked == true && !TyphoonLocal.IsEnabled)
            || (TyphoonAssist.IsChecked == true && !TyphoonAssist.IsEnabled)
            || (TyphoonAll.IsChecked == true && !TyphoonAll.IsEnabled)
            || (TyphoonChat.IsChecked == true && !TyphoonChat.IsEnabled))
        {
            // _forced stops the switch to none from overwriting the saved reader choice, which is
            // still the user's intention for a language that allows it.
            _forced = true;
            TyphoonNone.IsChecked = true;
        }
        // Called directly because a radio that was already checked raises no Checked event, yet
        // the note must follow the new language. Like the force pass, it writes nothing down.
        _forced = true;
        Typhoon_Changed(this, new RoutedEventArgs());
        _forced = false;
    }

    private void Typhoon_Changed(object sender, RoutedEventArgs e)
    {
        if (TyphoonNote == null || LangBox == null) return;
        var lang = Chosen;
        // the reason is said on the line below the radios — a disabled control says nothing of its own
        var t = "";
        if (!lang.TyphoonSpeaks || lang.IsTesseract) t = Loc.Instance["ocr.typhoon.pair"];
        else if (!TyphoonOcrService.IsConfigured && TyphoonLocal.IsChecked != true && TyphoonChat.IsChecked != true) t = Loc.Instance["ocr.typhoon.needkey"];
        TyphoonNote.Text = t;
        TyphoonNote.Visibility = t.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // the force pass, and the window being built, write nothing down
        if (!IsInitialized || _forced || _loading) return;
        // These strings are the ones the constructor reads back, compared without regard to case.
        AppSettings.Current.OcrTyphoonUse = TyphoonLocal.IsChecked == true ? "local"
            : TyphoonChat.IsChecked == true ? "chat"
            : TyphoonAll.IsChecked == true ? "all" : TyphoonAssist.IsChecked == true ? "assist" : "none";
        AppSettings.Current.Save();
    }

    private void AiPick_Changed(object sender, RoutedEventArgs e)
    {
        if (AiPickNote == null) return;
        var model = AiPick.ModelOf(AiPickBox);
        AiPickNote.Text = model.Length == 0 ? "" : string.Format(Loc.Instance["ai.pick.model"], model);
        if (!IsInitialized || _loading) return;
        AppSettings.Current.AiProfileForOcr = AiPick.NameOf(AiPickBox);
        AppSettings.Current.Save();
    }

    /// shows where a free key comes from
    private void FreeTier_Click(object sender, RoutedEventArgs e)
    { var w = new FreeTierDialog { Owner = this }; w.ShowDialog(); }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SaveAsNewFile = SaveNewBox.IsChecked == true;
        // Saved only on change, so pressing OK without touching the box writes nothing.
        if (AppSettings.Current.OcrSaveAsNewFile != SaveAsNewFile)
        {
            AppSettings.Current.OcrSaveAsNewFile = SaveAsNewFile;
            AppSettings.Current.Save();
        }
        LanguageKey = Chosen.Key;
        Typhoon = TyphoonLocal.IsChecked == true ? PaddleOcrService.TyphoonUse.Local
            : TyphoonChat.IsChecked == true ? PaddleOcrService.TyphoonUse.Chat
            : TyphoonAll.IsChecked == true ? PaddleOcrService.TyphoonUse.All
            : TyphoonAssist.IsChecked == true ? PaddleOcrService.TyphoonUse.Assist : PaddleOcrService.TyphoonUse.None;
        DialogResult = true;
        Close();
    }
}
