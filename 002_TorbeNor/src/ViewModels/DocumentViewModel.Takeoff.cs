using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>
/// The drawing's scale and its takeoff: what measuring is done in, and the takeoff marks on the
/// pages summed into rows.
/// </summary>
public sealed partial class DocumentViewModel
{
    private MeasureScale? _drawingScale;

    /// <summary>
    /// The scale measurements are taken in: the one calibrated since the document was opened, else
    /// the one its measurements carry (<see cref="MeasureKeys.Scale"/>), so a drawing opened again
    /// measures on in the scale it was calibrated to. Null until there is either.
    /// </summary>
    public MeasureScale? DrawingScale
    {
        get => _drawingScale ?? (Pages.SelectMany(p => p.Annotations).Select(MeasureKeys.Scale).FirstOrDefault(s => s != null) is { } s
            ? new MeasureScale(s.Factor, s.Unit) : null);
        set => _drawingScale = value;
    }

    /// <summary>The takeoff: every tagged mark with a quantity, one row a tag and unit, priced by category.</summary>
    internal List<TakeoffRow> TakeoffRows(IReadOnlyDictionary<string, decimal> prices) => Services.Takeoff.Rows(Pages.SelectMany(p => p.Annotations
        .Where(a => !a.IsTransient && a.TakeoffQuantity is not null && !string.IsNullOrEmpty(a.TakeoffTag))
        .Select(a => new TakeoffMark(a.TakeoffTag!, a.TakeoffCategory ?? "", a.TakeoffSource, a.TakeoffQuantity!.Value, a.TakeoffUnit ?? "", p.PageNumber))), prices);
}
