using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The center marks, hatches and symbols one drawing view carries.
/// </summary>
public sealed record DdmViewAnnotations(
    IReadOnlyCollection<CenterMarkStyleObservation> CenterMarks,
    IReadOnlyCollection<HatchStyleObservation> Hatches,
    IReadOnlyCollection<DrawingSymbolInfo> Symbols)
{
    /// <summary>
    /// What one view carries, out of a family read: the entries owned by the named view.
    /// </summary>
    public static DdmViewAnnotations Of(Contracts.Ddm.DdmAnnotationFamilies families, string view)
    {
        ArgumentNullException.ThrowIfNull(families);

        // Each family is filtered to the one view, so entries owned by other views never count.
        return new DdmViewAnnotations(
            Owned(families.CenterMarkStyles, view),
            Owned(families.HatchStyles, view),
            Owned(families.Symbols, view));
    }

    /// <summary>
    /// What a drawing that has been built and read carries, taken from the report that built it.
    /// </summary>
    public static DdmViewAnnotations Of(Contracts.DrawingStructure read)
    {
        ArgumentNullException.ThrowIfNull(read);

        // The built drawing's report is taken whole, with no filter by owner view.
        return new DdmViewAnnotations(
            read.CenterMarkStyles,
            read.HatchStyles,
            read.Symbols);
    }

    /// <summary>
    /// The entries belonging to the named view, in any letter case.
    /// </summary>
    private static List<T> Owned<T>(IEnumerable<T> items, string view)
        where T : Contracts.Ddm.IViewOwned =>
        items.Where(item => string.Equals(item.OwnerView, view, StringComparison.OrdinalIgnoreCase)).ToList();
}
