using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which sheet of the plan a captured scene belongs to. Multi-sheet plans must not pool every
/// sheet's present standards into one checklist.
/// </summary>
public static class PlanSheetScoping
{
    /// <summary>
    /// Rename the plan's sheets to the sheets SolidWorks actually made.
    /// </summary>
    /// <remarks>
    /// Only when more than one sheet was drawn and the plan holds as many sheets: each planned
    /// sheet then takes the name of the sheet drawn at its position. A drawn sheet without a
    /// name leaves its planned sheet as it is.
    /// </remarks>
    public static void NameAsDrawn(DrawingPlan plan, IReadOnlyList<DrawingSheetResult>? drawn)
    {
        ArgumentNullException.ThrowIfNull(plan);
        IReadOnlyList<DrawingSheetResult> sheets;
        // Renaming is positional, so it runs only when the counts agree; a single drawn sheet or a
        // count mismatch leaves every name as planned.
        if (drawn is not { Count: > 1 } || (sheets = drawn).Count != plan.Sheets.Count) return;
        for (var i = 0; i < sheets.Count; i++)
        {
            var name = sheets[i].SheetName;
            // A null or empty drawn name keeps the planned name instead of blanking it.
            if (name is not { Length: > 0 }) continue;
            var original = plan.Sheets[i];
            // Sheets are records, so each one is replaced in the list rather than edited in place.
            plan.Sheets[i] = original with { Name = name };
        }
    }

    /// <summary>
    /// Resolve the planned sheet for a captured scene. A single-sheet plan always matches; a
    /// multi-sheet plan needs the captured sheet's name to be one of the plan's.
    /// </summary>
    public static PlanSheetScope ForSnapshot(DrawingPlan? plan, DrawingLayoutSnapshot snapshot)
    {
        // A missing snapshot, sheet or name becomes an empty string, which a multi-sheet plan only
        // matches if a resolved name is also empty.
        var capturedName = (snapshot?.Sheet?.Name ?? string.Empty).Trim();
        var sheets = plan?.Sheets;
        if (sheets is not { Count: > 0 })
            return new PlanSheetScope(false, -1, capturedName, []);
        // With one planned sheet the captured name is not checked, and the captured name is kept
        // as the resolved one.
        if (sheets.Count == 1)
            return new PlanSheetScope(true, 0, capturedName, sheets[0].Views ?? []);

        for (var i = 0; i < sheets.Count; i++)
        {
            // The name is resolved by policy, so a planned sheet with no name may still match
            // through its position.
            var name = MultiSheetPolicy.ResolveSheetName(sheets[i], i);
            if (string.Equals(name, capturedName, StringComparison.OrdinalIgnoreCase))
                return new PlanSheetScope(true, i, name, sheets[i].Views ?? []);
        }

        // An unmatched sheet is left unidentified with no views, and is not treated as passing;
        // see CouldNotIdentify.
        return new PlanSheetScope(false, -1, capturedName, []);
    }
}

public readonly record struct PlanSheetScope(
    bool Identified,
    int SheetIndex,
    string ResolvedSheetName,
    IReadOnlyList<DrawingViewSpec> Views)
{
    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<DrawingViewSpec> Required => Views.Where(view => view.Required).ToList();

    public string CouldNotIdentify =>
        $"QA could not tell which planned sheet the captured sheet '{ResolvedSheetName}' is, so the planned-view checks below were not scored for it. This is NOT a pass: an unidentified sheet is unchecked, and its planned views may be missing.";
}
