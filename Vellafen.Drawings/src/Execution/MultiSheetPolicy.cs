using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How a plan of several sheets names them and whether it follows its reference's sheets.
/// </summary>
public static class MultiSheetPolicy
{
    /// <summary>
    /// The name a planned sheet goes by: its own, trimmed, or the name SolidWorks gives the sheet
    /// at its zero-based <paramref name="index"/> ("Sheet1", "Sheet2", …) when it has none.
    /// </summary>
    public static string ResolveSheetName(DrawingSheetPlan sheet, int index) =>
        string.IsNullOrWhiteSpace(sheet?.Name) ? MultiSheetNames.For(index) : sheet!.Name.Trim();

    /// <summary>True when any planned sheet follows a sheet of the reference it was learned from.</summary>
    public static bool FollowsItsReferencesSheets(DrawingPlan plan) =>
        plan.Sheets.Any(sheet => sheet.FollowsReferenceSheet is not null);
}
