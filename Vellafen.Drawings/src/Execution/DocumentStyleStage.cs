using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Document-level settings: drafting standard, the reference's copied style and units.
/// </summary>
internal static class DocumentStyleStage
{
    /// <summary>
    /// Writes the drafting standard, then the reference's copied style, then the units and the
    /// sheet units declaration. Returns the reference decimals the document holds, or null when
    /// there is no copied style.
    /// </summary>
    public static ReferenceDecimals Write(IModelDoc2 doc, DrawingPlan plan, SheetOutcome run)
    {
        var warnings = run.Warnings;
        // A stated standard writes the profile's own; otherwise the family standard is written
        // only when the defaults arranged the sheet.
        if (StatedStandardOf(plan) is { } profile)
            DocumentUnitsWriter.ApplyDraftingStandard(doc, profile.GeometricTolerancingStandard, warnings);
        else if (FamilyDrawnTo(plan) is { } drawnTo)
            DocumentUnitsWriter.ApplyFamilyDraftingStandard(doc, drawnTo, warnings);
        if (plan.CopiedDocumentStyle is { } style) run.Created(CopiedStyleWriter.Write(doc, style, warnings));
        DocumentUnitsWriter.Apply(doc, plan.Metadata, plan.Meta.Units, warnings);
        DocumentUnitsWriter.ReconcileSheetUnitsDeclaration(doc, warnings);
        // The decimals are checked against the reference after the units write, which may have
        // changed them.
        return plan.CopiedDocumentStyle is { } reference ? ReferenceDecimals.HoldOn(doc, reference, warnings) : null;
    }

    // Null when the copied style already names a drafting standard.
    private static MetadataProfile StatedStandardOf(DrawingPlan plan)
        => BaseDraftingStandard.Of(plan.CopiedDocumentStyle) is null ? plan.Metadata : null;

    // The family standard, only when the defaults arranged the sheet and the copied style names
    // no drafting standard.
    private static string FamilyDrawnTo(DrawingPlan plan)
        => plan.Meta.ArrangedByDefaults && BaseDraftingStandard.Of(plan.CopiedDocumentStyle) is null
            ? plan.Meta.Standard : null;
}
