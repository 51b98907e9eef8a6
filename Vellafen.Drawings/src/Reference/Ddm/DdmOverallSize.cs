using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Which of a view's dimensions state its overall size: a straight-line dimension shown on the
/// view whose value is the view's measured extent across or up the sheet
/// (<see cref="ViewGeometry.ModelExtentMm"/>, <see cref="ViewGeometry.StatesTheExtent"/>).
/// </summary>
public static class DdmOverallSize
{
    /// <summary>A dimension that states an overall size, with the size it states in millimetres.</summary>
    public sealed record Stating(DdmDimension Dimension, double SizeMm, bool Horizontal, bool Vertical);

    /// <summary>
    /// The dimensions stating the view's overall size; null when the view's dimensions were not
    /// read or its extent cannot be measured.
    /// </summary>
    public static IReadOnlyList<Stating>? StatingOn(DrawingDocumentModel reference, DdmView view)
    {
        if (reference.UnreadBecause(DdmReadSubjects.Dimensions(view.Name)) is not null) return null;
        if (ViewGeometry.ModelExtentMm(view) is not [var across, var up]) return null;
        return DdmDimensions.ShownOn(reference, view)
            .Where(IsStraight)
            .Select(dimension => dimension.SystemValueMm is { } size
                ? new Stating(dimension, size, ViewGeometry.StatesTheExtent(size, across), ViewGeometry.StatesTheExtent(size, up))
                : null)
            .OfType<Stating>()
            .Where(stating => stating.Horizontal || stating.Vertical)
            .ToList();
    }

    /// <summary>Whether the view states its overall size across and up the sheet; null when that cannot be told.</summary>
    public static ViewOverallSize? StatedOn(DrawingDocumentModel reference, DdmView view) =>
        StatingOn(reference, view) is { } statings
            ? new ViewOverallSize { Horizontal = statings.Any(s => s.Horizontal), Vertical = statings.Any(s => s.Vertical) }
            : null;

    /// <summary>A size between two points: not an angle, a diameter or radius, a hole callout or a chamfer.</summary>
    private static bool IsStraight(DdmDimension dimension) =>
        dimension.Type is not ("angular" or "diameter" or "radial" or "radius")
        && !DdmDimensions.IsHoleCallout(dimension)
        && !DdmDimensions.IsChamfer(dimension);
}
