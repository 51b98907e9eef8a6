using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Dimension rules that turn exact DDM records into drawing-level semantics.
/// </summary>
/// <remarks>
/// These are not implementations of <see cref="IDdmReader"/>: they accept DDM model elements that were
/// already read from the format.
/// </remarks>
public static class DdmDimensions
{
    /// <summary>Dimension type of a chamfer.</summary>
    public const string ChamferType = "chamfer";

    /// <summary>Dimension type of an ordinate dimension.</summary>
    public const string OrdinateType = "ordinate";

    /// <summary>Dimension type of an angular dimension.</summary>
    public const string AngularType = "angular";

    /// <summary>Dimension type of an angle, as the other vocabulary spells it.</summary>
    public const string AngleType = "angle";

    /// <summary>Dimension type of a diameter dimension.</summary>
    public const string DiameterType = "diameter";

    /// <summary>Dimension type of a radial dimension.</summary>
    public const string RadialType = "radial";

    /// <summary>Dimension type of a linear dimension.</summary>
    public const string LinearType = "linear";

    /// <summary>Dimension type of an arc-length dimension.</summary>
    public const string ArcLengthType = "arc_length";

    /// <summary>True of an angular dimension, whichever vocabulary wrote its type.</summary>
    public static bool IsAnAngle(string type) =>
        string.Equals(type, AngularType, StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, AngleType, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every dimension of a drawing — view dimensions and sheet-owned ones.</summary>
    public static IEnumerable<DdmDimension> Editable(DrawingDocumentModel ddm)
    {
        // View dimensions come first and sheet-owned ones after, in their read order; duplicates
        // are not removed.
        ArgumentNullException.ThrowIfNull(ddm);
        return ddm.Dimensions.Concat(ddm.SheetOwnedDimensions);
    }

    /// <summary>The dimensions <paramref name="view"/> shows: held by it, and not hidden.</summary>
    public static IEnumerable<DdmDimension> ShownOn(DrawingDocumentModel ddm, DdmView view)
    {
        // A view is matched by both name and sheet, because the same view name can recur on
        // different sheets.
        ArgumentNullException.ThrowIfNull(ddm);
        ArgumentNullException.ThrowIfNull(view);
        // Only view-held dimensions are searched, so a sheet-owned dimension is never shown on a
        // view.
        return ddm.Dimensions.Where(dimension =>
            string.Equals(dimension.View, view.Name, StringComparison.Ordinal)
            && string.Equals(dimension.Sheet, view.Sheet, StringComparison.Ordinal)
            && DdmShown.Shows(dimension));
    }

    /// <summary>True when the dimension was read as a hole callout.</summary>
    public static bool IsHoleCallout(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        // A null flag, meaning not read, counts as false.
        return dimension.IsHoleCallout == true;
    }

    /// <summary>
    /// True for an ordinary chamfer dimension.
    /// </summary>
    /// <remarks>
    /// A hole callout never counts as a chamfer, whatever its type says.
    /// </remarks>
    public static bool IsChamfer(DdmDimension dimension)
    {
        ArgumentNullException.ThrowIfNull(dimension);
        // Type is compared case-insensitively, so "Chamfer" and "CHAMFER" also match.
        return !IsHoleCallout(dimension)
            && string.Equals(dimension.Type, ChamferType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True for a hole callout or an ordinary chamfer.</summary>
    public static bool IsCallout(DdmDimension dimension) =>
        IsHoleCallout(dimension) || IsChamfer(dimension);
}
