using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>A sheet-metal drawing's reason for being — its view of the part
/// unfolded. The blank is drawn FLAT, exactly as it is cut before it is
/// bent, with the holes already in it and the bend lines across it — and
/// the drawing can number those bend lines with dimensions and note their
/// bends' angles and radii.
///
/// A flat pattern is read from the FLAT configuration of the sheet-metal
/// model, not from the part folded up. The drawing can only know the part's
/// flat pattern because the drawing knows the part, so the part the drawing
/// already references is the default model.
///
/// The view is read back, not taken on the strength of the call: the call
/// reports a handle even for a model that is not sheet metal at all. When
/// the drawing references no model there is no flat pattern to draw, and
/// the call is not made.</summary>
internal sealed class AddFlatPatternViewTool : IDrawingTool
{
    /// <summary>
    /// Spec gives the tool a one-minute timeout and undoes it by deleting what it created; the
    /// Inverse built in Execute names the view to delete.
    /// </summary>
    public ToolSpec Spec { get; } = new(
        "add_flat_pattern_view",
        Description: "Add the FLAT PATTERN view of a sheet-metal part — the blank as it is cut before bending. It is the one view a sheet-metal drawing cannot be made without, and no other view tool can produce it. The part the drawing already references supplies the geometry.",
        Category: ToolCategory.View, Kind: EditToolKind.Structural,
        Hops: ToolHops.QaUser | ToolHops.Edit,
        Contracts.DrawingEditToolArguments.For("add_flat_pattern_view"),
        Contracts.DrawingToolSchemas.For("add_flat_pattern_view"),
        Contracts.DrawingOpContracts.For("add_flat_pattern_view"),
        new[] { "CreateFlatPatternView" },
        60000, Undo: ToolUndo.DeleteCreated);

    private const string Tool = "add_flat_pattern_view";

    /// <summary>
    /// Reported on every receipt as the COM members this tool touches, both on the add path and on
    /// the repair path that adds no view.
    /// </summary>
    private static readonly string[] Members =
    {
        "IDrawingDoc.CreateFlatPatternViewFromModelView3",
        "IView.ReferencedConfiguration", "IView.IsFlatPatternView",
        "IDrawingDoc.CreateDrawViewFromModelView3",
        "IConfiguration.Type", "IView.ShowSheetMetalBendNotes",
    };

    /// <summary>RC-NO-MODEL-VIEW when the drawing names no model at all, so
    /// there is no sheet-metal part for the flat pattern to unfold.</summary>
    public string? Precondition(ToolContext context, DrawingEditRequest request) =>
        string.IsNullOrEmpty(DrawingViewWalk.ReferencedModelPath(context.Drawing))
            ? "RC-NO-MODEL-VIEW: add_flat_pattern_view: this drawing references no model, so there is no sheet-metal part to unfold — add a view of the part first"
            : null;

    /// <summary>
    /// Two outcomes: it repairs a flat pattern already on the sheet, or it creates one. Only
    /// creation yields a receipt whose Inverse deletes a view.
    /// </summary>
    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var clock = Stopwatch.StartNew();
        var warnings = new List<string>();

        // A sheet that already carries the flat pattern is not given a second
        // copy when bend lines are to be dimensioned: its bend notes are
        // switched on and its bend lines numbered instead.
        if (request.DimensionBendLines == true)
        {
            // The first view on the current sheet that reads as a flat pattern is taken; any
            // others are left as they are.
            var flat = DrawingViewWalk.ModelViewsOnCurrentSheet(context.Drawing).FirstOrDefault(FlatConfigurations.IsAFlatPatternView);
            if (flat is not null) return BendsStatedOn(context, request, flat, clock, warnings);
        }

