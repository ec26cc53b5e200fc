/*
 * Holds what was found about one document signature, to be shown on a details screen. Most values
 * are init-only and fixed when the object is created. The three revocation values come later
 * through SetRevocation, which raises PropertyChanged so that bound views refresh the text built
 * from them. The computed properties all test in one order: a missing signed range first, then the
 * cryptographic result, then whether the certification level permits the later changes, and last
 * whether any revisions followed. Display strings come from Loc.Instance by key.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Сведения о цифровой подписи документа, для экрана сведений подписи.
/// </summary>
public sealed class SignatureInfo : INotifyPropertyChanged
{
    /// <summary>
    /// Unverifiable is kept apart from Invalid, so StatusText and Status report "not verified"
    /// rather than a problem.
    /// </summary>
    public enum Verification
    {
        Unverifiable   = 0,   // проверить невозможно
        Valid          = 1,   // подпись действительна
        Invalid        = 2    // подпись недействительна
    }

    /// <summary>
    /// Summary produced by Status. ChangedAllowed means revisions followed the signature but
    /// ChangesPermitted accepted them.
    /// </summary>
    public enum Standing
    {
        Sealed        = 0,   // подписан и не правился
        ChangedAllowed= 1,   // менялся, но правка была разрешена
        Unverified    = 2,   // подпись не проверена
        Problem       = 3    // подпись недействительна или правка запрещена
    }

    public enum Identity
    {
        Unchecked = 0,
        Trusted   = 1,
        Expired   = 2,
        Untrusted = 3
    }

    public enum TimestampTrust
    {
        None          = 0,
        Unverified    = 1,
        UnknownIssuer = 2,
        Trusted       = 3
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? ContactInfo { get; init; }
    public DateTime? SignedAt { get; init; }
    public Verification Verified { get; init; }
    public Identity SignerIdentity { get; init; }
    public bool SelfIssued { get; init; }
    public DateTime? CertificateExpiry { get; init; }

    public bool TimestampVerified { get; init; }
    public TimestampTrust TimestampState { get; init; }
    public string? TimestampAuthority { get; init; }
    public DateTime? TimestampAt { get; init; }

    public bool TimestampTrusted => TimestampState == TimestampTrust.Trusted;

    /// <summary>
    /// Null for TimestampTrust.None, so there is no timestamp line at all. A blank authority shows
    /// as "?". The Trusted text formats TimestampAt with "g", or leaves it empty when it is null.
    /// </summary>
    public string? TimestampText
    {
        get
        {
            var l = Loc.Instance;
            var authority = string.IsNullOrWhiteSpace(TimestampAuthority) ? "?" : TimestampAuthority;
            return TimestampState switch
            {
                TimestampTrust.Trusted       => string.Format(l["sig.ts.trusted"], authority, TimestampAt?.ToString("g") ?? ""),
                TimestampTrust.UnknownIssuer => string.Format(l["sig.ts.unknownissuer"], authority),
                TimestampTrust.Unverified    => l["sig.ts.unverified"],
                _                            => null,
            };
        }
    }

    public string IdentityText
    {
        get
        {
            var l = Loc.Instance;
            // Base wording comes from SignerIdentity. Expired picks the dated key only when
            // CertificateExpiry has a value.
            var text = SignerIdentity switch
            {
                Identity.Trusted   => l["sig.id.trusted"],
                Identity.Expired   => CertificateExpiry is DateTime expiry
                                        ? string.Format(l["sig.id.expiredon"], expiry.ToString("d"))
                                        : l["sig.id.expired"],
                Identity.Untrusted => l["sig.id.untrusted"],
                _                  => l["sig.id.unchecked"],
            };
            // A revoked certificate replaces the base wording whatever SignerIdentity is.
            // RevokedAt shows as "?" when unknown.
            if (Revocation == RevocationState.Revoked)
                text = string.Format(l["sig.id.revoked"], RevokedAt?.ToString("d") ?? "?");

            // A self-issued note is appended instead of any revocation detail. The revocation
            // detail appears only for a Trusted, non-revoked signer. Example: Trusted, Good and
            // RevocationOnline true gives the trusted text, then "  ·  ", then the
            // "sig.id.notrevoked.online" text.
            if (SelfIssued)
            {
                text = text + "  ·  " + l["sig.id.selfissued"];
            }
            else if (SignerIdentity == Identity.Trusted && Revocation != RevocationState.Revoked)
            {
                var key = Revocation switch
                {
                    RevocationState.Good        => RevocationOnline ? "sig.id.notrevoked.online" : "sig.id.notrevoked",
                    RevocationState.Checking    => "sig.id.revchecking",
                    RevocationState.Unreachable => "sig.id.revunreachable",
                    _                           => "sig.id.norevocation",
                };
                text = text + "  ·  " + l[key];
            }
            return text;
        }
    }

    /// <summary>
    /// Same condition as the revocation branch of IdentityText. For that reason SetRevocation
    /// notifies both.
    /// </summary>
    public bool IdentityEstablished
        => SignerIdentity == Identity.Trusted && Revocation != RevocationState.Revoked;

    public bool SignedRangeMissing { get; init; }

    public bool CryptographicallyValid => Verified == Verification.Valid;

    public bool HasTimestamp { get; init; }
    public int CertifyLevel { get; init; }

    /// <summary>Прямоугольник штампа на странице.</summary>
    public double XDip { get; init; }
    public double YDip { get; init; }
    public double WDip { get; init; }
    public double HDip { get; init; }

    public X509Certificate2? Certificate { get; init; }
    public bool HasLtv { get; init; }

    /// <summary>
    /// These three are changed together by SetRevocation, which also raises the change
    /// notifications.
    /// </summary>
    public RevocationState Revocation { get; internal set; }
    public DateTime? RevokedAt { get; internal set; }
    public bool RevocationOnline { get; internal set; }

    public X509Certificate2Collection? ChainCertificates { get; init; }

    /// <summary>
    /// An online revocation check is offered only when there is a certificate and it is not
    /// self-issued.
    /// </summary>
    public bool CanCheckRevocationOnline => Certificate != null && !SelfIssued;

    /// <summary>
    /// The values are assigned before any event is raised, so handlers read the new state.
    /// IdentityText and IdentityEstablished are notified too because they are computed from
    /// revocation.
    /// </summary>
    internal void SetRevocation(RevocationState state, DateTime? revokedAt, bool online)
    {
        Revocation = state;
        RevokedAt = revokedAt;
        RevocationOnline = online;
        foreach (var name in new[] { "Revocation", "RevokedAt", "RevocationOnline", "IdentityText", "IdentityEstablished" })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string? LtvText => HasLtv ? Loc.Instance["sig.ltv.yes"] : null;

    /// <summary>
    /// Level 0 is an ordinary signature. Levels 1 to 3 are certifications with the restrictions
    /// below.
    /// </summary>
    public bool IsCertification => CertifyLevel >= 1;

    public string? Restrictions => CertifyLevel switch
    {
        1 => "Certified — no changes are allowed to this document",
        2 => "Certified — only form filling and signing are allowed",
        3 => "Certified — only form filling, signing and commenting are allowed",
        _ => null,
    };

    public int RevisionsAfter { get; init; }
    public int SignedRevisionsAfter { get; init; }
    public int CommentsAfter { get; init; }

    public bool DocumentUnmodified => RevisionsAfter == 0;

    /// <summary>
    /// Level 3 and ordinary signatures accept any later change. Level 2 fails on any comment, for
    /// example CommentsAfter 1 gives false, and it does not look at other revisions. Level 1 fails
    /// on any revision at all.
    /// </summary>
    public bool ChangesPermitted => CertifyLevel switch
    {
        3 => true,
        2 => CommentsAfter == 0,
        1 => RevisionsAfter == 0,
        _ => true,
    };

    /// <summary>
    /// A missing signed range outranks everything, then the crypto result. Only a valid signature
    /// gets the signature or certification word plus a permission or modification phrase.
    /// </summary>
    public string StatusText
    {
        get
        {
            var l = Loc.Instance;
            if (SignedRangeMissing) return l["sig.status.rewritten"];
            if (Verified == Verification.Invalid) return l["sig.status.invalid"];
            if (Verified == Verification.Unverifiable) return l["sig.status.unverified"];
            var word = l[IsCertification ? "sig.word.certification" : "sig.word.signature"];
            if (!ChangesPermitted) return word + " " + l["sig.status.notallowed"];
            if (DocumentUnmodified) return word + " " + l["sig.status.unmodified"];
            return word + " " + l["sig.status.valid"];
        }
    }

    public string? AfterNote
    {
        get
        {
            // Shown only for a valid, permitted signature that has later revisions. Example:
            // SignedRevisionsAfter 1 and CommentsAfter 2 selects "sig.after.signandcomment" and
            // puts 2 in place of {n}.
            if (SignedRangeMissing || DocumentUnmodified || !CryptographicallyValid || !ChangesPermitted) return null;
            var l = Loc.Instance;
            var signed = SignedRevisionsAfter > 0;
            var commented = CommentsAfter > 0;
            if (signed && commented)
                return l["sig.after.signandcomment"].Replace("{n}", CommentsAfter.ToString());
            if (signed) return l["sig.after.sign"];
            if (commented) return l["sig.after.comment"].Replace("{n}", CommentsAfter.ToString());
            return l["sig.after.changed"];
        }
    }

    /// <summary>
    /// This looks only at crypto validity and permissions. It ignores SignedRangeMissing and
    /// revision counts.
    /// </summary>
    public bool IsGood => CryptographicallyValid && ChangesPermitted;

    public Standing Status
    {
        get
        {
            // As in StatusText, a missing signed range outranks the crypto result.
            if (SignedRangeMissing) return Standing.Problem;
            if (Verified == Verification.Invalid) return Standing.Problem;
            // Unverifiable returns before the permission check, so a forbidden change is not
            // reported when the crypto check could not run.
            if (Verified == Verification.Unverifiable) return Standing.Unverified;
            if (!ChangesPermitted) return Standing.Problem;
            return DocumentUnmodified ? Standing.Sealed : Standing.ChangedAllowed;
        }
    }

    public override string ToString()
        => string.Format(Loc.Instance["sig.item"], SignerName);

    /// <summary>
    /// Default used by ToString when no signer name was read.
    /// </summary>
    public string SignerName { get; init; } = "(unknown)";
    /// <summary>
    /// Local time when the object was created, unless it was set.
    /// </summary>
    public DateTime CheckedAt { get; init; } = DateTime.Now;

    /// <summary>Где лежит штамп: имя поля и индекс страницы.</summary>
    public string FieldName      { get; init; } = "";
    /// <summary>
    /// -1 and an empty name mean the stamp location was not set.
    /// </summary>
    public int    PageIndex      { get; init; } = -1;
}
