using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The warnings of a drawing run that ask the caller to act before the drawing is released.
/// </summary>

public static class ReleaseChecks
{
    // Phrases that mark a warning as asking for an action before release; a warning
    // that only reports a finished fact does not contain them.
    private static readonly string[] AsksBeforeRelease =
    {
        "before releas", // releasing, release, release the
        "before you release",
    };

    /// <summary>
    /// The warnings on <paramref name="result"/> that ASK something of the caller and
    /// that the result's caveats do not already say.
    /// </summary>
    /// <remarks>
    /// Duplicates are returned once: a drawing with three tables would otherwise open
    /// with the same ask three times.
    /// </remarks>
    public static IReadOnlyList<string> UnsaidBy(DrawingResult result)
    {
        // Null result is a caller error; the lists on it are read without further null checks.
        ArgumentNullException.ThrowIfNull(result);

        // Filters run in order: keep only asks, drop those the caveats already say, then collapse
        // exact duplicates (ordinal, so case differences survive as separate lines).
        return result.Warnings
            .Where(AsksForAction)
            .Where(warning => !result.Caveats.Says(warning))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Whether <paramref name="warning"/> asks the caller to act before release.
    /// </summary>
    internal static bool AsksForAction(string warning) =>
        AsksBeforeRelease.Any(phrase =>
            warning.Contains(phrase, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The asks of <see cref="UnsaidBy"/> that are still open on a successful run: a warning
    /// about a table printing over the sheet is dropped once the <paramref name="finished"/>
    /// layout shows no table printing over what the sheet carries. A failed run has none.
    /// </summary>
    public static IReadOnlyList<string> StillOpenOn(DrawingResult result, DrawingLayoutSnapshot? finished, DrawingPlan? plan)
    {
        // A null result throws before the success check, so even a failed run must pass a result.
        ArgumentNullException.ThrowIfNull(result);

        if (!result.Success)
        {
            return Array.Empty<string>();
        }

        // With no finished layout to check, every table warning is treated as still open rather
        // than dropped.
        var tablesStillPrintOver = finished is null || LayoutIssueDetector.ATablePrintsOverWhatTheSheetCarries(finished, plan);

        // Only table-printing-over warnings can be dropped here; every other ask from UnsaidBy
        // passes through unchanged.
        return UnsaidBy(result)
            .Where(check => tablesStillPrintOver || !SheetTablePlacement.SaysItLeftATablePrintingOver(check))
            .ToList();
    }
}
