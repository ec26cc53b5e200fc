using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Views;

namespace TorbeNor.Services;

/// <summary>Checks a feature and, when the license does not allow it, offers the activation dialog.</summary>
public static class ProGate
{
    /// <summary>True when the license allows the feature. Otherwise asks whether to activate, shows the activation dialog on yes, and returns false.</summary>
    public static bool Require(ProFeature feature, Window owner, string? featureLabel = null)
    {
        if (LicenseService.Allows(feature))
        {
            return true;
        }

        string tier = LicenseService.TierName(LicenseService.RequiredTier(feature));
        // A label that is null or empty falls back to the unnamed message, so the tier alone is
        // shown.
        string why = featureLabel != null && featureLabel.Length > 0
            ? string.Format(Loc.Instance["gate.needs.named"], featureLabel, tier)
            : string.Format(Loc.Instance["gate.needs"], tier);
        if (SoldadexDialog.Confirm(Loc.Instance["gate.title"], why))
        {
            var dlg = new ActivateDialog();
            // Owner is optional so the gate can be used before any main window exists.
            if (owner != null)
            {
                dlg.Owner = owner;
            }

            dlg.ShowDialog();
        }

        // False even after the dialog: the caller must ask again once activation has taken effect.
        return false;
    }
}
