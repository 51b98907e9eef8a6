using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Applies a <see cref="DrawingEditRequest"/> to an open drawing and reports whether each step
/// verified. The edit is dispatched through the registry to the tool named by the request; each
/// tool keeps its own precondition and verification.
/// </summary>
public sealed class DrawingEditExecutor
{
    private readonly DrawingToolRegistry _registry;
    private readonly DrawingWriter? _starts;
    private readonly AgentDrawingUndo _undo;

    /// <summary>
    /// Uses the default tool registry, starts no absent drawings and keeps its own undo ledger.
    /// </summary>
    public DrawingEditExecutor()
        : this(DrawingToolRegistry.Default, null, null)
    {
    }

    /// <param name="registry">The tools this executor can dispatch to.</param>
    /// <param name="starts">
    /// The VELLAFEN write path to start an absent sheet with, or null when this run cannot write. A
    /// sheet-starting tool without one is refused rather than failed.
    /// </param>
    /// <param name="undo">The undo ledger to record changes in, or null for a fresh one.</param>
    public DrawingEditExecutor(DrawingToolRegistry registry, DrawingWriter? starts = null, AgentDrawingUndo? undo = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _starts = starts;
        _undo = undo ?? new AgentDrawingUndo();
    }

    /// <summary>
    /// Params overload for the first caller (<c>apply_drawing_edit</c>). Applies one edit and
    /// returns the originating tool's own result. Behaviour is identical to <see cref="Run"/>.
    /// </summary>
    public DrawingEditResult Execute(
        ISldWorks swApp,
        string drawingPath,
        DrawingEditRequest request,
        IReadOnlyList<KeepOutZone>? keepOuts = null)
        => Run(swApp, drawingPath, request, keepOuts).ToEditResult();

