using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// What planning needs to know about the reference being followed, apart from
/// what the model is: the reference itself, the target, the standard, and why
/// that reference was chosen.
/// </summary>
public sealed record ReferencePlanRequest(
    ReferenceCandidate Reference,
    string TargetScope,
    string TargetModelFileName,
    string StandardName,
    ReferenceChoiceReason? Because,
    string MirrorSource,
    bool ChatScoped,
    DrawnModel? Drawn = null);

/// <summary>
/// The reference being followed: its whole standard, the sheet planning reads
/// from it, what it says the model calls for there, and the house
/// requirements that do not survive the trip - named rather than silently
/// dropped.
/// </summary>
public sealed record PlanningSource(
    CompanyDrawingStandard Standard,
    ReferenceSheet Sheet,
    StandardUse Use,
    IReadOnlyList<string> NotApplied)
{
    public ReferenceNotesPlan Notes { get; init; }

    public IReadOnlyList<Reference.ReadingFault> ReadingFaults { get; init; } = Array.Empty<Reference.ReadingFault>();

    public static PlanningSource Defaults(DrawingStandardChoice.BuiltIn builtIn)
    {
        ArgumentNullException.ThrowIfNull(builtIn);
        // Built-in defaults carry no reference sheet or use, so UsedFor on this source always
        // yields null.
        return new PlanningSource(CompanyDrawingStandard.BuiltIn(builtIn.Family), Sheet: null, Use: null, NotApplied: Array.Empty<string>());
    }

    internal StandardUse UsedFor(
        AssemblyStyle style,
        DrawingPlan plan,
        DrawingRequest request)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(plan);

        // Sheets are counted as followed only when the multi-sheet policy says the plan follows
        // its reference's sheets; otherwise the list is empty.
        var followed = Execution.MultiSheetPolicy.FollowsItsReferencesSheets(plan)
            ? plan.Sheets.Select(sheet => sheet.FollowsReferenceSheet).OfType<LearnedSheetRole>().ToList()
            : new List<LearnedSheetRole>();
        // With no use read from the reference there is nothing to adjust, so the result stays
        // null.
        return Use is null
            ? null
            : Use with
            {
                PlainAssemblySheetNotDrawn = followed.Any(sheet => !sheet.Exploded) ? null : style.PlainSheetNotDrawn,
                PartsListLeftOut = AssemblyDrawingPolicy.Applies(plan.Meta.DrawingType)
                    && AssemblyDrawingPolicy.LeavesOutThePartsList(Sheet, request),
                SheetsFollowed = followed
            };
    }
}
