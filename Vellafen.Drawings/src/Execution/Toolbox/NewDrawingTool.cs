/*
 * Creates a drawing for a model that has none and reports the outcome as a receipt. Start resolves
 * the paper from the requested sheet size and the template path, creates the document, confirms it
 * is a drawing and only then asks the writer to save it to the scratch target. One warnings list
 * gathers notes from both resolution and creation and is attached to every receipt Start returns.
 * Precondition lets every request through, so Execute is what refuses an already open drawing.
 * Verify appends the read-back sheet size to the message.
 */
using System.Diagnostics;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>new_drawing</c> (<see cref="ToolCategory.Sheet"/>): the program's starting point when a model
/// has no drawing. <see cref="Start"/> creates a drawing document from the resolved template on the
/// requested paper and saves it to the path the run names; every later op addresses that path.
///
/// <para><see cref="Execute"/> runs only against a drawing already open on the path and refuses it.
/// <see cref="Verify"/> reads the sheet size back.</para>
/// </summary>
internal sealed class NewDrawingTool : IDrawingTool, IDrawingDocumentStart
{
    private const string Tool = "new_drawing";

    /// <summary>Millimetres with at most one decimal.</summary>
    private const string MmFormat = "0.#";

    /// <summary>
    /// No gate here: any request passes, and a drawing already open on the path is refused by
    /// Execute instead.
    /// </summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) => null;

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        // Nothing is attempted, so the refusal reports zero elapsed milliseconds and carries no
        // COM members.
        return ToolReceipt.Refused(
            $"RC-DRAWING-EXISTS: {Tool}: '{Path.GetFileName(context.DrawingPath)}' is already open " +
            "as a drawing — a second document on the same path would leave the run writing to whichever " +
            "one SolidWorks resolved first; edit the open sheet, or name a different path", 0L);
    }

    public ToolReceipt Start(
        ISldWorks swApp, DrawingWriter writer, DrawingWriteTarget.Scratch drawing, DrawingEditRequest request)
    {
        var path = drawing.Path;
        var clock = Stopwatch.StartNew();
        var warnings = new List<string>();
        var paper = SheetGeometry.Resolve(request.SheetSize);
        // Template resolution and document creation both receive the same warnings list, which is
        // why it exists before either call.
        var template = DrawingSheetSetup.ResolveTemplatePath(swApp, request.TemplatePath, warnings);
        var created = DrawingSheetSetup.CreateDrawingDocument(
            swApp, template, paper, writer.StampFor(DrawingProvenance.Composed), warnings);
        var model = created?.Document;
        // The pattern test covers both a null creation result and a document that is not a
        // drawing, so either one fails here before anything is saved.
        if (model is not IDrawingDoc)
        {
            return ToolReceipt.Failed($"{Tool}: SolidWorks made no drawing from '{Describe(template)}' — check " +
                $"the default drawing template setting on this machine", clock.ElapsedMilliseconds, Members)
                .WithWarnings(warnings);
        }

        // Saving happens only for a confirmed drawing; if it fails the receipt is Failed, because
        // later ops address the document by this path.
        var saved = writer.Start(model, drawing);
        if (!saved.Saved)
        {
            return ToolReceipt.Failed($"{Tool}: the new drawing could not be written to " +
                $"'{Path.GetFileName(path)}' ({saved.Reason}) — nothing later in the program could address it",
                clock.ElapsedMilliseconds, Members).WithWarnings(warnings);
        }

        return ToolReceipt.Ok("sheet:active", $"created {Path.GetFileName(path)} from " +
            $"'{Describe(template)}'", clock.ElapsedMilliseconds)
            with { Warnings = warnings, ComMembers = Members };
    }

    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // A null size means the sheet could not be read, and the receipt is marked unverified
        // rather than failed.
        var extent = DrawingDocumentProbe.ReadSheetSize(context.Drawing);
        if (extent is not { } size)
        {
            return receipt.Unverified($"the sheet of '{Path.GetFileName(context.DrawingPath)}' states no " +
                "size, so the drawing that was created cannot be shown to be a sheet at all");
        }

        return receipt with
        {
            Message = receipt.Message + $" — read back: {Millimetres(size.Item1)} x " +
                $"{Millimetres(size.Item2)} mm, the paper attach_sheet_format sizes with its border",
        };
    }

    /// <summary>The template as the message names it: its file name, or the host's own default.</summary>
    private static string Describe(string templatePath) => string.IsNullOrWhiteSpace(templatePath)
        ? "the host default drawing template" : Path.GetFileName(templatePath);

    /// <summary>
    /// The invariant culture keeps the decimal separator a dot on every machine; with MmFormat, 210
    /// prints as '210', 279.4 as '279.4' and 279.44 as '279.4'.
    /// </summary>
    private static string Millimetres(double metres) =>
        UnitConvert.MetersToMm(metres).ToString(MmFormat, CultureInfo.InvariantCulture);

    public ToolSpec Spec { get; } = new(
        "new_drawing",
        "Create the drawing document this program draws on from a drawing template and save it to the " +
            "drawing path the run names. A template carrying a sheet format keeps its own paper here; " +
            "attach_sheet_format writes sheetSize together with a border drawn for it. Every later op " +
            "addresses that path. It is the FIRST op of a program that starts from a model with no " +
            "drawing; a path that already holds an open drawing is refused.",
        ToolCategory.Sheet,
        EditToolKind.Structural,
        ToolHops.Compile,
        DrawingEditToolArguments.For(Tool),
        DrawingToolSchemas.For(Tool),
        DrawingOpContracts.For(Tool),
        ["CreateDrawingFromTemplateWithFormat"],
        60_000,
        Undo: ToolUndo.SnapshotOnly);

    /// <summary>
    /// COM members named on the Failed and Ok receipts from Start; the Execute refusal does not
    /// carry them.
    /// </summary>
    private static readonly string[] Members =
    [
        "ISldWorks.INewDocument2",
        "IModelDocExtension.SaveAs",
        "ISheet.GetSize",
    ];
}
