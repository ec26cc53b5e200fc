using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

public partial class ActivateDialog : FluentWindow
{
    public ActivateDialog()
    {
        InitializeComponent();

        // The whole page scrolls; the cap keeps every section (including the
        // verify/activate buttons) on screen on small displays.
        Scroller.MaxHeight = Math.Max(520, SystemParameters.WorkArea.Height - 190);

        MachineText.Text = MachineCode.Get();
        ReqNameBox.Text = AppSettings.Current.IdName;
        ReqEmailBox.Text = AppSettings.Current.IdEmail;
        if (ReqNameBox.Text.Length > 0 || ReqEmailBox.Text.Length > 0)
            ReqKindPerson.IsChecked = true;   // we hold contact details → remember the buyer is a person
        RefreshState();
        RefreshRequestUi();
        LockHeight();

        // A background domain check may change the site licence — refresh so the result comes to the screen.
        Action onSite = () => Dispatcher.BeginInvoke(new Action(RefreshState));
        SiteLicenseService.Changed += onSite;
        // Unsubscribing on close stops a static event from keeping this window alive and
        // refreshing it after it is closed.
        Closed += (_, _) => SiteLicenseService.Changed -= onSite;
    }

    private static string LocalDate(DateTime? utc) => utc.HasValue ? utc.Value.ToLocalTime().ToString("d MMM yyyy") : "—";

    /// <summary>The Site licence card: what's installed + this machine's domain + the site-licence request.</summary>
    private void RefreshSite(SiteLicenseState s)
    {
        var dom = DomainMembership.Current;
        SiteStatusText.Text = s.Status switch
        {
            SiteLicenseStatus.Active => string.Format(Loc.Instance["site.active"], s.Customer, LicenseService.TierName(SiteLicenseService.TierOf(s)), LocalDate(s.LastVerifiedUtc)),
            SiteLicenseStatus.NeedsDomainCheck => string.Format(Loc.Instance[
                s.LastVerifiedUtc == null ? "site.needcheck.never" : "site.needcheck"], s.Customer, LocalDate(s.LastVerifiedUtc), 60),
            SiteLicenseStatus.Revoked => string.Format(Loc.Instance["site.revoked"], s.Customer),
            SiteLicenseStatus.Expired => string.Format(Loc.Instance["site.expired"], s.Customer, LocalDate(s.ExpiresUtc)),
            SiteLicenseStatus.NotThisDomain => Loc.Instance["site.otherdomain"],
            SiteLicenseStatus.Invalid => Loc.Instance["site.invalid"],
            _ => Loc.Instance["site.none"],
        };
        SiteDomainText.Text = dom.Joined ? string.Format(Loc.Instance["site.machine.domain"], dom.DnsName) : Loc.Instance["site.machine.nodomain"];
        // Requesting a site licence needs domain membership, so the button is disabled on machines
        // that are not domain-joined.
        SiteRequestBtn.IsEnabled = dom.Joined;       // the signed claim needs AD
    }

