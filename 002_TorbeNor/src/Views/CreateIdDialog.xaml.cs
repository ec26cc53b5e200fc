using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Microsoft.Win32;

namespace TorbeNor.Views;

/// <summary>
/// Creates a NEW software Digital ID (self-signed) — either in the Windows store
/// (automatic) or as a password-protected .pfx file (manual). No existing Digital ID
/// is required.
/// </summary>
public partial class CreateIdDialog
{
    /// <summary>
    /// Set only after CreateSelfSigned succeeds; stays null when the dialog is cancelled or
    /// creation throws.
    /// </summary>
    public DigitalId? Created { get; private set; }

    // Countries for a certificate's C=. Code is the ISO-3166 code written into the cert;
    // the name is just a readable label in the picker.
    private static readonly (string Code, string Name)[] Countries =
    {
        ("TH", "Thailand"), ("US", "United States"), ("GB", "United Kingdom"), ("SG", "Singapore"),
        ("JP", "Japan"), ("CN", "China"), ("IN", "India"), ("AU", "Australia"), ("DE", "Germany"),
        ("FR", "France"), ("MY", "Malaysia"), ("VN", "Vietnam"), ("ID", "Indonesia"),
        ("PH", "Philippines"), ("KR", "South Korea"), ("HK", "Hong Kong"), ("TW", "Taiwan"),
        ("AE", "United Arab Emirates"),
    };

    public CreateIdDialog()
    {
        InitializeComponent();
        // Build the Country dropdown from the list above.
        foreach (var (code, name) in Countries)
            CountryCombo.Items.Add(new ComboBoxItem { Content = $"{code} — {name}", Tag = code });
        // Index 0 is the first entry of Countries, so reordering that array changes the default
        // country.
        CountryCombo.SelectedIndex = 0; // default to Thailand
    }

    // Options page: picking "From a file" reveals the path + passphrase inputs.
    private void Store_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FilePanel is null) return; // fires once while the dialog is still being built
        // Index 1 is "From a file (.pfx)" in the XAML; any other index means the Windows store.
        bool file = StoreCombo.SelectedIndex == 1;
        FilePanel.Visibility = file ? Visibility.Visible : Visibility.Collapsed;
        StoreHint.Text = Loc.Instance[file ? "cid.storehint1" : "cid.storehint0"];
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // SaveFileDialog: choose where the .pfx is written and pick its filename in one step.
        var sfd = new SaveFileDialog
        {
            Filter = "Digital ID (*.pfx)|*.pfx",
            FileName = (string.IsNullOrWhiteSpace(NameBox.Text) ? "MyDigitalID" : SafeName(NameBox.Text)) + ".pfx",
        };
        // Only the path is filled in here; nothing is written until Create runs.
        if (sfd.ShowDialog() == true) PathBox.Text = sfd.FileName;
    }

    /// <summary>
    /// Validates in order (name, then path, then password for file output) and stops at the first
    /// failure, leaving the dialog open.
    /// </summary>
    private void Create_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            SoldadexDialog.Error(Loc.Instance["dlg.createid"], Loc.Instance["msg.needname"]);
            return;
        }
        bool userStore = StoreCombo.SelectedIndex == 0;
        string? path = null, password = null;
        if (!userStore)
        {
            // File output: where to save + the passphrase that will open it later.
            path = PathBox.Text?.Trim();
            // While the eye toggle is on, the plain TextBox holds the current value and the
            // PasswordBox may be stale.
            password = ShowPwBtn.IsChecked == true ? PwPlain.Text : PwBox.Password;
            if (string.IsNullOrWhiteSpace(path))
            {
                SoldadexDialog.Error(Loc.Instance["dlg.createid"], Loc.Instance["msg.needpfxpath"]);
                return;
            }
            if (string.IsNullOrEmpty(password))
            {
                // A .pfx without a password can't be a usable portable Digital ID.
                SoldadexDialog.Error(Loc.Instance["dlg.createid"], Loc.Instance["msg.needpfxpw"]);
                return;
            }
        }
        // Falls back to "TH" if no item is selected or its Tag isn't a string.
        var countryTag = (CountryCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "TH";
        // Blank optional fields become null through Nn rather than empty strings; the key size is
        // 2048 unless index 1 is picked, and validity is fixed at five years.
        var req = new SelfSignedRequest(
            Name: NameBox.Text.Trim(),
            OrgUnit: Nn(OuBox.Text) ?? "", Org: Nn(OrgBox.Text) ?? "", Email: Nn(EmailBox.Text) ?? "",
            CountryCode: countryTag,
            KeyBits: KeyCombo.SelectedIndex == 1 ? 4096 : 2048,
            ForEncryption: UsageCombo.SelectedIndex == 1, ValidYears: 5,
            ToWindowsStore: userStore, PfxPath: path ?? "", PfxPassword: password ?? "");
        try
        {
            // Close runs only if creation returns; on an exception the dialog stays open with its
            // input intact.
            Created = DigitalIdService.CreateSelfSigned(req);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, without the stack trace.
            SoldadexDialog.Error(Loc.Instance["dlg.createid"], "Could not create the Digital ID:\n\n" + ex.Message);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    // Eye toggle: swap between the masked PasswordBox and the plain TextBox twin,
    // carrying the typed value over so nothing is lost.
    private void ShowPw_Changed(object sender, RoutedEventArgs e)
    {
        if (ShowPwBtn.IsChecked == true)
        {
            PwPlain.Text = PwBox.Password;
            PwBox.Visibility = Visibility.Collapsed;
            PwPlain.Visibility = Visibility.Visible;
            PwPlain.Focus();
            // Puts the caret at the end so typing continues after the carried-over text.
            PwPlain.CaretIndex = PwPlain.Text.Length;
        }
        else
        {
            PwBox.Password = PwPlain.Text;
            PwPlain.Visibility = Visibility.Collapsed;
            PwBox.Visibility = Visibility.Visible;
            PwBox.Focus();
        }
    }

    /// <summary>
    /// Treats whitespace-only input as absent and trims anything else.
    /// </summary>
    private static string? Nn(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static string SafeName(string s)
    {
        // Each character invalid in a file name becomes '_'; for example, "A/B" becomes "A_B".
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }
}
