using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The drafting standard's defaults for the sheet's general-tolerance clause, per FamilyTables.
/// </summary>
public static class StandardGeneralTolerances
{
    /// <summary>Provenance for a defaults-filled value - the report distinguishes it from an
    /// authored one.</summary>
    public const string DefaultsProvenance = "drafting-standard defaults";

    /// <summary>
    /// The standard's tolerance clause in the drawing's own unit: inch tolerances for inches and
    /// feet, metric tolerances otherwise.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? For(
        LinearUnitKind unit, string? draftingStandard = null)
    {
        var table = FamilyTables.ForDraftingStandard(draftingStandard);
        // Feet count as an inch-family unit; every other unit, including any unrecognised one,
        // gets the metric clause.
        bool inch = unit == LinearUnitKind.Inches || unit == LinearUnitKind.Feet;
        // The result may be null, and callers must handle that.
        return table.Map(inch ? FamilyClauses.InchTolerances : FamilyClauses.MetricTolerances);
    }
}
