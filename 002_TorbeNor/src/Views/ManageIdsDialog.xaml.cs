/*
 * Shows the user's digital IDs as cards and lets them view a certificate, remove an ID, import a
 * .pfx file or create a new one. Refresh rebuilds the list from DigitalIdService.List, wrapping
 * each ID in an IdRow whose computed properties feed the card bindings, and switches between the
 * empty state and the header with a count. The remove, import and create handlers call Refresh
 * afterwards when they change the set of IDs. Row buttons find their ID through the clicked
 * element's DataContext.
 */
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Controls;

// The list of Digital IDs (DigitalIdService): every ID gets a small card
// with View certificate / Remove.

namespace TorbeNor.Views;

public partial class ManageIdsDialog : FluentWindow
{
    /// <summary>
    /// Binding wrapper around one DigitalId; every property is recomputed from Id on each read, and
    /// only the brushes are shared statics.
    /// </summary>
    public sealed class IdRow
    {
        public required DigitalId Id { get; init; }
        public string Name => Id.DisplayName;

        // store (OS certificate store) → blue monitor glyph; file (protected key on disk) → amber key
        public SymbolRegular Icon => Id.IsFile ? SymbolRegular.Key20 : SymbolRegular.DesktopPulse20;
        public Brush IconBrush => Id.IsFile ? Amber : Blue;
        public string BadgeText => Id.IsFile ? Loc.Instance["mid.badge.file"] : Loc.Instance["mid.badge.store"];
        public Brush BadgeBg   => Id.IsFile ? AmberBg : BlueBg;
        public Brush BadgeFg   => Id.IsFile ? AmberFg : BlueFg;

        // file → its path on disk; store → "issued by …"
        public string Line2    => Id.IsFile ? Id.PfxPath ?? "" : $"{Loc.Instance["mid.issuedby"]}: {Id.Issuer}";
        public string Line2Tip => Id.IsFile ? Id.PfxPath : Id.Issuer;

        /// <summary>
        /// Expiry is shown only for store IDs, and DateTime.MaxValue counts as an unknown expiry.
        /// </summary>
        public bool KnowsExpiry   => !Id.IsFile && Id.Expires != DateTime.MaxValue;
        public bool Expired       => KnowsExpiry && Id.Expires < DateTime.Now;
        /// <summary>
        /// A window of 30 days: an ID expiring in 20 days is amber, one expiring in 40 days stays
        /// gray.
        /// </summary>
        public bool ExpiringSoon  => KnowsExpiry && !Expired && Id.Expires < DateTime.Now.AddDays(30);
        public string ExpiresText => Expired ? $"{Loc.Instance["mid.expired"]}: {Id.Expires:d MMM yyyy}"
                                             : $"{Loc.Instance["mid.expires"]}: {Id.Expires:d MMM yyyy}";
        /// <summary>
        /// Red wins over amber, which wins over gray.
        /// </summary>
        public Brush ExpiresBrush => Expired ? Red : ExpiringSoon ? AmberFg : Gray;
        public Visibility ExpiresVis => KnowsExpiry ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The View certificate button appears only when the ID already carries a loaded
        /// certificate.
        /// </summary>
        public Visibility CertBtnVis => Id.Certificate != null ? Visibility.Visible : Visibility.Collapsed;

        // the card colours, frozen once
        static readonly Brush Blue = Freeze(new SolidColorBrush(Color.FromRgb(0x21, 0x66, 0xC9)));
        static readonly Brush BlueBg = Freeze(new SolidColorBrush(Color.FromArgb(0x2A, 0x21, 0x66, 0xC9)));
        static readonly Brush BlueFg = Freeze(new SolidColorBrush(Color.FromRgb(0x1B, 0x51, 0xA0)));
        static readonly Brush Amber = Freeze(new SolidColorBrush(Color.FromRgb(0xB5, 0x76, 0x0A)));
        static readonly Brush AmberBg = Freeze(new SolidColorBrush(Color.FromArgb(0x2E, 0xF5, 0x9E, 0x0B)));
        static readonly Brush AmberFg = Freeze(new SolidColorBrush(Color.FromRgb(0x9D, 0x5D, 0x00)));
        static readonly Brush Red = Freeze(new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)));
        static readonly Brush Gray = Freeze(new SolidColorBrush(Color.FromRgb(0x8A, 0x8F, 0x94)));
        /// <summary>
        /// Frozen brushes are immutable, so one instance can be shared by every row.
        /// </summary>
        static Brush Freeze(Brush b) { b.Freeze(); return b; }
    }

    public ManageIdsDialog()
    {
        InitializeComponent();
        // Clamping waits for Loaded so the window has its laid-out size.
        Loaded += (_, _) => DialogSizer.ClampHeight(this);
        Refresh();
    }

    void Refresh()
    {
        var rows = DigitalIdService.List().Select(id => new IdRow { Id = id }).ToList();
        List.ItemsSource = rows;
        var empty = rows.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        HeaderRow.Visibility  = empty ? Visibility.Collapsed : Visibility.Visible;
        CountText.Text        = string.Format(Loc.Instance["mid.count"], rows.Count);
        // Before loading, the Loaded handler does the clamp instead.
        if (IsLoaded) DialogSizer.ClampHeight(this);   // row count changed → re-clamp
    }

    void ViewCert_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose element is not bound to an IdRow.
        if ((sender as FrameworkElement)?.DataContext is not IdRow row) return;
        X509Certificate2? cert = row.Id.Certificate;
        // File ID: the cert lives in its .pfx — load it on demand, asking for the password.
        if (cert == null && row.Id.IsFile)
        {
            // Any exception from loading the .pfx is reported as a wrong password, and the viewer
            // is not opened.
            try { cert = DigitalIdService.Load(row.Id, () => SoldadexDialog.Prompt(Loc.Instance["mid.title"], string.Format(Loc.Instance["mid.pfxpw"], row.Name), "", true)); }
            catch { SoldadexDialog.Error(Loc.Instance["mid.title"], Loc.Instance["mid.badpw"]); return; }
        }
        if (cert == null) return;
        // The native window handle makes this dialog the owner of the certificate viewer.
        var owner = new WindowInteropHelper(this).Handle;
        CertViewer.Show(cert, owner);
    }

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not IdRow row) return;
        var msg = row.Id.IsFile ? Loc.Instance["mid.rmfile"] : string.Format(Loc.Instance["mid.rmstore"], row.Id.DisplayName);
        if (!SoldadexDialog.Confirm(Loc.Instance["mid.title"], msg)) return;
        // The list is refreshed only when removal succeeds; otherwise an error is shown and the
        // cards stay as they were.
        if (DigitalIdService.Remove(row.Id)) Refresh();
        else SoldadexDialog.Error(Loc.Instance["mid.title"], Loc.Instance["mid.rmfail"]);
    }

    void AddFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Digital ID (*.pfx)|*.pfx|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        // The result of the import is not checked, so Refresh runs whether the file was added or
        // the password prompt was cancelled.
        DigitalIdService.AddFileAsking(dlg.FileName, () => SoldadexDialog.Prompt(Loc.Instance["mid.title"],
            string.Format(Loc.Instance["mid.pfxpw"], Path.GetFileName(dlg.FileName)), "", true));
        Refresh();
    }

    void Create_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CreateIdDialog { Owner = this };
        // The list changes only when the create dialog returns true and reports a created ID.
        if (dlg.ShowDialog() == true && dlg.Created is { } id)
        {
            Refresh();
            SoldadexDialog.Info(Loc.Instance["mid.title"], string.Format(Loc.Instance["mid.created"], id.DisplayName, id.Store));
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
