using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// "Trust my ID" — the one-time chore that makes a signature read as signed by someone and unbroken in Acrobat instead of "signed, but…". Two ways to trust the one ID: on this machine (instant), or handed across as a contact so inspectors who won't install software can become trusted by a click.
public partial class TrustIdDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly X509Certificate2 _cert;

    public TrustIdDialog(X509Certificate2 cert)
    {
        _cert = cert;
        InitializeComponent();
        WhoText.Text = cert.GetNameInfo(X509NameType.SimpleName, false);
        // Checked on open so an ID already trusted here shows as done and its button starts
        // disabled.
        if (CertTrustService.IsTrustedOnThisMachine(cert)) ShowLocalDone();
    }

    private void ShowLocalDone()
    {
        LocalState.Text = Loc.Instance["trust.local.done"];
        LocalState.Visibility = Visibility.Visible;
        LocalBtn.IsEnabled = false;
    }

    private void Local_Click(object sender, RoutedEventArgs e)
    {
        // The view changes only when the service reports success; otherwise the button stays
        // enabled for another try.
        if (CertTrustService.TrustOnThisMachine(_cert)) ShowLocalDone();
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        var t = Loc.Instance;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = t["trust.share.btn"],
            FileName = CertTrustService.FileNameFor(_cert) + ".fdf",
            Filter = "Acrobat FDF Data Exchange (*.fdf)|*.fdf|Certificate (*.cer)|*.cer",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The choice of format follows the typed extension rather than the chosen filter, so
            // any name not ending in .cer is written as FDF.
            if (dlg.FileName.EndsWith(".cer", StringComparison.OrdinalIgnoreCase))
                CertTrustService.SaveCer(_cert, dlg.FileName);
            else
                File.WriteAllBytes(dlg.FileName, CertTrustService.BuildAcrobatFdf(_cert, DateTime.Now));
        }
        catch (Exception ex) { SoldadexDialog.Error(t["trust.title"], ex.Message); return; }
        ShareState.Text = string.Format(t["trust.share.done"], dlg.FileName);
        ShareState.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
}
