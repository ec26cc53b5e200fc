using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// A saved signature template — signer certificate + signature/logo images + layout.
/// <see cref="CertKey"/> identifies the signer certificate;
/// <see cref="CertDisplay"/> is the subject shown in the picker.
/// </summary>
public sealed class SignTemplate
{
    public string Name { get; set; } = "";
    public string? CertKey { get; set; }
    public string? CertDisplay { get; set; }
    public string? SignatureImagePath { get; set; }
    public string? LogoImagePath { get; set; }
    public double BackgroundOpacity { get; set; }
    public int SigBgRemoval { get; set; }                      // 0 off · 2 on (older files may hold 1)
    public int LogoBgRemoval { get; set; }
    public bool Visible { get; set; } = true;
    /// <summary>Logo opacity 0–1.</summary>
    public double LogoOpacity { get; set; } = 0.2;
    // Per-element background-removal color tolerance (0–100, default 40).
    // Old templates load with the default.
    public int SigBgTolerance { get; set; } = 40;
    public int LogoBgTolerance { get; set; } = 40;

    /// <summary>
    /// Translate the legacy 0/1/2 mode into the toggle used now (0 off, 2 on) and
    /// restore the default tolerance where none was stored. Called for each template on load.
    /// </summary>
    public void MigrateBackgroundRemoval()
    {
        // Any positive legacy value, 1 included, means "on".
        if (SigBgRemoval > 0) SigBgRemoval = 2;
        if (LogoBgRemoval > 0) LogoBgRemoval = 2;
        if (SigBgTolerance <= 0) SigBgTolerance = 40;
        if (LogoBgTolerance <= 0) LogoBgTolerance = 40;
    }
    public ElemBox? SigBox { get; set; }
    public ElemBox? LogoBox { get; set; }
    public ElemBox? TextBox { get; set; }
    public SignTextSpec Text { get; set; } = new();
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? Contact { get; set; }
    public string? TsaUrl { get; set; }
    public bool? Timestamp { get; set; }
    public bool? Ltv { get; set; }
    public int CertifyLevel { get; set; }

    /// <summary>
    /// Two spaces either side of the dash, e.g. "Work  —  CN=A".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(CertDisplay) ? Name : $"{Name}  —  {CertDisplay}";
}

/// <summary>Everything the wizard remembers between plain Sign operations.</summary>
public sealed class SignPrefsData
{
    public List<string> Reasons { get; set; } = new();
    public List<SignTemplate> Templates { get; set; } = new();
    public string? LastTemplate { get; set; }
}

/// <summary>Wizard preferences, persisted to signprefs.json in the roaming data folder.</summary>
public static class SignPrefs
{
    private static readonly string Path_ = System.IO.Path.Combine(DataFolders.Roaming, "signprefs.json");

    // Seeded once, when the prefs file is created (or could not be read).
    private static readonly string[] DefaultReasons =
    {
        "I approve this document", "I have reviewed this document",
        "I am the author of this document", "I agree to the terms and conditions",
        "Acknowledge and comply with terms and conditions of order",
        "Certified true copy of the original", "I attest to the accuracy of this document",
        "For approval",
    };

    public static SignPrefsData Load() => Load(out _);

    private static SignPrefsData Load(out bool readFailed)
    {
        readFailed = false;
        // A missing file counts as fresh, so the default reasons are seeded only the first time;
        // an existing file whose reason list is empty stays empty.
        bool fresh = !File.Exists(Path_);
        SignPrefsData data;
        try
        {
            data = fresh ? new SignPrefsData()
                         : JsonSerializer.Deserialize<SignPrefsData>(File.ReadAllText(Path_))
                           ?? new SignPrefsData();
        }
        // A file that could not be read is not saved over; one that is no JSON is.
        catch (Exception e) { data = new SignPrefsData(); fresh = true; readFailed = e is not JsonException; }

        if (fresh) data.Reasons.AddRange(DefaultReasons);

        // Runs on every load, so templates saved with mode 1 or a zero tolerance come back as 2
        // and 40.
        foreach (SignTemplate t in data.Templates) t.MigrateBackgroundRemoval();
        return data;
    }

    public static void Save(SignPrefsData data)
    {
        try
        {
            // The roaming folder may not exist yet on first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path_)!);
            File.WriteAllText(Path_, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* preferences are best-effort */ }
    }

    public static void SetLastTemplate(string name)
    {
        // Each helper reloads from disk and saves the whole file, so a stale SignPrefsData held by
        // a caller will overwrite these changes if it is saved later.
        SignPrefsData data = Load(out bool readFailed);
        if (readFailed) return;
        if (string.Equals(data.LastTemplate, name, StringComparison.OrdinalIgnoreCase)) return;
        data.LastTemplate = name;
        Save(data);
    }

    public static void AddReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return;
        SignPrefsData data = Load(out bool readFailed);
        if (readFailed) return;
        // Duplicates are checked case-insensitively against the untrimmed text, but the trimmed
        // text is stored, so " For approval" still matches nothing and gets added.
        if (!data.Reasons.Any(x => string.Equals(x, reason, StringComparison.OrdinalIgnoreCase)))
        {
            // Newest reason goes first, so the most recent one leads the list.
            data.Reasons.Insert(0, reason.Trim());
            Save(data);
        }
    }

    public static void RemoveReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return;
        SignPrefsData data = Load(out bool readFailed);
        if (readFailed) return;
        if (data.Reasons.RemoveAll(x => string.Equals(x, reason, StringComparison.OrdinalIgnoreCase)) > 0)
            Save(data);
    }

    /// <summary>Insert-or-replace by name (case-insensitive).</summary>
    public static void SaveTemplate(SignTemplate t)
    {
        SignPrefsData data = Load(out bool readFailed);
        if (readFailed) return;
        // Removing before inserting keeps names unique and moves the updated template to the
        // front.
        data.Templates.RemoveAll(x => string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase));
        data.Templates.Insert(0, t);
        Save(data);
    }
}
