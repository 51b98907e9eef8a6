using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Writes the drawing's own statement of its UNITS — the fact every other number on the sheet is
/// read against — together with its decimal places and drafting standard.
/// </summary>
internal sealed class SetDocumentUnitsTool : IDrawingTool
{
    private const string Tool = "set_document_units";

    /// <summary>The two user preferences a linear unit and its decimal places are stored in.</summary>
    private static readonly string[] Members =
    {
        "IModelDocExtension.SetUserPreferenceInteger",
        "IModelDocExtension.GetUserPreferenceInteger"
    };

    public string? Precondition(ToolContext context, DrawingEditRequest request) => null;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        List<string> warnings = new();

        // The unit is read before anything is written, since only the prior value can build the
        // inverse request below.
        var before = DocumentUnitsWriter.ReadLinearUnit(context.Doc);

        // A null or empty standard leaves the document's drafting standard untouched, and the
        // summary then omits the "to" clause.
        if (!string.IsNullOrEmpty(request.DraftingStandard))
        {
            DocumentUnitsWriter.ApplyDraftingStandard(context.Doc, request.DraftingStandard, warnings);
        }

        // The standard is applied before the units, so any unit settings the standard carries are
        // overridden by the requested unit and decimals.
        DocumentUnitsWriter.Apply(context.Doc, Profile(request), request.DimensionUnit, warnings);

        // THE SHEET FORMAT'S OWN UNITS NOTE, RECONCILED with the unit just declared.
        DocumentUnitsWriter.ReconcileSheetUnitsDeclaration(context.Doc, warnings);

        string summary = $"stated the drawing in {LinearUnitVocabulary.Canonical(request.DimensionUnit)}" +
            (string.IsNullOrEmpty(request.DraftingStandard) ? string.Empty
                : $" to {FamilyNames.Canonical(request.DraftingStandard!)}");

        // The inverse restores only the linear unit, never the decimals or the standard, and is
        // omitted when the prior unit was None or already matched the request.
        var record = ToolReceipt.Altered("sheet:active", summary, watch.ElapsedMilliseconds)
            with
            {
                // Only when the unit actually CHANGED.
                Inverse = before != LinearUnitKind.None
                    && before != LinearUnitVocabulary.Canonical(request.DimensionUnit)
                    ? new DrawingEditRequest
                    {
                        Tool = Tool,
                        Mode = request.Mode,
                        DimensionUnit = LinearUnitVocabulary.Token(before),
                        Reason = $"put the drawing back in {LinearUnitVocabulary.SheetDeclaration(before)}"
                    }
                    : null
            };

        return record with { Warnings = warnings, ComMembers = Members };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Both sides are compared in canonical form, so differing spellings of one unit never read
        // back as a mismatch.
        LinearUnitKind declared = LinearUnitVocabulary.Canonical(request.DimensionUnit);
        LinearUnitKind read = DocumentUnitsWriter.ReadLinearUnit(context.Doc);

        // READ THE ANSWER BACK. Never restate the requested unit as a fact.
        if (read == LinearUnitKind.None)
        {
            return receipt.Unverified(
                "the document states no linear unit, so what its dimensions mean is unmeasured");
        }

        // A mismatch is reported, not thrown, so the receipt still carries the edit and its
        // inverse.
        if (read != declared)
        {
            return receipt.Unverified(
                $"the document reads back in {LinearUnitVocabulary.SheetDeclaration(read)} " +
                $"where {LinearUnitVocabulary.SheetDeclaration(declared)} was written — every dimension on the " +
                "sheet states a number in the wrong unit");
        }

        return receipt with
        {
            Message = receipt.Message + " — read back: " + LinearUnitVocabulary.SheetDeclaration(read)
        };
    }

    /// <summary>
    /// Fractions are switched on only for a positive denominator; null, zero or negative leaves
    /// decimal mode.
    /// </summary>
    private static MetadataProfile Profile(DrawingEditRequest request) => new()
    {
        LinearUnit = request.DimensionUnit,
        LinearDecimals = request.Precision,
        // A denomination is a fractions question.
        UsesFractions = request.FractionDenominator is > 0,
        FractionDenominator = request.FractionDenominator
    };

    /// <summary>
    /// The name must equal the Tool constant, since the arguments, schema and contract are all
    /// looked up by it.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        Name: "set_document_units",
        "State the unit, the decimal places and the drafting standard EVERY dimension on this " +
                 "drawing is read in, and reconcile the sheet format's own units note with it. A drawing " +
                 "dimensioned in the wrong unit is wrong by 25.4x, so set it before any dimension is added.",
        Category: ToolCategory.Sheet,
        Kind: EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        new[] { "DocumentUnits" },
        20000,
        Undo: ToolUndo.RestoreBeforeState);
}

