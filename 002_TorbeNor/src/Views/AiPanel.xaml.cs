/*
 * A chat side panel that sends the open document to AiService for a summary or for questions, and
 * shows each turn as a bubble in the transcript. The document text is fetched once through
 * DocumentTextProvider and cached. _history holds the turns that go with every request: a system
 * prompt carrying the document, then the assistant and user turns. The provider and model pickers
 * write the choice into AppSettings and save it, with _initialising muting their handlers while
 * the code changes them. The host must call ResetForNewDocument when the document changes, because
 * the cached text and the history would otherwise carry over. AiPick gives other windows the same
 * profile picker.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Right-hand AI chat panel. Summarize / Q&A over the open document,
/// shown as a conversation.
/// </summary>
public partial class AiPanel : UserControl
{
    /// <summary>
    /// Set by the host. Returns the document's full text.
    /// </summary>
    public Func<System.Threading.CancellationToken, Task<string>>? DocumentTextProvider { get; set; }

    /// <summary>
    /// Raised by the close and pop-out buttons; the host decides what happens.
    /// </summary>
    public event EventHandler? CloseRequested;
    public event EventHandler? PopOutRequested;

    /// <summary>
    /// Bound to Messages; every add or clear also toggles the empty hint.
    /// </summary>
    private readonly ObservableCollection<Bubble> _bubbles = new();

    /// <summary>
    /// Shared by summary and chat. An empty result is cached as well, so it is not fetched again
    /// until ResetForNewDocument.
    /// </summary>
    private string? _docText;               // cached document text for this session
    /// <summary>
    /// Sent whole to AiService.ChatAsync on every question, so the model sees the full
    /// conversation.
    /// </summary>
    private readonly List<AiService.ChatMsg> _history = new();
    private bool _initialising;             // suppress selection events while filling the pickers
    /// <summary>
    /// Replaced on each request; ResetForNewDocument cancels only the latest one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AiPanel()
    {
        InitializeComponent();
        Messages.ItemsSource = _bubbles;
        _bubbles.CollectionChanged += (_, _) =>
            EmptyHint.Visibility = _bubbles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // WPF can raise Loaded again when the control is re-parented, for example after a pop-out,
        // and each time the pickers are filled again.
        Loaded += (_, _) => InitSelectors();
    }

    /// <summary>
    /// Fill the provider/model pickers straight from the saved profiles (one
    /// click = known models), then refresh the live models in the background.
    /// </summary>
    public void InitSelectors()
    {
        // Keeps Provider_Changed and Model_Changed from saving the selections made here.
        _initialising = true;
        var s = AppSettings.Current;
        // Clearing the source first makes the combo re-read the list even when it is the same
        // instance.
        ProviderCombo.ItemsSource = null;
        ProviderCombo.ItemsSource = s.AiProfiles;
        var p = s.AiFor(s.AiProfileForChat);
        ProviderCombo.SelectedItem = p;
        FillModels(p);
        _initialising = false;

        // Not awaited, so the saved models show at once; the method catches its own errors.
        AutoFetchModelsAsync();
    }

    private async Task AutoFetchModelsAsync()
    {
        // Returns silently here, unlike Ready, which shows a dialog.
        if (!AiService.IsConfigured) return;
        try
        {
            var models = await AiService.ListModelsAsync();
            // An empty live list leaves the saved models in place.
            if (models.Count == 0) return;
            var keep = ModelCombo.Text;
            _initialising = true;
            ModelCombo.ItemsSource = models;
            // Keeps the current model if the live list has it, otherwise takes the first; a
            // current "m" against the list ["a","b"] becomes "a".
            ModelCombo.Text = models.Contains(keep) && !string.IsNullOrWhiteSpace(keep) ? keep : models[0];
            _initialising = false;
            // Called after the flag is cleared, so the choice is saved.
            SetActiveModel(ModelCombo.Text);
        }
        catch { /* keep the saved models */ }
    }

    private void FillModels(AiProfile? profile)
    {
        // Known models for the provider are matched by base URL; a saved model missing from that
        // list is put first.
        var models = profile is null ? new List<string>()
            : new List<string>(AiProviders.Match(profile.BaseUrl).CommonModels);
        if (profile is not null && !string.IsNullOrWhiteSpace(profile.Model) && !models.Contains(profile.Model))
            models.Insert(0, profile.Model);
        ModelCombo.ItemsSource = models;
        ModelCombo.Text = profile?.Model ?? (models.Count > 0 ? models[0] : "");
    }

    // ---- selectors -------------------------------------------------------

    private void Provider_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initialising || ProviderCombo.SelectedItem is not AiProfile p) return;
        var s = AppSettings.Current;
        // The profile is saved by name, mirrored into the global settings and persisted before the
        // model list is rebuilt for it.
        s.AiProfileForChat = p.Name;
        s.SyncActiveAi();
        s.Save();
        _initialising = true;
        FillModels(p);
        _initialising = false;
    }

    private void Model_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedItem is a string only when a list entry is picked; typed names are handled in
        // Model_LostFocus.
        if (_initialising || ModelCombo.SelectedItem is not string m) return;
        SetActiveModel(m);
    }

    private void Model_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_initialising) return;
        SetActiveModel(ModelCombo.Text?.Trim() ?? "");
    }

    private void SetActiveModel(string model)
    {
        // A blank box does not wipe the saved model.
        if (string.IsNullOrWhiteSpace(model)) return;
        var s = AppSettings.Current;
        var p = Chosen();
        if (p is not null) p.Model = model;
        s.SyncActiveAi();       // mirror the per-tab profiles into the global ActiveAi*
        s.Save();
    }

    /// <summary>
    /// Falls back to the chat profile in settings when nothing is selected in the combo.
    /// </summary>
    private AiProfile? Chosen() =>
        ProviderCombo.SelectedItem as AiProfile ?? AppSettings.Current.AiFor(AppSettings.Current.AiProfileForChat);

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Ready shows a dialog itself when AI is not configured.
        if (!Ready()) return;
        SetBusy(true);
        try
        {
            var models = await AiService.ListModelsAsync();
            if (models.Count > 0)
            {
                var keep = ModelCombo.Text;
                _initialising = true;
                ModelCombo.ItemsSource = models;
                ModelCombo.Text = models.Contains(keep) ? keep : models[0];
                _initialising = false;
                SetActiveModel(ModelCombo.Text);
            }
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["tab.ai"], ex.Message); }
        finally { SetBusy(false); }
    }

    // ---- actions ---------------------------------------------------------

    public async void RunSummary() => await SummarizeAsync();

    /// <summary>Star-ring entry: put the canned prompt into the input and send it.</summary>
    public void AskCanned(string question)
    {
        ChatInput.Text = question;
        // Not awaited; SendAsync reports its own errors.
        SendAsync();
    }

    private async void Summarize_Click(object sender, RoutedEventArgs e) => await SummarizeAsync();

    private async Task SummarizeAsync()
    {
        // Does nothing without a text provider.
        if (!Ready() || DocumentTextProvider is null) return;
        SetBusy(true);
        try
        {
            _cts = new CancellationTokenSource();
            _docText ??= await DocumentTextProvider(_cts.Token);
            if (string.IsNullOrWhiteSpace(_docText))
            {
                SoldadexDialog.Info(Loc.Instance["tab.ai"], Loc.Instance["msg.noselectable"]);
                return;
            }

            // Short maps to 0, detailed to 2, and anything else to 1.
            var length = LenShort.IsChecked == true ? 0 : LenDetailed.IsChecked == true ? 2 : 1;
            var summary = await AiService.SummarizeAsync(_docText, length, _cts.Token);

            AddAssistant(summary);
            // Each summary starts a fresh conversation of system prompt plus summary, while the
            // earlier bubbles stay on screen.
            _history.Clear();
            _history.Add(new AiService.ChatMsg("system",
                "You are a helpful assistant answering questions about the following document. Reply in the user's language.\n\n--- DOCUMENT ---\n" + Trim(_docText!, 24000)));
            _history.Add(new AiService.ChatMsg("assistant", summary));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["tab.ai"], ex.Message); }
        finally { SetBusy(false); }
    }

    private void ChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends; Shift+Enter is left to the text box.
        if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            // SendBtn is disabled while busy, so Enter cannot start a second request.
            if (SendBtn.IsEnabled) SendAsync();
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async Task SendAsync()
    {
        if (!Ready()) return;
        var q = ChatInput.Text?.Trim() ?? "";
        if (q.Length == 0) return;
        // The input is cleared and the question shown before the call, and it is not put back if
        // the call fails.
        ChatInput.Text = "";
        AddUser(q);
        SetBusy(true);
        try
        {
            _cts = new CancellationTokenSource();
            // Seeded only before the first question. With an empty document no system prompt is
            // added, and the chat goes on without one.
            if (_history.Count == 0)
            {
                _docText ??= DocumentTextProvider is null ? "" : await DocumentTextProvider(_cts.Token);
                if (!string.IsNullOrWhiteSpace(_docText))
                    _history.Add(new AiService.ChatMsg("system",
                        "You are a helpful assistant answering questions about the following document. Reply in the user's language.\n\n--- DOCUMENT ---\n" + Trim(_docText!, 24000)));
            }
            // The user turn stays in _history even when the call throws.
            _history.Add(new AiService.ChatMsg("user", q));
            var reply = await AiService.ChatAsync(_history, _cts.Token);
            _history.Add(new AiService.ChatMsg("assistant", reply));
            AddAssistant(reply);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["tab.ai"], ex.Message); }
        finally { SetBusy(false); }
    }

    /// Clear conversation + cached text when loading a different document.
    public void ResetForNewDocument()
    {
        _docText = null;
        _history.Clear();
        _bubbles.Clear();
        // A request still running ends in its OperationCanceledException catch, which shows
        // nothing.
        _cts?.Cancel();
    }

    // ---- helpers ---------------------------------------------------------

    private bool Ready()
    {
        if (AiService.IsConfigured) return true;
        SoldadexDialog.Info(Loc.Instance["tab.ai"], Loc.Instance["ai.notconfigured"]);
        return false;
    }

    private void AddUser(string text) => Add(text, HorizontalAlignment.Right,
        (Brush)FindResource("AccentFillColorDefaultBrush"), Brushes.White);

    private void AddAssistant(string text) => Add(text, HorizontalAlignment.Left,
        (Brush)FindResource("ControlFillColorDefaultBrush"), (Brush)FindResource("TextFillColorPrimaryBrush"));

    private void Add(string text, HorizontalAlignment align, Brush bg, Brush fg)
    {
        _bubbles.Add(new Bubble { Text = text, Align = align, Bg = bg, Fg = fg });
        // Deferred to Background priority so the scroll runs after the new bubble is laid out.
        Dispatcher.BeginInvoke(new Action(() => Transcript.ScrollToBottom()),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SetBusy(bool busy)
    {
        BusyRow.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // All three action buttons are toggled together so only one request runs from the UI at a
        // time.
        SendBtn.IsEnabled = SummarizeBtn.IsEnabled = RefreshBtn.IsEnabled = !busy;
    }

    private void Close_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void PopOut_Click(object sender, RoutedEventArgs e) =>
        PopOutRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Docked mode shows the resize grip and the pop-out button.</summary>
    public void SetDocked(bool docked)
    {
        ResizeGrip.Visibility = docked ? Visibility.Visible : Visibility.Collapsed;
        PopOutBtn.Visibility = docked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // Grip is on the left edge: dragging left (negative X) widens the panel.
        var w = ActualWidth - e.HorizontalChange;
        Width = Math.Clamp(w, 280, 720);
    }

    /// <summary>
    /// Cuts by characters: a 30000-character text keeps its first 24000.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Display model for one chat bubble.</summary>
    private sealed class Bubble
    {
        public string Text { get; init; } = "";
        public HorizontalAlignment Align { get; init; }
        public Brush Bg { get; init; } = Brushes.Transparent;
        public Brush Fg { get; init; } = Brushes.Black;
    }
}

/// <summary>
/// Provider pickers shared by the docked and the popped-out AI window.
/// </summary>
public static class AiPick
{
    public static bool Any => AppSettings.Current.AiProfiles.Count > 0;

    public static void Fill(ComboBox box, string remembered)
    {
        var s = AppSettings.Current;
        box.DisplayMemberPath = "Name";
        box.ItemsSource = null;
        box.ItemsSource = s.AiProfiles;
        // Maps the remembered name to a profile, and takes the first profile when there is no
        // match.
        box.SelectedItem = s.AiFor(remembered);
        if (box.SelectedItem is null && s.AiProfiles.Count > 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to the global active profile when nothing is selected.
    /// </summary>
    public static AiProfile? Chosen(ComboBox box) => box.SelectedItem as AiProfile
        ?? AppSettings.Current.ActiveAi();

    /// <summary>
    /// Unlike Chosen, gives "" when nothing is selected.
    /// </summary>
    public static string NameOf(ComboBox box) => (box.SelectedItem as AiProfile)?.Name ?? "";

    public static string ModelOf(ComboBox box)
    {
        // Uses the profile's model, then the provider's first known model, then "".
        var p = Chosen(box);
        if (p is null) return "";
        return !string.IsNullOrWhiteSpace(p.Model) ? p.Model
            : AiProviders.Match(p.BaseUrl).CommonModels.FirstOrDefault() ?? "";
    }
}
