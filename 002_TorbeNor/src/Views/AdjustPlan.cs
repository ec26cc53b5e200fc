using System.Collections.Generic;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Nicht-destruktiver Bearbeitungs-Plan für eine Seitenauswahl:
/// - Pages: die betroffenen Seiten.
/// - Quarters: Vierteldrehungen.
/// - FlipH/FlipV (Spiegeln).
/// - Tilt: Neigung in Grad.
/// - Crop: Ränder in Prozent (links/oben/rechts/unten) samt Drehung.
/// - Stretch: optionales Seitenviereck zum Entzerren.
/// - MeasureEach: Neigung je Seite messen.
/// </summary>
public sealed record AdjustPlan(
    IReadOnlyList<int> Pages,
    int Quarters,
    bool FlipH,
    bool FlipV,
    double Tilt,
    AdjustPlan.CropMargins Crop,
    BookScanService.PageQuad? Stretch = null,
    bool MeasureEach = false)
{
    /// <summary>
    /// Margins are percentages of the page per side, not absolute units. TurnDeg travels with the
    /// crop. Being a record, two margin sets with equal values compare equal.
    /// </summary>
    public sealed record CropMargins(double Left, double Top, double Right,
                                     double Bottom, double TurnDeg);
}
