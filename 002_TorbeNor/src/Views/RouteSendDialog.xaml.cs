/*
 * Builds an editable mail draft for a signing route, or for a document without a route, and hands
 * it back to the caller. The constructor shows a status card for the chosen kind, and `Fill`
 * copies `RouteMail.Build` or `RouteMail.Plain` output into the To, Cc, subject and body boxes.
 * Changing the reason or the notify checkbox rebuilds the draft, but a body the user has edited is
 * kept. The To box offers recent recipients that match the fragment after the last separator. On
 * confirm, `Open_Click` parses the boxes into `Message`, sets `Via` and closes with true; the
 * caller then reads `Message`, `Via` and `NotifySender`.
 */
using System.IO;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>Письмо по маршруту подписания. Три режима:
///   • далее / подписано — следующему на подпись / коллегам;
///   • возврат — автору с причиной (выставляет сам маршрут);
///   • свободное — письмо с готовым документом, без маршрута.
/// Получатели, копия, тема и текст правятся перед отправкой.</summary>
public partial class RouteSendDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Assigned only in Open_Click, so it stays null when the dialog is cancelled.
    /// </summary>
    public RouteMailMessage? Message { get; private set; }
    public MailVia Via { get; private set; }
    /// <summary>
    /// Read live from the checkbox rather than stored, so it reflects the state at the moment the
    /// caller asks.
    /// </summary>
    public bool NotifySender => NotifyCheck.IsChecked == true;

    private readonly RouteMailKind _kind;
    private readonly SigningRoute? _route;
    private readonly IReadOnlyList<SignatureInfo> _signatures;
    private readonly string _me;
    private readonly string _attachment;
    private readonly string _docName;
    private readonly bool _justSigned;
    /// <summary>
    /// Set by any BodyBox edit; Fill clears it after writing the body, because its own write also
    /// fires TextChanged.
    /// </summary>
    private bool _bodyTouched;
    /// <summary>
    /// Stays false until the constructor ends, so Fill writing into ToBox does not open the
    /// suggestion popup.
    /// </summary>
    private bool _suggestReady;

    public RouteSendDialog(string me, string attachment, bool justSigned)
        : this(RouteMailKind.Plain, null, Array.Empty<SignatureInfo>(), me, attachment, justSigned) { }

    public RouteSendDialog(RouteMailKind kind, SigningRoute? route,
        IReadOnlyList<SignatureInfo> signatures, string me, string attachment,
        bool justSigned = false)
    {
        InitializeComponent();
        Loaded += (_, _) => DialogSizer.ClampHeight(this);
        // Without a route the kind is forced to Plain; the parameter is overwritten too, so later
        // checks on kind agree with _kind.
        _kind = route == null ? RouteMailKind.Plain : kind;
        kind = _kind;
        _route = route;
        _signatures = signatures;
        _me = me;
        _attachment = attachment;
        _justSigned = justSigned;
        _docName = Path.GetFileNameWithoutExtension(attachment);

        var loc = Loc.Instance;
        var title = _kind switch
        {
            RouteMailKind.Approved => loc["route.send.title.approved"],
            RouteMailKind.SendBack => loc["route.send.title.back"],
            RouteMailKind.Plain => loc["mail.title"],
            _ => loc["route.send.title.next"]
        };
        Title = title;
        Bar.Title = title;

        // Статус — кто уже подписал и как идёт дело.
        var done = route == null ? new List<RouteSigned>() : RouteMail.SignedSoFar(route, signatures);
        // Each signer becomes "✓ name — time", with the time in the current culture's short "g"
        // format, joined by three spaces.
        StatusWho.Text = string.Join("   ", done.Select(s => "✓ " + s.Name + (s.At is { } at ? " — " + at.ToString("g") : "")));
        StatusWho.Visibility = done.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (route == null)
        {
            StatusCard.Visibility = Visibility.Collapsed;
        }
        else switch (_kind)
        {
            case RouteMailKind.Approved:
                StatusHead.Text = string.Format(loc["route.done"], route.Signers.Count);
                Paint("SigGoodWashBrush", "SigGoodInkBrush");
                break;
            case RouteMailKind.SendBack:
                StatusHead.Text = string.Format(loc["route.status.back"], route.From);
                // For a send-back the signed list is replaced by a note and shown even when nobody
                // has signed.
                StatusWho.Text = loc["route.status.back.note"];
                StatusWho.Visibility = Visibility.Visible;
                Paint("SigProblemWashBrush", "SigProblemInkBrush");
                break;
            default:
                // Math.Min clamps an index past the end to the last signer: with 3 signers and
                // next = 3, index 2 is named.
                var next = route.Next(signatures.Count);
                StatusHead.Text = string.Format(loc["route.status.next"], done.Count,
                    route.Signers.Count, route.Signers[Math.Min(next, route.Signers.Count - 1)].Name);
                // нейтрально: обычная карточка и обычный текст
                Paint("ControlFillColorSecondaryBrush", "TextFillColorPrimaryBrush");
                break;
        }

        var back = kind == RouteMailKind.SendBack;
        ReasonLabel.Visibility = ReasonBox.Visibility = back ? Visibility.Visible : Visibility.Collapsed;
        // route! holds because a null route has already turned the kind into Plain, so Next
        // implies a route.
        NotifyCheck.Visibility = kind == RouteMailKind.Next && route!.FromEmail.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        NotifyCheck.Content = string.Format(loc["route.notifysender"], route?.From ?? "");
        NotifyCheck.IsChecked = AppSettings.Current.RouteNotifySender;
        AttachText.Text = Path.GetFileName(attachment);
        var hasProgram = RouteMail.HasMailProgram();
        ViaProgram.Visibility = hasProgram ? Visibility.Visible : Visibility.Collapsed;
        // The program option is preselected only when a mail program exists and the saved choice
        // is "Program" or unset; otherwise copying is selected.
        ProgramNote.Text = string.Format(loc["route.via.program.note"], MailProgramName());
        (hasProgram && (AppSettings.Current.RouteMailVia ?? "Program") == "Program"
            ? ViaProgram : ViaCopy).IsChecked = true;

        Fill(true);
        // A send-back starts with Open disabled; Reason_Changed enables it once the reason is
        // non-blank.
        OpenBtn.IsEnabled = !back;
        BodyBox.TextChanged += (_, _) => _bodyTouched = true;
        // Focus goes to the reason box for a send-back, the To box for a plain mail, and otherwise
        // the Open button.
        Loaded += (_, _) => (back ? ReasonBox : kind == RouteMailKind.Plain ? ToBox : (UIElement)OpenBtn).Focus();
        _suggestReady = true;
    }

    // ---------- подсказки по истории ----------

    /// <summary>Адресат после последней запятой — то, что сейчас вводят.</summary>
    private string Typing()
    {
        var t = ToBox.Text;
        // The last ',' or ';' wins: "a@x, b; ca" gives "ca"; with no separator the index is -1 and
        // the whole text is returned.
        int comma = Math.Max(t.LastIndexOf(','), t.LastIndexOf(';'));
        return t[(comma + 1)..].Trim();
    }

    private void To_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_suggestReady || !ToBox.IsKeyboardFocusWithin)   // не всплыть при открытии: fill пишет в ToBox
            return;
        var typed = Typing();
        // Recent recipients must contain the fragment (case-insensitive) and must not already
        // appear in the box; at most six are shown.
        var recent = typed.Length == 0 ? [] : (AppSettings.Current.RecentRecipients ?? [])
            .Where(r => r.Contains(typed, StringComparison.CurrentCultureIgnoreCase)
                        && !ToBox.Text.Contains(r, StringComparison.OrdinalIgnoreCase))
            .Take(6).ToList();
        SuggestList.ItemsSource = recent;
        Suggest.IsOpen = recent.Count > 0;
        if (recent.Count > 0) SuggestList.SelectedIndex = 0;
    }

    private void Take(string person)
    {
        var t = ToBox.Text;
        int comma = Math.Max(t.LastIndexOf(','), t.LastIndexOf(';'));
        // Keeps everything up to the last separator and appends the pick: "a@x, jo" with "john@y"
        // becomes "a@x, john@y, ".
        ToBox.Text = (comma >= 0 ? t[..(comma + 1)] + " " : "") + person + ", ";
        ToBox.CaretIndex = ToBox.Text.Length;
        Suggest.IsOpen = false;
        ToBox.Focus();
    }

    private void Suggest_Pick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (SuggestList.SelectedItem is string r) Take(r);
    }

    private void To_Keys(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!Suggest.IsOpen) return;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Up:
                // Up and Down clamp at the first and last item instead of wrapping.
                SuggestList.SelectedIndex = Math.Max(0, SuggestList.SelectedIndex - 1);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Down:
                SuggestList.SelectedIndex = Math.Min(SuggestList.Items.Count - 1, SuggestList.SelectedIndex + 1);
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Enter or System.Windows.Input.Key.Tab:
                if (SuggestList.SelectedItem is string r) Take(r);
                else return;
                e.Handled = true;
                break;
            case System.Windows.Input.Key.Escape:
                Suggest.IsOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void To_Left(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Focus moving into the list keeps the popup open so a mouse pick can land.
        if (e.NewFocus is DependencyObject dp && (SuggestList == dp || SuggestList.IsAncestorOf(dp))) return;
        Suggest.IsOpen = false;
    }

    // ---------- статус-карточка ----------

    private void Paint(string wash, string ink)
    {
        // Resource references rather than fixed brushes, so the card follows theme resource
        // changes.
        StatusCard.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, wash);
        StatusHead.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ink);
        StatusWho.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, ink);
    }

    /// <summary>Имя почтовой программы по умолчанию из реестра; пустая строка, если не найдено.</summary>
    private static string MailProgramName()
    {
        try
        {
            // The current user is checked before the machine; the key's default value names the
            // program, and any failure yields "".
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var k = hive.OpenSubKey(@"Software\Clients\Mail");
                if (k?.GetValue("") is string s && s.Trim().Length > 0) return s.Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>То же, что уйдёт при отправке, — для черновика на просмотр.</summary>
    private RouteMailMessage Built()
        => _route != null
            ? RouteMail.Build(_kind, _route, _signatures, _me, _attachment, _docName,
                NotifyCheck.IsChecked == true, ReasonBox.Text)
            : RouteMail.Plain(_attachment, _docName, _me, _justSigned);

    /// <summary>Получатели, копия и тема — из собранного письма; тело — только при сбросе
    /// или пока его не правили вручную.</summary>
    private void Fill(bool resetBody)
    {
        var m = Built();
        // To, Cc and subject are always overwritten, so manual edits to them are lost whenever the
        // reason or notify state changes.
        ToBox.Text = string.Join(", ", m.To);
        CcBox.Text = string.Join(", ", m.Cc);
        SubjectBox.Text = m.Subject;
        if (resetBody || !_bodyTouched)
        {
            BodyBox.Text = m.Body;
            _bodyTouched = false;
        }
    }

    private void Reason_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (BodyBox == null) return;   // InitializeComponent вызывает обработчик раньше, чем создан BodyBox
        Fill(resetBody: false);
        // This is the only place that re-enables Open after the constructor disabled it for a
        // send-back.
        OpenBtn.IsEnabled = ReasonBox.Text.Trim().Length > 0;
    }

    private void Notify_Changed(object sender, RoutedEventArgs e)
    {
        // Same guard as Reason_Changed for events raised during InitializeComponent.
        if (BodyBox == null) return;
        Fill(resetBody: false);
    }

    /// <summary>Адресаты — через запятую или «;»; «Имя &lt;адрес&gt;» разбирается.</summary>
    internal static List<MailPerson> People(string text)
    {
        var result = new List<MailPerson>();
        foreach (var part in text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var lt = part.IndexOf('<');
            var gt = part.LastIndexOf('>');
            // "Name <a@x>" gives a name and an address, a bare "b@y" gives only an address, and
            // text without '@' gives only a name.
            if (lt >= 0 && gt > lt) result.Add(new MailPerson(part[..lt].Trim(), part[(lt + 1)..gt].Trim()));
            else if (part.Contains('@')) result.Add(new MailPerson("", part));
            else result.Add(new MailPerson(part, ""));
        }
        return result;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here because Open_Click can be reached regardless of how the button was
        // enabled.
        if (_kind == RouteMailKind.SendBack && ReasonBox.Text.Trim().Length == 0)
        {
            SoldadexDialog.Info(Title, Loc.Instance["route.needreason"]);
            return;
        }
        Via = ViaProgram.IsChecked == true ? MailVia.Program : MailVia.Copy;
        // The subject is trimmed, but the body is sent exactly as edited.
        Message = new RouteMailMessage(People(ToBox.Text), People(CcBox.Text),
            SubjectBox.Text.Trim(), BodyBox.Text, _attachment);
        // Recipients from both To and Cc are passed to Remember before DialogResult closes the
        // window.
        RouteMail.Remember(Message.To.Concat(Message.Cc));
        DialogResult = true;
    }

    /// <summary>
    /// Message stays null, so the caller has nothing to send.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