        // The non-null assertion relies on Precondition having refused a drawing with no
        // referenced model path.
        var modelPath = DrawingViewWalk.ReferencedModelPath(context.Drawing)!;
        // Center must be present here; the request's sheet coordinate is turned into metres using
        // the sheet's own width and height.
        var (xMetres, yMetres) = SheetGeometry.ToSheetMetres(request.Center!, context.SheetWidthM, context.SheetHeightM);
        // One flag controls both bend lines and bend notes: hiding bend lines also switches bend
        // notes off.
        var noBendNotes = request.HideBendLines == true;
        var source = FlatPatternSource.For(context.SwApp, modelPath,
            DrawingModelConfiguration.Of(context.Drawing, modelPath));
        // An explicit configuration from the request wins; otherwise the flat configuration that
        // the source found is used.
        var attempt = FlatPatternViewCreator.Create(
            context.SwApp, context.Doc, context.Drawing, modelPath,
            source,
            plannedConfiguration: request.Configuration ?? source.Flat,
            hideBendLines: noBendNotes,
            showBendNotes: !noBendNotes, flipped: false,
            xMetres, yMetres, warnings);
        // A null view is a refusal, not a failure, and it still carries the warnings the attempt
        // gathered.
        if (attempt.View is not { } flatView)
            return ToolReceipt.Refused($"RC-NO-FLAT-PATTERN: {Tool}: {attempt.Refusal}",
                clock.ElapsedMilliseconds).WithWarnings(warnings);
        string name = DrawingViewNames.OrEmpty(flatView);
        string dimensioned = BendLinesDimensioned(context, request, flatView, name, warnings);
        // Notes are seated over holes only when bend notes are shown; with notes off there is
        // nothing to seat.
        if (!noBendNotes) BendNotesOverHoles.Seat(context, flatView, name, warnings);
        // The configuration is named in the message only when the attempt reports a non-empty one.
        string configured = attempt.Configuration is { Length: > 0 } to ? $" on '{to}'" : "";
        return ToolReceipt.Ok(
            ToolHandles.View(name),
            $"added the flat pattern as '{name}'{configured}{dimensioned}",
            clock.ElapsedMilliseconds) with
        {
            Inverse = new DrawingEditRequest { Tool = "delete_drawing_view", Mode = request.Mode, ViewName = name,
                Reason = "remove the flat pattern add_flat_pattern_view added" },
            Warnings = warnings,
            ComMembers = Members,
            View = DrawingDocumentProbe.ReadViewState(flatView, context.SheetWidthM, context.SheetHeightM)
        };
    }

    /// <summary>The bend-line dimensioning stage, once the flat pattern is
    /// in hand. It runs only when the request asks for bend lines to be
    /// dimensioned, and reports how many of them it dimensioned.</summary>
    private static string BendLinesDimensioned(
        ToolContext context, DrawingEditRequest request, IView flat, string name, List<string> warnings)
    {
        // An empty string keeps the success message unchanged when no dimensioning was asked for.
        if (request.DimensionBendLines != true) return "";
        var stage = SheetMetalDimensionStage.ForBendLines();
        stage.Place(context.Doc, context.Drawing, flat,
            new ViewDimensionTarget { ViewId = name, Kind = "flat_pattern" }, warnings);
        var state = stage.Shortfall;
        // Reports placed out of total. For example, 5 bend lines with 2 missing reads "3 of 5 bend
        // line(s) dimensioned".
        return $", {state.BendLinesTotal - state.BendLinesMissing} of {state.BendLinesTotal} bend line(s) dimensioned";
    }

    /// <summary>The flat pattern is already here, and only its bend notes
    /// and bend-line dimensions are missing — so they are given, and no
    /// view is added.</summary>
    private static ToolReceipt BendsStatedOn(
        ToolContext context, DrawingEditRequest request, IView flat, Stopwatch clock, List<string> warnings)
    {
        // The handle and messages use whatever name the view reports, which may be empty.
        string name = DrawingViewNames.OrEmpty(flat);
        // The bend-notes flag is set and then read back. An unreadable or still-false value only
        // adds a warning; the repair carries on.
        if (!ComRead.Attempt("IView.ShowSheetMetalBendNotes", () =>
        { flat.ShowSheetMetalBendNotes = true; return flat.ShowSheetMetalBendNotes; }).ValueOr(false))
            warnings.Add($"{name}: its bend notes could not be switched on, so its bends' angles and radii are not stated there");
        string dimensioned = BendLinesDimensioned(context, request, flat, name, warnings);
        BendNotesOverHoles.Seat(context, flat, name, warnings);
        // The repair inserted no view, so the receipt reports an alteration.
        return ToolReceipt.Altered(
            ToolHandles.View(name), $"'{name}' is the flat pattern already on the sheet{dimensioned}",
            clock.ElapsedMilliseconds) with
        {
            Warnings = warnings,
            ComMembers = Members,
            View = DrawingDocumentProbe.ReadViewState(flat, context.SheetWidthM, context.SheetHeightM)
        };
    }

    /// <summary>The created view is read back and must report itself a flat
    /// pattern, or a view of the part's flat configuration. A view that
    /// shows the folded part is not accepted.</summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // A receipt that created nothing, such as the repair path or a refusal, is passed through
        // without a read-back.
        if (receipt.Created.Count == 0) return receipt;

        string? name = receipt.Created.Select(ToolHandles.ViewName).FirstOrDefault(handle => handle is not null);
        if (name is null) return receipt.Unverified("the created view has no readable name, so nothing can re-read it");

        IView? view = DrawingDocumentProbe.FindView(context.Drawing, name);
        if (view is null) return receipt.Unverified($"view '{name}' is not on the sheet after CreateFlatPatternViewFromModelView3 reported it");

        // A direct flat-pattern view is checked first; a view of the flat configuration is
        // accepted as the second case.
        if (FlatConfigurations.IsAFlatPatternView(view))
            return receipt with { Message = receipt.Message + " — read back: a flat-pattern view" };
        // The comparison with true is deliberate: a null, unreadable result falls through to
        // unverified.
        if (FlatConfigurations.ShownBy(view) == true)
            return receipt with { Message = receipt.Message + " — read back: a view of the part's flat configuration" };
        return receipt.Unverified($"view '{name}' does not read back as a flat pattern — it shows the folded part, so the sheet states bend geometry where the blank should be");
    }
}
