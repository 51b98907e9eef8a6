using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// The forming dimensioning the customer's drawing deliberately carries, read once and then
/// asked of the part <i>that</i> drawing shows.
///
/// <para>
/// What the reference's own dimensions say is read off its flat pattern: whether it dimensions
/// the positions of the bend lines, and whether it dimensions the sheet's thickness.
/// </para>
/// </summary>
public static class ReferenceSheetMetalDimensioning
{
    /// <summary>
    /// The reference's sheet-metal reading, or <c>null</c> when the reference carries none — it
    /// has no flat pattern view, or its dimensions give neither a bend line position nor a
    /// thickness.
    /// </summary>
    public static SheetMetalDimensioning? Of(DrawingDocumentModel reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // A reference with no flat pattern view yields no reading, whatever its dimensions say;
        // bend line and thickness roles are only looked for once a flat pattern is known to be
        // drawn.
        if (!reference.Views.Any(view => view.IsFlatPattern == true))
        {
            return null;
        }

        // The roles are worked out once and both questions are asked of the same list, so the two
        // flags always describe the same reading.
        var roled = DdmDimensionRoles.Of(reference);
        bool bendLinePosition = roled.Any(measured => measured.Role == ReferenceDimensionRole.BendLinePosition);
        bool thickness = roled.Any(measured => measured.Role == ReferenceDimensionRole.Thickness);
        // Null rather than a reading with both flags false, so callers can tell "nothing to carry"
        // from a reading with something in it.
        return !bendLinePosition && !thickness
            ? null
            : new SheetMetalDimensioning(
                BendLinePositions: bendLinePosition,
                Thickness: thickness);
    }

    /// <summary>
    /// The reference's sizing, kept only when the part's dimensions come from the sheet as the
    /// reference draws it, the plan knows a positive sheet thickness and it places a flat
    /// pattern view — and <c>null</c> otherwise.
    /// </summary>
    public static SheetMetalDimensioning? ForThePart(
        SheetMetalDimensioning? shown,
        ModelDimensionSource source,
        DimensionImportPlan plan) =>
        source == ModelDimensionSource.TheSheetAsTheReferenceDraws
            && plan.SheetThicknessMm is > 0
            && plan.Views.Any(view => DrawingViewKinds.Is(view.Kind, "flat_pattern"))
                ? shown
                : null;
}
