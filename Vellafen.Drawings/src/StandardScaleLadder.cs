using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings;

/// <summary>
/// The scales a drawing is authored at, one ladder per drafting family read from the
/// family table's scale-ladder clause, written largest first: a crowded sheet's
/// recourse down the ladder is always the next rung.
/// </summary>
public static class StandardScaleLadder
{
    /// <summary>
    /// The relative tolerance lets a scale that misses a rung by floating-point error still snap to
    /// that rung.
    /// </summary>
    private const double RungTolerance = 1e-9;

/// <summary>
/// Each family's ladder, keyed by family name without regard to case.
/// </summary>
private static readonly IReadOnlyDictionary<string, double[]> ByFamily =
    FamilyTables.All.ToDictionary(
        table => table.Family,
        table => table.Numbers(FamilyClauses.ScaleLadder).ToArray(),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The ladder of the family governing <paramref name="draftingStandard"/>.
    /// </summary>
    public static double[] ForStandard(string draftingStandard)
        => ByFamily[FamilyTables.ForDraftingStandard(draftingStandard).Family];

    /// <summary>
    /// The ladder of the family whose sheets include <paramref name="sizeToken"/>.
    /// </summary>
    public static double[] ForPaper(string sizeToken)
        => ByFamily[SheetGeometry.Resolve(sizeToken).Family];

    /// <summary>
    /// The ladder for a sheet: the plan's standard when the drawing follows no
    /// reference, else the ladder of the sheet's own size.
    /// </summary>
    public static double[] ForSheet(DrawingPlan plan, DrawingSheetPlan sheet)
        => plan.Meta.FollowsReference is null
            ? ForStandard(plan.Meta.Standard)
            : ForPaper(sheet.Size);

    /// <summary>
    /// The first rung below <paramref name="scaleInUse"/> and at or above
    /// <paramref name="floor"/>, else <c>0.0</c>.
    /// </summary>
    public static double RungBelow(IReadOnlyList<double> ladder, double scaleInUse, double floor = 0)
        => ladder?.FirstOrDefault(rung => rung < scaleInUse && rung >= floor) ?? 0;

    /// <summary>
    /// The first rung at or below <paramref name="target"/>, below
    /// <paramref name="scaleInUse"/> and at or above <paramref name="floor"/>; when no
    /// such rung is positive, <see cref="RungBelow"/>.
    /// </summary>
    public static double RungAtOrBelow(
        IReadOnlyList<double> ladder,
        double target,
        double scaleInUse,
        double floor = 0)
    {
        // A null ladder gives 0, the same "no rung" answer RungBelow gives.
        if (ladder is null)
        {
            return 0;
        }
        // Because the ladder is largest first, the first match is the largest rung meeting all
        // three bounds.
        var rung = ladder.FirstOrDefault(r => r <= target && r < scaleInUse && r >= floor);
        return rung > 0 ? rung : RungBelow(ladder, scaleInUse, floor);
    }

    /// <summary>
    /// The rung just below <paramref name="scale"/>, or <paramref name="scale"/> itself
    /// when there is none.
    /// </summary>
    public static double OneRungBelow(IReadOnlyList<double> ladder, double scale)
        => RungBelow(ladder, scale, floor: 0) is var below && below == 0
            ? scale
            : below;

    /// <summary>
    /// Snaps a scale to the largest rung not above it (within a small tolerance), or to
    /// the last rung when every rung is above it.
    /// </summary>
    public static double AtOrBelow(IReadOnlyList<double> descending, double scale)
    {
        // The ladder must be in descending order; otherwise the first rung found is not the
        // largest one below.
        foreach (var rung in descending)
        {
            if (rung <= scale * (1 + RungTolerance))
            {
                return rung;
            }
        }
        // This throws on an empty ladder.
        return descending[^1];
    }

    /// <summary>
    /// The rung just below the one <paramref name="learned"/> snaps to.
    /// </summary>
    public static double FidelityFloor(IReadOnlyList<double> descending, double learned)
        => OneRungBelow(descending, AtOrBelow(descending, learned));

    /// <summary>
    /// <paramref name="learned"/> itself and every rung below it down to one rung
    /// below it, each once, largest first.
    /// </summary>
    public static List<double> DownToOneRungBelow(IReadOnlyList<double> ladder, double learned)
    {
        // Unlike RungBelow, a null ladder is rejected here rather than read as empty.
        ArgumentNullException.ThrowIfNull(ladder);
        // When nothing sits below learned the floor equals learned, so the list holds only
        // learned.
        var floor = OneRungBelow(ladder, learned);
        // Learned is kept even when it is not a rung, and Distinct removes it if it is one.
        return new[] { learned }
            .Concat(ladder.Where(rung => rung < learned && rung >= floor))
            .Distinct()
            .OrderByDescending(rung => rung)
            .ToList();
    }
}