/// <summary>
/// Writes — and reads back — the active sheet's projection angle.
///
/// The angle decides which side of its parent a projected view is folded onto, and so the whole
/// arrangement of a three-view drawing; it should be stated BEFORE the views are laid out.
/// </summary>
internal sealed class SetProjectionTool : IDrawingTool
{
    private const string Tool = "set_projection";

    /// <summary>
    /// What reading and writing the sheet's properties calls.
    /// </summary>
    private static readonly string[] Members =
    {
        "ISheet.GetProperties",
        "ISheet.SetProperties2"
    };

    public string? Precondition(ToolContext context, DrawingEditRequest request) => null;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        List<string> warnings = new();

        // Read before writing, so a no-op request is reported as such and the inverse can name the
        // old angle.
        var before = DrawingSheetSetup.ReadProjection(context.Drawing);
        string target = DrawingProjections.Canonical(request.Projection);

        // CAPTURED BEFORE IT IS WRITTEN: whether the title block carries a projection symbol at all.
        bool wasCarried = before != target && ProjectionSymbol.CarriedHere(context.Doc, warnings);

        DrawingSheetSetup.ApplyProjection(context.Drawing, request.Projection, warnings);

        // A title block that carried the symbol gets it redrawn for the new angle.
        var repositioned = wasCarried ? ProjectionSymbol.Draw(context.SwApp, context.Doc, warnings) : null;

        var record = ToolReceipt.Altered(
            "sheet:active",
            before == target
                ? $"the sheet already projects in {target}"
                : $"set the sheet to {target} projection" +
                  (repositioned == null ? "" : $" and redrew the title block's projection symbol for {repositioned.Projection}"),
            watch.ElapsedMilliseconds)
            with
            {
                // A null prior angle means the sheet stated none, so there is nothing to restore
                // to.
                Inverse = before != null && before != target
                    ? new DrawingEditRequest
                    {
                        Tool = Tool,
                        Mode = request.Mode,
                        Projection = before,
                        Reason = $"put the sheet back to {before} projection"
                    }
                    : null
            };

        // The symbol's members are listed only when it was actually redrawn.
        return record with
        {
            Warnings = warnings,
            ComMembers = repositioned == null
                ? Members
                : Members.Concat(ProjectionSymbol.Members).ToArray()
        };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string? wanted = DrawingProjections.Canonical(request.Projection);
        string? read = DrawingSheetSetup.ReadProjection(context.Drawing);

        // READ THE SHEET ITSELF, never restate the requested angle as a fact.
        if (read == null)
        {
            return receipt.Unverified(
                "the sheet states no projection angle, so which way projected views fold is unmeasured");
        }

        // Ordinal comparison relies on both values coming through the same canonical projection
        // names.
        if (!string.Equals(read, wanted, StringComparison.Ordinal))
        {
            return receipt.Unverified(
                $"the sheet reads back as {read}, not {wanted} — the projection " +
                "symbol and the arrangement of every projected view disagree with the program");
        }

        return receipt with { Message = receipt.Message + " — read back: " + read };
    }

    /// <summary>
    /// The longer timeout than the units tool allows for the title block symbol being redrawn.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        Name: "set_projection",
        "Set the active sheet's projection angle. It decides which side of its parent " +
                 "SOLIDWORKS folds a projected view onto, and which symbol the title block shows, so " +
                 "set it BEFORE the projected views are added — changing it afterwards leaves the " +
                 "views where the old angle put them.",
        Category: ToolCategory.Sheet,
        Kind: EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        new[] { "SheetProjectionAngle" },
        180000,
        Undo: ToolUndo.RestoreBeforeState);
}
