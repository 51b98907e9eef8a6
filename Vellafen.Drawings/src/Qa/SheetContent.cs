using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// The content checks a sheet is held to — its views, bill of materials and balloons — and the kinds of content they speak for.
/// </summary>
public static class SheetContent
{
    /// <summary>The check name that makes a requested view's presence a real claim — mirrors the ViewCountInRange contract.</summary>
    public const string ViewCountCheck = "ViewCountInRange";

    /// <summary>The check name that makes overall dimensions on the drawing a real claim.</summary>
    public const string OverallSizeCheck = "HasOverallDimensions";

    /// <summary>The check name that makes the bill of materials on a sheet a real claim.</summary>
    public const string BomCheck = "HasBom";

    /// <summary>The check name that makes the balloons on a sheet a real claim.</summary>
    public const string BalloonsCheck = "HasBalloons";

    /// <summary>
    /// The content kinds whose check marker stands on the measured outcome.
    /// </summary>
    public static IReadOnlyList<string> NotAsPlanned(DrawingOutcome measured)
    {
        ArgumentNullException.ThrowIfNull(measured);

        // Kinds come out in the order of Checks, not in marker order, and each kind appears at
        // most once. Codes match without regard to case, and only markers that still stand count.
        return Checks
            .Where(check => measured.Markers.Any(marker => string.Equals(marker.Code, check.Code, StringComparison.OrdinalIgnoreCase) && DrawingRevisionSheets.Stands(marker)))
            .Select(check => check.Kind)
            .ToList();
    }

    /// <summary>
    /// The content kinds either the drawn or the measured reading finds missing, in the order of the checks.
    /// </summary>
    public static IReadOnlyList<string> Together(IReadOnlyList<string> drawn, IReadOnlyList<string> measured)
    {
        ArgumentNullException.ThrowIfNull(drawn);
        ArgumentNullException.ThrowIfNull(measured);

        // The union keeps the order of Checks and drops duplicates; a kind outside the three
        // checks never comes back.
        return Checks
            .Select(check => check.Kind)
            .Where(kind => drawn.Contains(kind) || measured.Contains(kind))
            .ToList();
    }

    /// <summary>The three content checks, named both by the marker they set and the content kind they speak for.</summary>
    private static readonly IReadOnlyList<(string Code, string Kind)> Checks =
    [
        ("qa.ViewCountInRange", "views"),
        ("qa.HasBom", "bom"),
        ("qa.HasBalloons", "balloons"),
    ];
}