    /// <summary>
    /// Applies one edit and returns the tool's receipt.
    ///
    /// <paramref name="conventions"/> is threaded to the tool context. Null — the default, and
    /// the <c>apply_drawing_edit</c> path — uses <see cref="EditConventions.None"/>.
    /// </summary>
    public ToolReceipt Run(
        ISldWorks swApp,
        string drawingPath,
        DrawingEditRequest request,
        IReadOnlyList<KeepOutZone>? keepOuts = null,
        EditConventions? conventions = null)
    {
        if (swApp is null) throw new ArgumentNullException(nameof(swApp));
        // A null request is reported as a failure receipt, while a null swApp throws, because
        // there is no request to name in a receipt.
        if (request is null) return ToolReceipt.Failed("edit request is null", 0, null);

        // Path check before IO.
        string? refusal = ProtectedPathGuard.RefusalForPath(drawingPath);
        if (refusal is not null) return ToolReceipt.Refused(refusal, 0);

        // The checks run from cheapest to most involved, and none of them touch the drawing, so a
        // refused request never opens or reads anything.
        string? kindRefusal = DrawingEditPolicy.RefuseRetiredViewKind(request);
        if (kindRefusal is not null) return ToolReceipt.Refused(kindRefusal, 0);

        string? argProblem = DrawingEditPolicy.ValidateArguments(request);
        if (argProblem is not null) return ToolReceipt.Failed(argProblem, 0, null);

        string? structuralRefusal = DrawingEditPolicy.AuthorizeStructural(request);
        if (structuralRefusal is not null) return ToolReceipt.Refused(structuralRefusal, 0);

        // A new position is checked against the supplied keep-out areas, and refused only where it
        // would land inside one. No supplied limit means no refusal.
        string? keepOutRefusal = RefuseKeepOutTarget(request, keepOuts);
        if (keepOutRefusal is not null) return ToolReceipt.Refused(keepOutRefusal, 0);

        // The tool is resolved before the document is looked up, because whether a missing drawing
        // may be started depends on the tool.
        IDrawingTool? tool = _registry.Resolve(request.Tool);
        if (tool is null)
        {
            return ToolReceipt.Failed($"unknown tool '{request.Tool}'", 0, null);
        }

        // A sheet that does not exist yet is not the same problem as one that does and is
        // empty. Start it with this tool's own top-up when the tool knows how to make one and
        // the path is this session's to write; otherwise say plainly that the drawing is not
        // open. Resolve the document after the start: "did it land" is asked of the result,
        // never of the tool's say-so.
        ToolReceipt? started = null;
        IModelDoc2? document = Opened(swApp, drawingPath);
        if (document == null)
        {
            // Only tools that implement IDrawingDocumentStart can create a missing sheet; every
            // other tool fails here.
            if (tool is not IDrawingDocumentStart starter)
            {
                return ToolReceipt.Failed($"drawing '{drawingPath}' is not open in SolidWorks — generate or open it first", 0, null);
            }
            DrawingWriter? writer = _starts;
            if (writer is null)
            {
                return ToolReceipt.Refused(
                    $"{request.Tool}: this run edits open drawings only, so no drawing is started at '{drawingPath}'", 0);
            }
            DrawingWriteTarget.Scratch? target = Scratch(writer, drawingPath);
            if (target is null)
            {
                return ToolReceipt.Refused(
                    $"{request.Tool}: '{drawingPath}' is not a build copy under VELLAFEN's own records, " +
                    $"so no drawing is started there — a drawing VELLAFEN delivers is started as a " +
                    $"build copy and saved by the writer", 0);
            }

            // The start tool writes through the writer to the scratch target; its receipt is kept
            // and later handed to Verify in place of a fresh dispatch.
            started = starter.Start(swApp, writer, target, request);
            // A start that cannot be verified is returned as it stands, because there is no
            // document to read back.
            if (!started.Verifiable) return started;
            // The document is looked up again by path, so the check that the sheet exists depends
            // on SolidWorks and not on what the start tool reported.
            document = Opened(swApp, drawingPath);
            if (document == null)
            {
                return started.Unverified(
                    $"'{drawingPath}' is not open in SolidWorks after {request.Tool} reported creating it");
            }
        }

        // The cast happens after any start, so a freshly started document is checked as well.
        if (document is not IDrawingDoc drawing)
            return ToolReceipt.Failed($"'{drawingPath}' is not a drawing document", 0, null);

        try
        {
            // Every edit position is a fraction of the sheet, so a sheet whose dimensions cannot be
            // read must refuse HERE — a straight-size fallback would place the edit against the
            // wrong sheet and report 'verified' while the drawing looked unchanged.
            (double sheetW, double sheetH)? sheetSize = DrawingDocumentProbe.ReadSheetSize(drawing);
            if (!sheetSize.HasValue)
            {
                return ToolReceipt.Failed(
                    $"the size of the active sheet in '{drawingPath}' could not be read, and every position " +
                    "in this request is a fraction of it — the edit would land at coordinates measured " +
                    "against the wrong sheet, so nothing was changed", 0, null);
            }
            (double sheetW, double sheetH) = sheetSize.Value;

            // The second keep-out check uses zones read from the drawing in sheet fractions, so it
            // can only run once the sheet size is known.
            string? sheetKeepOutRefusal = DrawingEditKeepOutGuard.RefuseFromDrawing(request, drawing, sheetW, sheetH);
            if (sheetKeepOutRefusal is not null) return ToolReceipt.Refused(sheetKeepOutRefusal, 0);

            var context = new ToolContext(swApp, document, drawing, drawingPath, sheetW, sheetH, keepOuts)
            {
                UndoLedger = _undo,
                Conventions = conventions ?? EditConventions.None
            };
            // The tool that started the sheet verifies its own top-up.
            if (started is not null)
            {
                // A started sheet skips Dispatch and the undo record, so the tool's Execute never
                // runs for this request.
                return tool.Verify(context, request, started);
            }

            string toolName = tool.Spec.Name;
            // The undo state is taken before the tool runs, so the ledger can restore the drawing
            // as it stood before this edit.
            DrawingUndoState? before = _undo.StateBefore(toolName, drawing);
            ViewsBeforeATool preparedFor = ViewsBeforeATool.Read(tool.Spec, drawing);
            // A poisoned receipt leaves the document unrecorded in the undo ledger.
            ToolReceipt? unjudged = null;
            try
            {
                ToolReceipt? receipt = null;
                // The receipt is copied to unjudged before returning, so the finally block sees
                // the same receipt the caller gets.
                unjudged = receipt = preparedFor.WithFoldedBendLinesHidden(
                    document,
                    drawing,
                    Dispatch(tool, context, request));
                return receipt;
            }
            finally
            {
                // A poisoned receipt skips the record entirely; a null receipt means Dispatch or
                // the bend-line wrapper threw, and that attempt is still recorded.
                if (unjudged is null || !unjudged.Poisoned)
                {
                    // A receipt that never came back still takes the record: the edit was attempted
                    // and it may have changed the drawing.
                    bool changedTheDrawing = unjudged is null || unjudged.ChangedTheDrawing;
                    // Recording happens when there was prior undo state or the tool changed the
                    // drawing; with neither, there is nothing to restore and the ledger is left
                    // alone.
                    if (before.HasValue || changedTheDrawing)
                    {
                        _undo.Record(drawingPath, toolName, before, drawing);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions that escape Dispatch, including lost COM connections, are reported as a
            // failure receipt and not rethrown.
            return ToolReceipt.Failed($"{request.Tool} failed: {ex.GetType().Name}: {ex.Message}", 0, null);
        }
    }

    /// <summary>
    /// The VELLAFEN write path for <paramref name="drawingPath"/>, or null when the path is not one
    /// this session should write — which an EDIT reports as a refusal rather than a failure.
    /// </summary>
    private static DrawingWriteTarget.Scratch? Scratch(DrawingWriter writer, string drawingPath)
    {
        // An ArgumentException from the scratch lookup means the path is not one of this session's
        // records; it becomes null, and Run reports that as a refusal.
        try { return DrawingWriteTarget.Scratch.In(writer.Records, drawingPath); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Resolves a drawing by the path in THIS run's own call, or null when it is not open.
    /// </summary>
    private static IModelDoc2? Opened(ISldWorks swApp, string drawingPath)
    {
        try
        {
            return OpenDocument.At(swApp, drawingPath);
        }
        catch
        {
            // Any lookup failure counts as "not open", which sends the request down the
            // sheet-start path.
            return null;
        }
    }

    /// <summary>
    /// One tool call from precondition to a verified receipt. Exposed internally so tests drive it
    /// with fake tools; production reaches it through <see cref="Run"/>. Exceptions are reported as
    /// a partial run, except those that mean the COM object is gone, which propagate.
    /// </summary>
    internal static ToolReceipt Dispatch(IDrawingTool tool, ToolContext context, DrawingEditRequest request)
    {
        string? problem = tool.Precondition(context, request);
        // A precondition problem is a refusal with nothing attempted, so Execute is never called.
        if (problem is not null) return ToolReceipt.Refused(problem, 0);
        try
        {
            ToolReceipt receipt = tool.Execute(context, request);
            // Verify runs only on a verifiable receipt; any other receipt is returned unchanged.
            return receipt.Verifiable ? tool.Verify(context, request, receipt) : receipt;
        }
        catch (Exception ex) when (!ComConnectionLost.MeansTheObjectIsGone(ex))
        {
            return ToolReceipt.StoppedPartway(
                $"{request.Tool} stopped partway: {ex.GetType().Name}: {ex.Message}. The drawing may be partly changed; " +
                $"read it back before the next edit");
        }
    }

    /// <summary>
    /// Recreate one named section view. Returns whether it succeeded, the editor's message and the
    /// recreated view's name as read back. When <paramref name="offsetMetres"/> is supplied it is
    /// passed on to the recreation.
    /// </summary>
    internal static SectionRecut RecreateSectionView(ISldWorks swApp, IModelDoc2 doc, IDrawingDoc drawing,
        string sectionViewName, string? parentViewName, double sheetW, double sheetH, List<string> warnings,
        double? offsetMetres = null)
    {
        var recreate = new DrawingEditRequest
        {
            Tool = "recreate_section_view",
            Mode = "user_requested",
            ViewName = sectionViewName,
            ParentViewName = parentViewName,
        };
        // This calls the section editor directly without going through Run, so it skips the path,
        // keep-out and undo handling.
        DrawingEditResult result = DrawingViewEditOps.RecreateSection(swApp, doc, drawing, recreate, sheetW, sheetH, offsetMetres);
        warnings.AddRange(result.Warnings);
        // A null message becomes an empty string, to match SectionRecut's contract.
        return new SectionRecut(result.Success, result.Message ?? "", result.View?.Name);
    }

    /// <summary>
    /// Refuses a target that lands inside a supplied keep-out zone, before any tool runs.
    /// When no zone has been supplied there is nothing this edit could be in violation of.
    /// </summary>
    internal static string? RefuseKeepOutTarget(DrawingEditRequest request, IReadOnlyList<KeepOutZone>? keepOuts)
        => DrawingEditKeepOutGuard.Refuse(request, keepOuts);

    /// <summary>The next free section label letter for this sheet.</summary>
    internal static string NextSectionLetter(IEnumerable<string> viewNames)
        => SectionLabelSequence.NextFreeLetter(viewNames);

    /// <summary>The section letter a view is labelled with, or null.</summary>
    internal static string? ParseSectionLetter(string viewName) => SectionLabelSequence.ParseLetter(viewName);
}

/// <summary>
/// One <c>recreate_section_view</c>'s outcome (<see cref="DrawingEditExecutor.RecreateSectionView"/>).
/// </summary>
/// <param name="Success">Whether the recut succeeded.</param>
/// <param name="Message">The editor's own statement, or an empty string.</param>
/// <param name="RecreatedView">The recreated view's name when one came back, null otherwise.</param>
internal readonly record struct SectionRecut(bool Success, string Message, string? RecreatedView);

/// <summary>
/// Routes one edit's position check (see <see cref="DrawingEditExecutor.RefuseKeepOutTarget"/>),
/// either against supplied keep-out zones or against zones read off the open drawing: the
/// title-block band, each table's footprint and the sheet format's ruled areas.
/// </summary>
internal static class DrawingEditKeepOutGuard
{
    /// <summary>
    /// Kinds and source of the zones read off the drawing itself.
    /// </summary>
    private const string TitleBlockKind = "title_block", TableKind = "table", DrawingDerivedSource = "read from the open drawing";

    /// <summary>How far past a zone's edge a suggested way out is checked.</summary>
    private const double StepPastTheEdge = 0.001;

    public static string? Refuse(DrawingEditRequest request, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        double[]? target = GuardedTarget(request);
        return target is null ? null : RefuseAt(target, keepOuts);
    }

    /// <summary>
    /// <see cref="Refuse"/>, with the limit taken from the drawing the edit will land on.
    /// </summary>
    public static string? RefuseFromDrawing(DrawingEditRequest request, IDrawingDoc drawing, double sheetW, double sheetH)
    {
        double[]? target = GuardedTarget(request);
        return target is null ? null : RefuseAt(target, SheetKeepOuts(drawing, sheetW, sheetH));
    }

    /// <summary>
    /// The position an edit aims at, when its tool uses one — or null when it does not: note and
    /// dimension moves use their position, view moves their centre.
    /// </summary>
    private static double[]? GuardedTarget(DrawingEditRequest request)
    {
        // A null tool name is treated as empty, so it falls through to the discard arm and is not
        // guarded.
        double[]? target = (request.Tool ?? "").ToLowerInvariant() switch
        {
            "move_drawing_note" or "move_drawing_dimension" => request.Position,
            // Views move by their centre.
            "move_drawing_view" => request.Center,
            _ => null
        };
        // Targets with fewer than two coordinates are not guarded; the request validation that
        // runs earlier is what judges those.
        if (target is null || target.Length < 2) return null;
        return target;
    }

    private static string? RefuseAt(double[] target, IReadOnlyList<KeepOutZone>? keepOuts)
    {
        // Nothing supplied means nothing to refuse against.
        if (keepOuts is null || keepOuts.Count <= 0) return null;
        KeepOutZone? zone = KeepOutAt(target[0], target[1], keepOuts);
        if (zone is null) return null;

        // The box indexing here trusts the zone KeepOutAt returned, which already passed the
        // four-value check.
        double[] box = zone.NormalizedBbox;
        var ways = WaysOut(target, box, keepOuts).ToList();
        return $"target ({target[0]:0.00}, {target[1]:0.00}) sits inside the {zone.Kind} keep-out " +
               $"[{box[0]:0.00}, {box[1]:0.00}, {box[2]:0.00}, {box[3]:0.00}] — annotations must stay clear of it; " +
               (ways.Count > 0
                   ? $"place the text {string.Join(" or ", ways)} instead"
                   : "no side of it opens onto clear paper");
    }

    /// <summary>First limit whose box holds the point, in limit order.</summary>
    private static KeepOutZone? KeepOutAt(double x, double y, IReadOnlyList<KeepOutZone> keepOuts)
        => keepOuts.FirstOrDefault(zone =>
        {
            double[]? box = zone.NormalizedBbox;
            // The bounds are inclusive, so a point exactly on an edge counts as inside. A box with
            // fewer than four values never matches.
            return box is not null && box.Length >= 4 && x >= box[0] && x <= box[2] && y >= box[1] && y <= box[3];
        });

    /// <summary>The four straight lines out of the zone that stay on the sheet and clear of every zone.</summary>
    private static IEnumerable<string> WaysOut(double[] target, double[] zone, IReadOnlyList<KeepOutZone> keepOuts)
    {
        // Each candidate holds the target's other coordinate and steps 0.001 of the sheet past one
        // edge. For a box [0.6, 0.0, 1.0, 0.2] and a target at (0.8, 0.1), "above" is checked at
        // (0.8, 0.201).
        var candidates = new (string Way, double X, double Y)[]
        {
            ($"above it (y > {zone[3]:0.00})", target[0], zone[3] + StepPastTheEdge),
            ($"left of it (x < {zone[0]:0.00})", zone[0] - StepPastTheEdge, target[1]),
            ($"right of it (x > {zone[2]:0.00})", zone[2] + StepPastTheEdge, target[1]),
            ($"below it (y < {zone[1]:0.00})", target[0], zone[1] - StepPastTheEdge),
        };

        foreach (var side in candidates)
        {
            // Candidates off the unit sheet are dropped, so a zone flush with a sheet edge never
            // suggests that side.
            if (!(side.X >= 0 && side.X <= 1 && side.Y >= 0 && side.Y <= 1)) continue;
            // The check covers every zone, not only the one that was hit, so a suggested side
            // can't land in a neighbouring zone.
            if (KeepOutAt(side.X, side.Y, keepOuts) is null) yield return side.Way;
        }
    }

    /// <summary>
    /// The keep-out limits for one edit, in SHEET METRES: the caller-supplied limits first, then
    /// the limits read off the drawing, order preserved.
    /// </summary>
    internal static List<double[]> ZonesMetres(IReadOnlyList<KeepOutZone>? given, IDrawingDoc drawing, double sheetW, double sheetH)
        => Metres(given ?? Array.Empty<KeepOutZone>(), sheetW, sheetH).Concat(SheetKeepOutsMetres(drawing, sheetW, sheetH)).ToList();

    /// <summary>The drawing's derived limits in sheet metres — <see cref="ZonesMetres"/> without caller-supplied limits.</summary>
    internal static List<double[]> SheetKeepOutsMetres(IDrawingDoc drawing, double sheetW, double sheetH)
        => Metres(SheetKeepOuts(drawing, sheetW, sheetH), sheetW, sheetH).ToList();

    private static List<KeepOutZone> SheetKeepOuts(IDrawingDoc drawing, double sheetW, double sheetH)
        => DerivedKeepOuts(SheetNoteBoxesNormalized(drawing, sheetW, sheetH), TableBoxesNormalized(drawing, sheetW, sheetH), sheetW, sheetH)
            .Concat((FormatSketchLines.RulingOf(drawing, sheetW, sheetH)?.Normalized().KeepOuts ?? Array.Empty<double[]>())
                    .Select(box => new KeepOutZone { Kind = "sheet_format", NormalizedBbox = box, Source = DrawingDerivedSource }))
            .ToList();

    private static IEnumerable<double[]> Metres(IEnumerable<KeepOutZone> zones, double sheetW, double sheetH)
        => zones.Select(zone => zone.NormalizedBbox).Where(box => box is not null && box.Length >= 4)
            .Select(box => new[] { box![0] * sheetW, box[1] * sheetH, box[2] * sheetW, box[3] * sheetH });

    /// <summary>
    /// The keep-out limits read off a drawing, in sheet fractions — pure over the two collected
    /// lists, so the derivation is testable without the sheet that produces them.
    /// </summary>
    internal static List<KeepOutZone> DerivedKeepOuts(
        IReadOnlyList<double[]> sheetNoteBoxesNormalized, IReadOnlyList<double[]> tableBoxesNormalized, double sheetW, double sheetH)
    {
        var zones = new List<KeepOutZone>();
        // A sheet size of zero or less yields no derived zones, so nothing is refused against the
        // drawing.
        if (sheetW <= 0 || sheetH <= 0) return zones;
        // The measured content band first, then the measured title-block zone where no band exists.
        SheetFormatCatalog.Zone contentBand = NoteLayoutRepair.MeasureFormatContentBand(
            sheetNoteBoxesNormalized, SheetFormatCatalog.MeasuredSafeArea(sheetW, sheetH), 0.4)
            ?? SheetFormatCatalog.MeasuredTitleBlockZone(sheetW, sheetH);
        // Exactly one title-block zone is always added, whether it came from the measured band or
        // from the catalogue fallback.
        zones.Add(new KeepOutZone { Kind = TitleBlockKind, NormalizedBbox = SheetLayoutPolicy.Rect(contentBand), Source = DrawingDerivedSource });
        foreach (double[] box in tableBoxesNormalized)
            zones.Add(new KeepOutZone { Kind = TableKind, NormalizedBbox = box, Source = DrawingDerivedSource });
        return zones;
    }

    /// <summary>Sheet-note footprints as normalized rects, or none when the drawing is not a model document.</summary>
    private static List<double[]> SheetNoteBoxesNormalized(IDrawingDoc drawing, double sheetW, double sheetH)
        => drawing is IModelDoc2 doc
            ? SheetNoteReader.CollectSheetNoteBoxesNormalized(doc, sheetW, sheetH)
            : new List<double[]>();

    /// <summary>
    /// Table footprints on the current sheet, normalized to the sheet's dimensions. A failed read
    /// on one table/anchor skips that table rather than failing the whole derivation.
    /// </summary>
    private static List<double[]> TableBoxesNormalized(IDrawingDoc drawing, double sheetW, double sheetH)
    {
        var boxes = new List<double[]>();
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing))
        {
            object[]? tableAnnotations = null;
            // A view whose tables cannot be read is skipped, so one failing view still leaves the
            // tables of the others in place.
            try { tableAnnotations = view.GetTableAnnotations() as object[]; } catch { tableAnnotations = null; }
            if (tableAnnotations is null) continue;

            foreach (var table in tableAnnotations.OfType<ITableAnnotation>())
            {
                double[]? box = TableBoxNormalized(table, sheetW, sheetH);
                if (box is not null) boxes.Add(box);
            }
        }
        return boxes;
    }

    /// <summary>Anchor + read-back footprint normalized by the sheet width/height, or null on any failure.</summary>
    private static double[]? TableBoxNormalized(ITableAnnotation table, double sheetW, double sheetH)
    {
        try
        {
            IAnnotation? anchor = table.GetAnnotation();
            double[]? at = anchor?.GetPosition() as double[];
            // A table with no readable anchor position gives no footprint and is left out, not
            // guessed at.
            return at is null || at.Length < 2 ? null : SheetTablePlacement.FootprintNormalized(table, at, sheetW, sheetH);
        }
        catch
        {
            return null;
        }
    }
}