    private void SiteImport_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Loc.Instance["site.import"], Filter = $"{Loc.Instance["site.filetype"]} (*.arnsite)|*.arnsite|*.*|*.*" };
        if (dlg.ShowDialog(this) != true)
            return;
        if (!SiteLicenseService.TryImport(dlg.FileName, out var err))
        {
            SoldadexDialog.Error(Loc.Instance["site.title"],
                err == "invalid" ? Loc.Instance["site.import.invalid"] : string.Format(Loc.Instance["site.import.failed"], err));
            return;
        }
        RefreshState();
        // The result is not awaited; the Changed handler set up in the constructor repaints the
        // window when the refresh completes.
        SiteLicenseService.RefreshAsync();           // re-confirm the domain in the background
    }

    private void SiteRequest_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SiteLicenseRequestDialog { Owner = this };
        dlg.ShowDialog();
    }

    /// <summary>Sizes the window to the content measured with every optional request panel shown, so toggling
    /// those panels never changes the height; the height is capped to the work area and the content scrolls.
    /// Once the window is loaded, it is re-centered vertically.</summary>
    private void LockHeight()
    {
        // Without a framework element as content there is nothing to measure, so the height is
        // left alone.
        if (Content is not System.Windows.FrameworkElement fe)
            return;
        // Before the first layout pass ActualWidth is 0, so the window's own Width stands in for
        // the measuring width.
        double w = fe.ActualWidth >= 1d ? fe.ActualWidth : Width;

        // Measure the worst case whatever the current toggle state (empty space beats an
        // unreachable button).
        var shape = (ReqDetailsPanel.Visibility, ReqCompanyPanel.Visibility, ReqPrivacyPanel.Visibility, ReqNoneNote.Visibility);
        // Every optional request panel is forced visible and the "none" note hidden, so the
        // measure below covers the tallest layout. The real state is put back from the saved tuple
        // before display.
        ReqDetailsPanel.Visibility = ReqCompanyPanel.Visibility = ReqPrivacyPanel.Visibility = Visibility.Visible;
        ReqNoneNote.Visibility = Visibility.Collapsed;
        fe.Measure(new Size(w, double.PositiveInfinity));
        double target = fe.DesiredSize.Height + 2;    // a hair past the exact height: no 1px scrollbar from a LayoutRounding round
        (ReqDetailsPanel.Visibility, ReqCompanyPanel.Visibility, ReqPrivacyPanel.Visibility, ReqNoneNote.Visibility) = shape;
        // The second measure lays the content out again in its restored shape; without it the last
        // measured layout would be the forced worst case.
        fe.Measure(new Size(w, double.PositiveInfinity));   // back to the real current shape for actual display
        // Manual sizing is needed before Height is set, otherwise SizeToContent would keep
        // resizing the window whenever a panel toggles.
        SizeToContent = SizeToContent.Manual;
        // Example: content measuring 700 on a 680 work area gives Math.Min(702, 640), so Height is
        // 640 and the scroller takes the rest.
        Height = Math.Min(target, SystemParameters.WorkArea.Height - 40);   // MaxHeight caps anyway; this stops a pointless clamp
        if (IsLoaded)                                 // re-center only on the combination change, not at construction
        {
            var wa = SystemParameters.WorkArea;
            // The Math.Max keeps the top edge inside the work area when the window is as tall as
            // the available space.
            Top = Math.Max(wa.Top, wa.Top + (wa.Height - Height) / 2);   // center vertically (pinned to the top if the cap kicks in)
            // This pulls the window back up when its bottom would fall past the work area.
            if (Top + Height > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - Height);
        }
    }

    /// <summary>The right-hand card is conditional on activation state: while NOT licensed,
    /// it's a shopping cart (buyer-details fields + order actions); once Licensed,
    /// it hides completely and the window narrows to just "Your computer ID" on its own —
    /// the buyer's details are hidden (not erased) so a small desktop gets the room back.</summary>
    private void RefreshRequestUi()
    {
        // This card follows the personal licence status only. An active site licence alone still
        // shows the request form.
        bool licensed = LicenseService.Current().Status == LicenseStatus.Licensed;
        RequestCard.Visibility = RequestActions.Visibility = ReqSendBtn.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        LeftSectTitle.Text = Loc.Instance[licensed ? "lic.machine.title" : "lic.req.title"];
        MachineLbl.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        DetailsSect.Visibility = DetailsRule.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        DetailsCol.Width = licensed ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        RuleCol.Width = licensed ? new GridLength(0) : GridLength.Auto;
        // Nothing here resets ReqStatus when there is no sent request, so text from an earlier
        // action stays in place.
        if (AppSettings.Current.PendingLicenseSent && AppSettings.Current.PendingLicenseRef.Length > 0)
        {
            ReqStatus.Text = string.Format(Loc.Instance["lic.req.pending"], AppSettings.Current.PendingLicenseRef);
            ReqCheckBtn.Visibility = Visibility.Visible;
        }
        LockHeight();   // two extra/fewer lines — the window resizes to fit
    }

    // ---------- Machine ID ----------
    private void CopyMachine_Click(object sender, RoutedEventArgs e)
    {
        try { System.Windows.Clipboard.SetText(MachineCode.Get()); } catch { /* clipboard busy — ignore */ }
    }

    // ---------- License request ----------
    private void ReqKind_Changed(object sender, RoutedEventArgs e)
    {
        // The checked-change event can fire while XAML is still loading, before this panel field
        // is assigned.
        if (ReqDetailsPanel == null)
            return; // during InitializeComponent, before the panels exist
        bool anyKind = ReqKindPerson.IsChecked == true || ReqKindCompany.IsChecked == true;
        bool company = ReqKindCompany.IsChecked == true;
        ReqDetailsPanel.Visibility = anyKind ? Visibility.Visible : Visibility.Collapsed;
        ReqPrivacyPanel.Visibility = anyKind ? Visibility.Visible : Visibility.Collapsed;
        ReqNoneNote.Visibility = anyKind ? Visibility.Collapsed : Visibility.Visible;
        ReqCompanyPanel.Visibility = company ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the kind also erases the typed contact details, so a later request built from
        // this form carries none of them.
        if (!anyKind)
        {
            ReqNameBox.Text = ""; ReqEmailBox.Text = "";
        }
        if (!company)
        {
            ReqCompanyBox.Text = ""; ReqTaxBox.Text = ""; ReqAddrBox.Text = "";
        }
        else
            ReqCompanyBox.Focus(); // bring the buyer to the company fields
    }

    /// <summary>Builds the buyer block from the form: anonymous when nothing is given, a person, or a company
    /// whose contact name, tax ID and address go into the note.</summary>
    private LicenseRequestService.Buyer CurrentBuyer(string name, string email)
    {
        // Anyone not marked as a company is sent as a person, or as anonymous when both name and
        // email are empty.
        if (ReqKindCompany.IsChecked != true)
            return (name.Length == 0 && email.Length == 0) ? LicenseRequestService.Buyer.Anonymous : new LicenseRequestService.Buyer("person", name, email, "");
        var company = ReqCompanyBox.Text.Trim();
        var note = new List<string>();
        // The contact name goes into the note only when a company name is present; otherwise the
        // name itself becomes the buyer name below.
        if (company.Length > 0 && name.Length > 0) note.Add("Contact: " + name);
        if (ReqTaxBox.Text.Trim().Length > 0) note.Add("Tax ID: " + ReqTaxBox.Text.Trim());
        if (ReqAddrBox.Text.Trim().Length > 0) note.Add("Address: " + ReqAddrBox.Text.Trim());
        // Note lines are joined with "\n", so an empty list gives an empty note.
        return new LicenseRequestService.Buyer("company", company.Length > 0 ? company : name, email, string.Join("\n", note));
    }

    private void Privacy_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { /* no browser — ignore */ }
        e.Handled = true;
    }

    private async void SendRequest_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateRequestFields(out string name, out string email))
            return;
        if (!SoldadexDialog.Confirm(Loc.Instance["lic.req.title"], Loc.Instance["lic.req.confirm"] + "\n\n" + LicenseRequestService.PreviewText(CurrentBuyer(name, email))))
            return;
        // This check comes after the confirmation prompt. When a request was already sent, its
        // reference is shown and nothing is posted again.
        if (AppSettings.Current.PendingLicenseSent && AppSettings.Current.PendingLicenseRef.Length > 0)
        {
            ReqStatus.Text = string.Format(Loc.Instance["lic.req.already"], AppSettings.Current.PendingLicenseRef);
            ReqCheckBtn.Visibility = Visibility.Visible; // they already sent one — just let them check, don't resend blind
            LockHeight();
            return;
        }

        // The reference is saved before the network call, so a failed or interrupted send reuses
        // the same reference next time.
        string reference = CurrentOrNewRef();
        // The button stays disabled while awaiting, so a second click cannot post the same request
        // twice.
        ReqSendBtn.IsEnabled = false;
        bool posted = await LicenseRequestService.SubmitAsync(reference, CurrentBuyer(name, email));
        ReqSendBtn.IsEnabled = true;

        // The reference is stored whether or not the post succeeded; only a successful post marks
        // it as sent.
        AppSettings.Current.PendingLicenseRef = reference;
        if (posted)
        {
            AppSettings.Current.PendingLicenseSent = true;
            AppSettings.Current.Save();
            ReqStatus.Text = string.Format(Loc.Instance["lic.req.sent2"], reference);
            ReqCheckBtn.Visibility = Visibility.Visible;
        }
        else
        {
            // Not sent: keep the reference (save first, the clipboard may fail) and copy the request so it can be sent by hand.
            AppSettings.Current.Save();
            try { System.Windows.Clipboard.SetText(LicenseRequestService.BuildIssueBody(reference, CurrentBuyer(name, email))); } catch { /* clipboard busy/blocked — the recipient can still type it */ }
            ReqStatus.Text = string.Format(Loc.Instance["lic.req.copied2"], reference, SellerInfo.SalesEmail);
        }
        LockHeight();
    }

    private bool ValidateRequestFields(out string name, out string email)
    {
        name = ReqNameBox.Text.Trim(); email = ReqEmailBox.Text.Trim();
        if (email.Length > 0 && !LooksLikeEmail(email))
        {
            ReqStatus.Text = Loc.Instance["lic.req.bademail"];
            ReqEmailBox.Focus(); return false;
        }
        // A name is only required when an email is given and no company name covers it. An empty
        // form passes and becomes an anonymous buyer.
        if (name.Length == 0 && !(ReqKindCompany.IsChecked == true && ReqCompanyBox.Text.Trim().Length > 0) && email.Length > 0)
        {
            ReqStatus.Text = Loc.Instance["lic.req.noname"];
            ReqNameBox.Focus(); return false;
        }
        return true;
    }

    /// <summary>The one reference of the buyer's current request: minted and saved once, then stable
    /// until it is cleared.</summary>
    private static string CurrentOrNewRef()
    {
        if (string.IsNullOrEmpty(AppSettings.Current.PendingLicenseRef))
        {
            AppSettings.Current.PendingLicenseRef = LicenseRequestService.NewRef();
            AppSettings.Current.Save();
        }
        return AppSettings.Current.PendingLicenseRef;
    }

    /// <summary>Forgets the pending request, so the next one gets a fresh reference.</summary>
    private static void ClearPendingRef()
    {
        AppSettings.Current.PendingLicenseRef = "";
        AppSettings.Current.PendingLicenseSent = false;
        AppSettings.Current.Save();
    }

    private static bool LooksLikeEmail(string email) =>      // sanity check only — not a full RFC-5322 parse
        email.IndexOf('@') is var at and > 0 && email.LastIndexOf('.') is var dot && dot > at + 1 && dot < email.Length - 1 && !email.Contains(' ');

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidateRequestFields(out string name, out string email))
            return;
        string reference = CurrentOrNewRef();
        AppSettings.Current.Save();
        try { System.Windows.Clipboard.SetText(LicenseRequestService.BuildIssueBody(reference, CurrentBuyer(name, email))); }
        catch { /* clipboard busy/blocked — the recipient can still type the two lines */ }
        ReqStatus.Text = string.Format(Loc.Instance["lic.req.copied2"], reference, SellerInfo.SalesEmail);
    }

    /// <summary>One manual check whether the pending request was answered: a licence gets activated,
    /// a rejection frees the reference and shows why.</summary>
    private async void CheckRequest_Click(object sender, RoutedEventArgs e)
    {
        // The reference is copied before the call, because a rejection clears the stored value
        // before the message is built.
        string reference = AppSettings.Current.PendingLicenseRef;   // needed for the reject message after it is cleared
        if (reference.Length == 0)
            return;
        ReqCheckBtn.IsEnabled = false;
        var (sheet, rejected, reason) = await LicenseRequestService.PollAsync(reference);
        ReqCheckBtn.IsEnabled = true;
        // A rejection is handled first and returns, so a sheet that arrives in the same reply is
        // not activated.
        if (rejected)
        {
            ClearPendingRef();
            RefreshRequestUi();
            ReqStatus.Text = LicenseRequestService.RejectedMessage(reference, reason);
            return;
        }
        if (sheet == null)
        {
            ReqStatus.Text = Loc.Instance["lic.req.notyet"];
            return;
        }
        // Only the Licensed status counts as success; any other result keeps the pending reference
        // so the check can be repeated.
        bool ok = LicenseService.Activate(sheet).Status == LicenseStatus.Licensed;
        if (ok)
        {
            // OnActivated runs before RefreshRequestUi, so the sent flag is already cleared when
            // the request UI is redrawn.
            await OnActivated();
            RefreshState();
            RefreshRequestUi();
            ResultText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x33));
            ResultText.Text = Loc.Instance["lic.ok"];
        }
        else
            ReqStatus.Text = Loc.Instance["lic.bad"];   // arrived but did not activate (e.g. a tampered file)
    }

    // ---------- State ----------
    private void RefreshState()
    {
        var lic = LicenseService.Current();
        switch (lic.Status)
        {
            case LicenseStatus.Licensed:
                StateIcon.Symbol = SymbolRegular.CheckmarkCircle20;
                StateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x33));
                StateText.Text = string.Format(Loc.Instance["lic.licensedto"], lic.Name);
                // A year of 2099 or later is shown as perpetual rather than as a date.
                StateSubText.Text = lic.Expires is { } exp && exp.Year < 2099 ? string.Format(Loc.Instance["lic.validuntil"], exp.ToString("d MMM yyyy")) : Loc.Instance["lic.perpetual"];
                break;
            case LicenseStatus.Trial:
                StateIcon.Symbol = SymbolRegular.Clock24;
                StateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9D, 0x5D, 0x00));
                StateText.Text = Loc.Instance["lic.trial"];
                StateSubText.Text = LicenseService.LaunchFreeActive
                    ? string.Format(Loc.Instance["lic.launchfree"], LicenseService.LaunchFreeUntilText)
                    : string.Format(Loc.Instance["lic.daysleft"], lic.TrialDaysLeft, LicenseService.TrialLength);
                // The early-access note is added only for trials longer than 30 days and only when
                // the launch-free period is not running.
                if (LicenseService.TrialLength > 30 && !LicenseService.LaunchFreeActive)
                    StateSubText.Text += "\n" + string.Format(Loc.Instance["lic.trial.early"], LicenseService.TrialLength);
                if (!string.IsNullOrEmpty(LicenseService.LastReason))   // why this trial instead of a licence — the scope answer a buyer needs
                    StateSubText.Text += "\n" + string.Format(Loc.Instance["lic.whytrial"], Loc.Instance[LicenseService.LastReason]);
                break;
            default:
                StateIcon.Symbol = SymbolRegular.ErrorCircle20;
                StateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
                StateText.Text = Loc.Instance["lic.expired"];
                StateSubText.Text = string.Format(Loc.Instance["lic.expired.sub"], LicenseService.TrialLength);
                break;
        }

        // Site licence: domain-machine based — its own truth, independent of the personal file.
        {
            var site = SiteLicenseService.Current();
            RefreshSite(site);
            // An active site licence replaces the header only when there is no personal licence;
            // the site card itself is always refreshed.
            if (site.Status == SiteLicenseStatus.Active && lic.Status != LicenseStatus.Licensed)   // a personal licence wins
            {
                StateIcon.Symbol = SymbolRegular.Building20;
                StateIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x33));
                StateText.Text = string.Format(Loc.Instance["site.state"], site.Customer);
                StateSubText.Text = string.Format(Loc.Instance["site.state.sub"], LicenseService.TierName(SiteLicenseService.TierOf(site)), site.DomainName);
            }
        }
        // The clock warning is appended last, so it shows under whichever header text won above.
        if (TrustedTime.RollbackDetected)
            StateSubText.Text += "\n" + Loc.Instance["lic.clockwarn"];

        // Plans strip: 3 cards that honor the effective tier (personal OR site):
        // the current card gets the accent; while a Trial is running, a note.
        var tier = LicenseService.EffectiveTier();
        PlanFreeTag.Visibility = tier == Tier.Free ? Visibility.Visible : Visibility.Collapsed;
        PlanStdTag.Visibility = tier == Tier.Standard ? Visibility.Visible : Visibility.Collapsed;
        PlanProTag.Visibility = tier == Tier.Professional ? Visibility.Visible : Visibility.Collapsed;
        var accent = (System.Windows.Media.Brush)FindResource("AppAccentBrush");
        var divider = (System.Windows.Media.Brush)FindResource("DividerStrokeColorDefaultBrush");
        PlanFreeCard.BorderBrush = tier == Tier.Free ? accent : divider;
        PlanStdCard.BorderBrush = tier == Tier.Standard ? accent : divider;
        PlanProCard.BorderBrush = tier == Tier.Professional ? accent : divider;
        PlansTrialNote.Text = LicenseService.LaunchFreeActive
            ? string.Format(Loc.Instance["plans.launchnote"], LicenseService.LaunchFreeUntilText)
            : string.Format(Loc.Instance["plans.trialnote"], LicenseService.TrialLength);
        // The note text is always computed, but it is only visible during a trial.
        PlansTrialNote.Visibility = lic.Status == LicenseStatus.Trial ? Visibility.Visible : Visibility.Collapsed;

        bool licensed = lic.Status == LicenseStatus.Licensed;
        ManualPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        ActivateBtn.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        DeactivateBtn.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        TransferBtn.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        ChangeKeyLink.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        RefundLink.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed; // only meaningful for the current activation
        DetailsCard.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;

        if (licensed)
        {
            DRef.Text = lic.Name ?? "—";
            DEdition.Text = string.IsNullOrWhiteSpace(lic.Edition) ? "—" : Capitalize(lic.Edition);
            DIssued.Text = lic.Issued?.ToString("d MMM yyyy") ?? "—";

            string actDate = AppSettings.Current.LicenseActivatedOn;
            // The activation date is a stored string; if it is empty or cannot be parsed, a dash
            // is shown.
            DActivated.Text = DateTime.TryParse(actDate, out var actD) ? actD.ToString("d MMM yyyy") : "—";

            DExpires.Text = lic.Expires is { } exp && exp.Year < 2099 ? exp.ToString("d MMM yyyy") : Loc.Instance["lic.perpetual"];
        }

        LockHeight();   // rows shown/hidden (licensed ↔ unlicensed) → the conditional height changes with them
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];

    private async void Transfer_Click(object sender, RoutedEventArgs e)
    {
        if (!SoldadexDialog.Confirm(Loc.Instance["lic.title"], Loc.Instance["lic.transfer.ask"])) return;
        // The hash must be read before ReleaseForTransfer, because after that there is no licence
        // left to hash and the receipt would be skipped.
        string releasedHash = LicenseService.CurrentLicenseHash(); // freeze before ReleaseForTransfer deletes it
        // A null tombstone means nothing was released; the method stops before touching the
        // clipboard, the receipt or the pending reference.
        string tombstone = LicenseService.ReleaseForTransfer();
        if (tombstone == null)
        { SoldadexDialog.Error(Loc.Instance["lic.title"], Loc.Instance["lic.bad"]); return; }
        // The clipboard text is a fixed header line followed by the tombstone, so it can be pasted
        // elsewhere in one piece.
        string away = "TORBENOR-RELEASE\n" + tombstone;
        try { System.Windows.Clipboard.SetText(away); } catch { }
        // The receipt goes out before ClearPendingRef, and it uses ActiveLicenseRef, which this
        // method does not clear.
        await ReportLifecycle("released", releasedHash);
        ClearPendingRef();
        RefreshState();
        RefreshRequestUi();
        SoldadexDialog.Info(Loc.Instance["lic.title"], Loc.Instance["lic.transfer.done"]);
    }

    private async void Refund_Click(object sender, RoutedEventArgs e)
    {
        if (!SoldadexDialog.Confirm(Loc.Instance["lic.title"], Loc.Instance["lic.refund.ask"])) return;
        // One refund reference is used both for revoking the licence and in the text shown to the
        // user, so it must be created before RefundAndRevoke.
        string refundRef = LicenseRequestService.NewRefundRef();   // minted HERE so the same id both revokes and bookmarks
        string releasedHash = LicenseService.CurrentLicenseHash(); // freeze before RefundAndRevoke deletes it
        string tombstone = LicenseService.RefundAndRevoke(refundRef);
        if (tombstone == null)
        { SoldadexDialog.Error(Loc.Instance["lic.title"], Loc.Instance["lic.bad"]); return; }
        try { System.Windows.Clipboard.SetText("TORBENOR-REFUND " + refundRef + "\n" + tombstone); } catch { }   // one line with the reference above the tombstone
        await ReportLifecycle("refund", releasedHash);
        ClearPendingRef();
        RefreshState(); RefreshRequestUi();
        SoldadexDialog.Info(Loc.Instance["lic.title"], string.Format(Loc.Instance["lic.refund.done"], refundRef, SellerInfo.SupportEmail));
    }

    private void ChangeKey_Click(object sender, RoutedEventArgs e)
    {
        // Only the controls are switched here; the current licence stays installed until a new key
        // activates.
        ManualPanel.Visibility = Visibility.Visible;
        ActivateBtn.Visibility = Visibility.Visible;
        DeactivateBtn.Visibility = Visibility.Collapsed;
        ChangeKeyLink.Visibility = Visibility.Collapsed;
        RefundLink.Visibility = Visibility.Collapsed;
        KeyBox.Focus();
        LockHeight();
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Destructive: ask first.
        if (!SoldadexDialog.Confirm(Loc.Instance["lic.title"], Loc.Instance["lic.deactivate.ask"])) return;
        // The hash is captured first because Deactivate removes the licence that
        // CurrentLicenseHash reads.
        string releasedHash = LicenseService.CurrentLicenseHash(); // freeze before Deactivate deletes it
        // Unlike transfer and refund, deactivation keeps the pending request reference.
        LicenseService.Deactivate();
        await ReportLifecycle("deactivated", releasedHash);
        RefreshState();
        RefreshRequestUi();
    }

    /// <summary>Reports a finished removal under the active licence reference, when there is one
    /// and the licence hash was captured.</summary>
    private static async Task ReportLifecycle(string eventType, string licenseHash)
    {
        string refStr = AppSettings.Current.ActiveLicenseRef;
        // A removal is only reported with both a reference and a hash; with an empty reference or
        // a null or empty hash nothing is posted.
        if (refStr.Length > 0 && !string.IsNullOrEmpty(licenseHash))   // hash captured BEFORE the local file was deleted
            await LicenseRequestService.PostReceiptAsync(refStr, eventType, licenseHash);
    }

    /// <summary>After a successful activation: the request's reference becomes the active licence reference,
    /// the pending mark is cleared and the activation receipt goes out.</summary>
    private static async Task OnActivated()
    {
        // A pending request reference wins over the stored active one, so a licence that answers a
        // new request is recorded under that request.
        string reference = AppSettings.Current.PendingLicenseRef;
        if (reference.Length == 0)
            reference = AppSettings.Current.ActiveLicenseRef; // re-activation from file — same ref still answers
        // With neither reference set, for example a key pasted without any request, no receipt is
        // posted and nothing is saved.
        if (reference.Length == 0)
            return;

        AppSettings.Current.ActiveLicenseRef = reference;
        // Only the sent flag is cleared. PendingLicenseRef stays set, so RefreshRequestUi and
        // SendRequest_Click still find it until it is cleared.
        AppSettings.Current.PendingLicenseSent = false;
        AppSettings.Current.Save();
        // The hash is read after activation, so it belongs to the licence that was just installed.
        await LicenseRequestService.PostReceiptAsync(reference, "activated", LicenseService.CurrentLicenseHash());
    }

    // ---------- Import & Activate (manual file / pasted key) ----------
    private void FromFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "torbeNor license (*.arnlic;*.txt)|*.arnlic;*.txt|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        // A file that cannot be read leaves the key box as it was.
        try { KeyBox.Text = File.ReadAllText(dlg.FileName); }
        catch { /* unreadable file — ignore; the box keeps its old content */ }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // After a failed activation the pasted key stays in the box so it can be corrected.
        var info = LicenseService.Activate(KeyBox.Text);
        if (info.Status == LicenseStatus.Licensed)
        {
            ResultText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0F, 0x7B, 0x33));
            ResultText.Text = Loc.Instance["lic.ok"];
            await OnActivated();
            RefreshState();
            RefreshRequestUi();
        }
        else
        {
            ResultText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
            ResultText.Text = info.Status switch
            {
                LicenseStatus.WrongMachine => Loc.Instance["lic.wrongmachine"],
                LicenseStatus.Released => Loc.Instance["lic.released"],
                _ => Loc.Instance["lic.bad"],
            };
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
