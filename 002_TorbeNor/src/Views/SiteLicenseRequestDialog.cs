/*
 * Builds a site-license request from this machine's domain name and SID plus the buyer details
 * typed in. Domain, SID and a request reference are read once per dialog, and contact and email
 * are prefilled from app settings. Send submits the request online, while Copy puts the same
 * details on the clipboard; both need a joined machine and a form that passes Build.
 */
using System;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// Site-license REQUEST: the customer fills in who they are and we build the request — the domain
/// read from this machine.
/// </summary>
public partial class SiteLicenseRequestDialog : FluentWindow
{
    private readonly MachineDomain _machine = DomainMembership.Current;
    /// <summary>
    /// Created once, so sending and copying quote the same reference.
    /// </summary>
    private readonly string _ref = LicenseRequestService.NewRef();

    public SiteLicenseRequestDialog()
    {
        InitializeComponent();

        // A missing value is shown as a dash.
        DomainText.Text = _machine.DnsName ?? "—";
        SidText.Text = _machine.Sid ?? "—";
        ContactBox.Text = AppSettings.Current.IdName;
        EmailBox.Text = AppSettings.Current.IdEmail;

        // Without a domain, Send is disabled and a notice is shown; the Copy handler also checks
        // Joined.
        SendBtn.IsEnabled = _machine.Joined;
        if (!_machine.Joined)
            Show(Loc.Instance["site.machine.nodomain"]);
    }

    private void Show(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    (LicenseRequestService.Buyer, LicenseRequestService.SiteRequest)? Build()
    {
        var company = CompanyBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        // Email only needs to contain '@'.
        if (company.Length == 0 || email.Length == 0 || !email.Contains('@'))
        {
            Show(Loc.Instance["site.req.need"]);
            return null;
        }
        // Non-numeric, zero or negative input ("abc", "0", "-3") gives 0 seats.
        int seats = int.TryParse(SeatsBox.Text.Trim(), out var n) && n > 0 ? n : 0;

        var buyer = new LicenseRequestService.Buyer("company", ContactBox.Text.Trim(), email, company);
        var site = new LicenseRequestService.SiteRequest(_machine.DnsName ?? "", _machine.Sid ?? "", seats);
        return (buyer, site);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Build returns null after showing its own message, so the pattern fails and nothing is
        // sent.
        if (!_machine.Joined || Build() is not var (buyer, site)) return;

        SendBtn.IsEnabled = false;
        bool ok = await LicenseRequestService.SubmitAsync(_ref, buyer, site);
        Show(ok ? string.Format(Loc.Instance["site.req.sent"], _ref) : Loc.Instance["site.req.failed"]);
        // After a success the button stays disabled so the request is not sent twice; after a
        // failure it is enabled again for a retry.
        SendBtn.IsEnabled = !ok;
    }

    // Needs no internet — the text goes on the clipboard to be sent to us another way.
    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        if (!_machine.Joined || Build() is not var (buyer, site)) return;

        string text = "torbeNor Site License request " + _ref + "\n\n"
                    + LicenseRequestService.BuildIssueBody(_ref, buyer, site);
        try
        {
            // Clipboard access can throw, for example when another program holds the clipboard.
            Clipboard.SetText(text);
            Show(string.Format(Loc.Instance["site.req.copied"], _ref));
        }
        catch { Show(Loc.Instance["site.req.failed"]); }
    }

    private void CopyDomain_Click(object sender, RoutedEventArgs e)
    {
        // Errors are ignored; a missing name or SID adds nothing to the text.
        try { Clipboard.SetText(_machine.DnsName + "  " + _machine.Sid); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
