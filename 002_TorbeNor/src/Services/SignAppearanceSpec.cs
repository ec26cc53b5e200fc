using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// İmza görünümü ayarları: imza ve logo görselleri, opaklık, metin,
/// arka plan temizleme ve yerleşim kutuları.
/// </summary>
public sealed record SignAppearanceSpec(
    string SignatureImagePath,
    string LogoImagePath,
    double LogoOpacity,
    double BackgroundOpacity,
    string Text,
    int SigBgRemoval = 0,
    int LogoBgRemoval = 0,
    int SigBgTolerance = 40,
    int LogoBgTolerance = 40,
    ElemBox? SigBox = null,
    ElemBox? LogoBox = null,
    ElemBox? TextBox = null,
    string? FontFamily = null,
    double FontSize = 0,
    string? ColorHex = null,
    int Align = 0)
{
    /// <summary>
    /// A whitespace-only path counts as no image.
    /// </summary>
    public bool HasSig  => !string.IsNullOrWhiteSpace(SignatureImagePath);
    public bool HasLogo => !string.IsNullOrWhiteSpace(LogoImagePath);

    /// <summary>Kutu null bırakıldığında kullanılan defaultlar.</summary>
    public ElemBox DefaultLogo => new ElemBox(0.0, 0.0, 1.0, 1.0, 0.0);
    /// <summary>
    /// Without a signature, text spans nearly the full box; otherwise it takes the right part, from
    /// 0.44 to 0.98, just past the signature's 0.02–0.42 strip.
    /// </summary>
    public ElemBox DefaultSig  => new ElemBox(0.02, 0.08, 0.40, 0.84, 0.0);
    public ElemBox DefaultText => HasSig
        ? new ElemBox(0.44, 0.08, 0.54, 0.84, 0.0)   // sağ yarı
        : new ElemBox(0.03, 0.10, 0.94, 0.80, 0.0);  // imza yok → metin tüm kutuyu kaplar

    /// <summary>
    /// Each Eff* property returns the explicit box when the editor placed one and the default
    /// otherwise, so a null box never reaches layout.
    /// </summary>
    public ElemBox EffLogo => LogoBox ?? DefaultLogo;
    public ElemBox EffSig  => SigBox ?? DefaultSig;
    public ElemBox EffText => TextBox ?? DefaultText;
}
