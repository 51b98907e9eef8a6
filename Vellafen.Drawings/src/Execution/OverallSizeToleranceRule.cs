using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Applies the learned overall-size tolerance to an existing dimension.
///
/// Works on measured values and strings; holds no references to the part.
/// </summary>
public static class OverallSizeToleranceRule
{
    /// <summary>What may be done with one existing dimension, read off its drawn value.</summary>
    public static (OverallSizeToleranceVerdict Action, OverallSizeTolerance? Tolerance) For(
        IReadOnlyList<OverallSizeTolerance>? learned, string? viewKind, double? sizeMm)
    {
        // The view kind chooses the role, and only a tolerance learned for that role applies.
        string role = OverallSizeRoles.Of(viewKind);
        // When several share a role, the first in list order wins. A null list acts like an empty
        // one.
        OverallSizeTolerance? tolerance = learned?.FirstOrDefault(t => t.Role == role);
        if (tolerance is null)
        {
            return (OverallSizeToleranceVerdict.Untoleranced, null);
        }

        // A tolerance of no kind, a size that could not be measured, or one
        // past the stretch the tolerance covers is left to the title block.
        if (tolerance.Kind is null || !sizeMm.HasValue || !Covers(tolerance, sizeMm.Value))
        {
            // The tolerance still goes back with this verdict, so the caller can tell which one
            // failed to cover the size.
            return (OverallSizeToleranceVerdict.LeftToTheTitleBlock, tolerance);
        }

        // Write means a kind is set, the size is known and it is covered. For example, with UpToMm
        // 100, sizes 80 and 100 qualify.
        return (OverallSizeToleranceVerdict.Write, tolerance);
    }

    /// <summary>
    /// Inside the stretch the model rounded its plus-or-minus from
    /// (<see cref="OverallSizeTolerance.UpToMm"/>), or the size states
    /// the bound itself.
    /// </summary>
    private static bool Covers(OverallSizeTolerance tolerance, double sizeMm) =>
        sizeMm <= tolerance.UpToMm
        || ViewGeometry.StatesTheExtent(sizeMm, tolerance.UpToMm);
}
