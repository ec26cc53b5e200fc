using System.Globalization;
using System.IO;
using System.Text.Json;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>The theme the user chose; <see cref="ThemeService.ModeFor"/> maps it by name.</summary>
public enum AppTheme { System, Light, Dark }

/// <summary>
/// The user's settings, kept as settings.json in <see cref="DataFolders.Local"/>.
/// The Office add-in reads its "Language" entry with a plain pattern, so the file is written compact.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The settings of this run, read once from disk; <see cref="Save"/> writes them back.</summary>
    public static AppSettings Current { get; } = Load();

    internal static string FilePath => Path.Combine(DataFolders.Local, "settings.json");

    // ---- look and language / หน้าตาและภาษา ----
    /// <summary>"th" or "en"; a first run follows the system's language.</summary>
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "th" ? "th" : "en";
    public AppTheme Theme { get; set; }
    /// <summary>#RRGGBB, or null for the system's accent.</summary>
    public string? AccentColor { get; set; }

    /// <summary>
    /// The language the settings chose: kept for the next start (which opens in it), applied to every
    /// string now (<see cref="Loc.SetLanguage"/>) and carried to Explorer's menu (<see cref="ExplorerMenu.Sync"/>).
    /// </summary>
    public void ChooseLanguage(string language)
    {
        Language = language == "th" ? "th" : "en";
        Save();
        Loc.SetLanguage(Language);
        ExplorerMenu.Sync();
    }

    // ---- who the user is / ผู้ใช้ ----
    public string IdName { get; set; } = "";
    public string IdEmail { get; set; } = "";

    // ---- licence ----
    public string PendingLicenseRef { get; set; } = "";
    public bool PendingLicenseSent { get; set; }
    public string ActiveLicenseRef { get; set; } = "";
    /// <summary>The date the licence was activated on, as shown in the licence dialog.</summary>
    public string LicenseActivatedOn { get; set; } = "";
    /// <summary>The latest date a server reported (UTC); <see cref="TrustedTime"/> never counts from before it.</summary>
    public DateTime LastNetworkTimeUtc { get; set; }
    /// <summary>When the installed site licence was last confirmed on the company network; null = not yet.</summary>
    public DateTime? SiteVerifiedUtc { get; set; }

    // ---- updates ----
    public bool UpdateCheckEnabled { get; set; } = true;
    public DateTime LastUpdateCheckUtc { get; set; }
    public string? UpdateDeclinedVersion { get; set; }
    public DateTime UpdateDeclinedUtc { get; set; }
    /// <summary>The version an update was started for; the next start reports when it did not arrive.</summary>
    public string? UpdatingTo { get; set; }
    /// <summary>The files to open again after the update restarts the program.</summary>
    public List<string> ReopenAfterUpdate { get; set; } = new();

    // ---- reading and documents ----
    public bool ResumeReading { get; set; } = true;
    public List<ReadingMark> ReadingMarks { get; set; } = new();
    public bool WarnMissingFonts { get; set; } = true;
    public bool ShowSignatureBadge { get; set; } = true;
    /// <summary>The rulers' unit: "mm", "cm", "in" or "pt".</summary>
    public string RulerUnit { get; set; } = "mm";
    /// <summary>"2", "3" or "both": the PDF/A part last chosen.</summary>
    public string PdfALevel { get; set; } = "";

    // ---- start screen / หน้าเริ่มต้น ----
    /// <summary>How the recent files are shown: "list", "details", "tiles" or "thumbs".</summary>
    public string RecentView { get; set; } = "list";

    // ---- compress / บีบอัด ----
    /// <summary>The resolution compressing draws each page at, and the JPEG quality (1-100) it keeps.</summary>
    public int CompressDpi { get; set; } = 150;
    public int CompressQuality { get; set; } = 70;

    // ---- sticky notes: the defaults a new note is born in ----
    public string? NoteFont { get; set; }
    public double? NoteFontSize { get; set; }
    public bool NoteBold { get; set; }
    public bool NoteItalic { get; set; }
    public string? NoteColor { get; set; }
    public string? NoteAlign { get; set; }
    public double? NoteLineSpacing { get; set; }

    // ---- takeoff / ถอดปริมาณ ----
    /// <summary>The unit price of each takeoff category (<see cref="TakeoffCategory.All"/>), as last given for an export.</summary>
    public Dictionary<string, decimal> TakeoffPrices { get; set; } = new();

    // ---- OCR ----
    public string OcrLanguage { get; set; } = "";
    /// <summary>none, assist, all, local or chat.</summary>
    public string OcrTyphoonUse { get; set; } = "";
    public bool OcrSaveAsNewFile { get; set; }
    /// <summary>"typhoon" to proofread Thai OCR with Typhoon.</summary>
    public string ThaiOcrProofreader { get; set; } = "";
    /// <summary>The key for the online Typhoon reader (<see cref="TyphoonOcrService"/>).</summary>
    public string TyphoonApiKey { get; set; } = "";

    // ---- AI / ปัญญาประดิษฐ์ ----
    /// <summary>The AIs the user has set up; the AI panel and the OCR dialog pick among them by name.</summary>
    public List<AiProfile> AiProfiles { get; set; } = new();
    /// <summary>The profile the AI panel talks to.</summary>
    public string AiProfileForChat { get; set; } = "";
    /// <summary>The profile OCR reads with; blank or unknown leaves the active one in force.</summary>
    public string AiProfileForOcr { get; set; } = "";
    /// <summary>
    /// The AI every call goes to unless <see cref="AiService.Use"/> picks another: a copy of the chat
    /// profile that <see cref="SyncActiveAi"/> keeps.
    /// </summary>
    public string ActiveAiBaseUrl { get; set; } = "";
    public string ActiveAiKey { get; set; } = "";
    public string ActiveAiModel { get; set; } = "";

    /// <summary>The profile of that name, or null.</summary>
    public AiProfile? AiFor(string? name) => AiProfiles.FirstOrDefault(p => p.Name == name);

    /// <summary>The active profile: the chat choice, else the first profile; null when there is none.</summary>
    public AiProfile? ActiveAi() => AiFor(AiProfileForChat) ?? AiProfiles.FirstOrDefault();

    /// <summary>Copies the active profile into the ActiveAi* settings that <see cref="AiService"/> reads.</summary>
    public void SyncActiveAi()
    {
        var p = ActiveAi();
        ActiveAiBaseUrl = p?.BaseUrl ?? "";
        ActiveAiKey = p?.ApiKey ?? "";
        ActiveAiModel = p?.Model ?? "";
    }

    /// <summary>A new profile for the provider, named after it (numbered when the name is taken), added last.</summary>
    public AiProfile AddAi(AiProvider provider)
    {
        var name = provider.Name;
        for (var n = 2; AiFor(name) != null; n++) name = $"{provider.Name} {n}";
        var profile = new AiProfile { Name = name, BaseUrl = provider.BaseUrl };
        AiProfiles.Add(profile);
        SyncActiveAi();
        return profile;
    }

    /// <summary>
    /// Renames a profile; the chat and OCR choices that named it follow. The pickers choose by name, so
    /// a blank name or one another profile holds is refused (false).
    /// </summary>
    public bool RenameAi(AiProfile profile, string name)
    {
        name = name.Trim();
        if (name.Length == 0 || AiProfiles.Any(p => p != profile && p.Name == name)) return false;
        if (AiProfileForChat == profile.Name) AiProfileForChat = name;
        if (AiProfileForOcr == profile.Name) AiProfileForOcr = name;
        profile.Name = name;
        return true;
    }

    // ---- digital IDs / ดิจิทัลไอดี ----
    /// <summary>The .pfx files the user added as Digital IDs (<see cref="DigitalIdService"/>); the files stay where they are.</summary>
    public List<string> DigitalIdFiles { get; set; } = new();

    // ---- signing route ----
    public bool RouteNotifySender { get; set; } = true;
    /// <summary>"Program" or "Copy" (<see cref="MailVia"/>).</summary>
    public string? RouteMailVia { get; set; }
    public List<string>? RecentRecipients { get; set; }

    // ---- ID scan ----
    public string IdScanType { get; set; } = "";
    public string IdScanSetName { get; set; } = "";
    public List<string> IdScanMySet { get; set; } = new();
    /// <summary>The user's named sets; null until the window first moves <see cref="IdScanMySet"/> into it.</summary>
    public List<IdScanSet>? IdScanSets { get; set; }
    public PictureMode IdScanColour { get; set; }
    public int IdScanDpi { get; set; } = 300;
    public bool IdScanDirect { get; set; }
    public bool IdScanEnhance { get; set; } = true;
    public bool IdScanCertify { get; set; }
    public string IdScanLabel { get; set; } = "";
    public string IdScanName { get; set; } = "";
    public string IdScanPurpose { get; set; } = "";
    public string IdScanSignature { get; set; } = "";
    public int IdScanHideStyle { get; set; }
    public bool? IdScanSoftEdge { get; set; }
    public double IdScanFeather { get; set; }
    public string IdScanPurposeColour { get; set; } = "";
    public string IdScanInkColour { get; set; } = "";
    public string IdScanPurposeFont { get; set; } = "";
    public string IdScanInkFont { get; set; } = "";
    public bool IdScanEsign { get; set; }
    public string IdScanSeal { get; set; } = "";

    /// <summary>The settings on disk; a missing or unreadable file gives the defaults.</summary>
    internal static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    /// <summary>Writes the settings; a failure (locked file, denied folder) only loses this change.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(DataFolders.Local);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
