using System.Diagnostics;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Names the company in the PROPRIETARY block of the sheet format, replacing the literal
/// <c>&lt;INSERT COMPANY NAME HERE&gt;</c> placeholder the stock format ships.
///
/// It is not a property: the stock format carries the placeholder as plain text inside a
/// format-owned note, so no title-block field reaches it.
/// </summary>
internal sealed class FillSheetFormatCompanyTool : IDrawingTool
{
    private const string Tool = "fill_sheet_format_company";

    /// <summary>
    /// Refuses when no sheet-format note still reads the placeholder.
    /// </summary>
    public string Precondition(ToolContext context, DrawingEditRequest request)
    {
        int placeholders = Placeholders(context);
        // Returning null signals that the precondition passes; any text is the refusal reason.
        return placeholders <= 0
            ? $"RC-NO-PLACEHOLDER: {Tool}: no note on this sheet reads <INSERT COMPANY NAME HERE>, so the format already names whoever owns the drawing and there is nothing to fill"
            : null!;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var timer = Stopwatch.StartNew();
        var warnings = new List<string>();
        // Trimmed the same way in Verify, so the read-back searches for exactly the text that was
        // written.
        string company = request.CompanyName.Trim();
        // Counted before writing, so the receipt reports how many notes read the placeholder
        // before the fill.
        int placeholders = Placeholders(context);

        // The count in the failure message is this pre-write count, not a count of notes that
        // refused SetText one by one.
        if (!TitleBlockWriter.FillCompanyPlaceholders(context.Doc, company, warnings))
        {
            return ToolReceipt.Failed(
                $"{Tool}: all {placeholders} note(s) reading <INSERT COMPANY NAME HERE> refused " +
                "SetText, so the PROPRIETARY block still names a placeholder",
                timer.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        return ToolReceipt.Altered(
            "sheet:active",
            $"named {company} in the {placeholders} sheet-format note(s) that read " +
            "<INSERT COMPANY NAME HERE>",
            timer.ElapsedMilliseconds) with { Warnings = warnings, ComMembers = Members };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        string company = request.CompanyName.Trim();
        int remaining = Placeholders(context);
        // Any remaining placeholder fails verification even if some notes were filled.
        if (remaining > 0)
        {
            return receipt.Unverified(
                $"{remaining} note(s) still read <INSERT COMPANY NAME HERE> — the sheet stays " +
                "unreleasable while the PROPRIETARY block names a placeholder instead of an owner");
        }

        // A zero placeholder count alone does not show the company was written: count the notes
        // that name it, and refuse to clear the outcome when none does.
        int named = Notes(context).Count(text =>
            text.Contains(company, StringComparison.OrdinalIgnoreCase));
        if (named == 0)
        {
            return receipt.Unverified(
                $"no note reads {company} back, and none carries the placeholder either — the PROPRIETARY " +
                "block names neither the owner nor the placeholder it replaced");
        }

        return receipt with { Message = $"{receipt.Message} — read back: {named} note(s) name {company}" };
    }

    /// <summary>Counted on the sheet-format notes, so precondition, receipt, and verify agree.</summary>
    private static int Placeholders(ToolContext context) =>
        Notes(context).Count(SheetFormatPlaceholders.StillCarriesTheCompanyPlaceholder);

    private static List<string> Notes(ToolContext context) =>
        SheetNoteReader.CollectSheetFormatNoteTexts(context.Doc);

    public ToolSpec Spec { get; } = new(
        Tool,
        "Name the company in the sheet format's PROPRIETARY block, replacing the " +
        "'<INSERT COMPANY NAME HERE>' the stock SOLIDWORKS format ships. The placeholder " +
        "blocks release, and it is literal text inside a format-owned note rather than a linked property, " +
        "so no title-block field reaches it. This is the one format-owned text a tool rewrites: " +
        "edit_drawing_note_text refuses sheet-format notes.",
        ToolCategory.Annotation,
        EditToolKind.Structural,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        Array.Empty<string>(),
        20000,
        ToolUndo.SnapshotOnly);

    // The COM members the tool reads and writes: the notes' GetText reads and SetText writes.
    private static readonly string[] Members = new[] { "INote.GetText", "INote.SetText" };
}
