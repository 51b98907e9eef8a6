using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The legacy edit set as catalogue entries: the same bodies that ran since
/// release 1, now presented as tools with declared schemas instead of arms of
/// one switch. Nothing here changes what an edit does — that is deliberate, and
/// is what keeps the golden runs meaningful.
/// </summary>
// AIM: every legacy edit body becomes a catalogue entry without changing what it does — which is what makes the golden runs meaningful
internal static class LegacyEditTools
{
    /// <summary>Builds the legacy edit tools in their original order.</summary>
    // AIM: enumerate the legacy edit tools with their declared schemas and undo behaviour, in original order
    public static IDrawingTool[] Catalogue() =>
    [
        // ---- move_drawing_view -----------------------------------------
        Tool("move_drawing_view",
            "Move a drawing view to a new center (normalized [0..1], origin bottom-left).",
            ToolCategory.View, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["PositionView"],
            body: (context, request) => DrawingViewEditOps.MoveView(
                context.SwApp, context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM)),

        // ---- set_drawing_view_scale ------------------------------------
        Tool("set_drawing_view_scale",
            "Set a drawing view's scale.",
            ToolCategory.View, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["ScaleView"],
            budgetMs: 180000,
            body: (context, request) => DrawingViewEditOps.ScaleView(
                context.SwApp, context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM, context.Conventions.ViewScaleLabels)),

        // why: changing a VIEW's scale deliberately leaves the sheet scale
        //      alone (SCL-1), so the title-block scale and the annotation
        //      scale fraction drift out of step with the views. This is the
        //      one place that resets the SHEET scale.
        Tool("set_sheet_scale",
            "Set the SHEET scale (drives the title block's SCALE field). Use after rescaling the main " +
            "view group so the title block stays honest.",
            ToolCategory.Sheet, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["SetSheetScale"],
            budgetMs: 180000,
            body: (context, request) => DrawingViewEditOps.SetSheetScale(
                context.SwApp, context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM, context.Conventions.ViewScaleLabels)),

        // ---- move_drawing_note -----------------------------------------
        Tool("move_drawing_note",
            "Move a note's anchor (text renders downward from it).",
            ToolCategory.Annotation, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["MoveExistingNote", "NoteHandle"],
            body: (context, request) => DrawingAnnotationEditOps.MoveNote(
                context.Doc, context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // ---- edit_drawing_note_text ------------------------------------
        Tool("edit_drawing_note_text",
            "Replace a note's text.",
            ToolCategory.Annotation, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["NoteHandle"],
            hops: ToolHops.QaUser | ToolHops.Edit,
            body: (context, request) => DrawingAnnotationEditOps.EditNoteText(
                context.Doc, context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // ---- delete_drawing_annotation ---------------------------------
        Tool("delete_drawing_annotation",
            "Delete a note (undo_drawing_edit restores it).",
            ToolCategory.Annotation, EditToolKind.Layout, ToolUndo.SnapshotOnly,
            wrappers: ["DeleteAnnotation"],
            hops: ToolHops.QaUser | ToolHops.Edit,
            body: (context, request) => DrawingAnnotationEditOps.DeleteNote(
                context.Doc, context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // why: without dimension_id the op silently no-opped (changed:false,
        //      success:true) while trace-ux reported
        //      manual_dimension_edit_required — tool input and contract
        //      output were asymmetric. Fail loudly on an unknown id instead.
        // ---- move_drawing_dimension ------------------------------------
        Tool("move_drawing_dimension",
            "Move a dimension's text anchor (normalized [x, y]). Use for dimension_overlaps_dimension / " +
            "dimension_overlaps_other_view issues — keep the text near its owner view, off other views' geometry.",
            ToolCategory.Dimension, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            wrappers: ["DimensionDisplayData"],
            body: (context, request) => DrawingAnnotationEditOps.MoveDimension(
                context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // why: delete_drawing_annotation targets notes only (its schema is
        //      note-scoped); redundant copies are DIMENSIONS, and removing one
        //      is the correct resolution for duplicate_dimension — the model
        //      dimension itself is untouched, so the part stays correct even if
        //      the drawing's complement is wrong.
        // ---- delete_drawing_dimension ----------------------------------
        Tool("delete_drawing_dimension",
            "Delete a REDUNDANT display dimension (the model dimension is untouched; undo_drawing_edit " +
            "restores it). Use when the same feature is dimensioned twice across views — keep the " +
            "section/primary-view copy.",
            ToolCategory.Dimension, EditToolKind.Layout, ToolUndo.SnapshotOnly,
            body: (context, request) => DrawingAnnotationEditOps.DeleteDimension(
                context.Doc, context.Drawing, request)),

        // why: the "recreate the section view" guidance was
        //      unbacked — EditToolKind.CreateSection was declared but unwired
        //      and there was no delete tool, so the
        //      agent's only possible response to unanchored artifacts was
        //      manual section-artifact drags. This is the deterministic fix:
        //      DetachedSectionRepair now returns a concrete request and this
        //      executes it, reporting the new view's projection facts so a
        //      still-wrong section is debuggable in one result.
        // ---- recreate_section_view -------------------------------------
        Tool("recreate_section_view",
            "Deterministic repair for section_artifacts_detached: deletes the section view whose cut " +
            "line/label stopped tracking its views and re-cuts it on the parent's CURRENT geometry " +
            "(label, position and scale preserved). Use INSTEAD of manually moving section artifacts.",
            ToolCategory.View, EditToolKind.Layout, ToolUndo.SnapshotOnly,
            wrappers: ["CreateSectionView", "SectionLineDelete"],
            hops: ToolHops.QaUser | ToolHops.Edit, budgetMs: 60000,
            body: (context, request) => DrawingViewEditOps.RecreateSection(
                context.SwApp, context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM)),

        // why: lane spacing was bypassed wholesale after any view rescale —
        //      each stacked dimension needs a separate far-away move, which
        //      cost a full golden run (10 min, 56k tokens, oscillating moves)
        //      to discover. This is the stacker applied to ONE view: text
        //      already outside the outline is left alone; inside texts go to
        //      the nearest outside lane, re-centred on their leaders.
        // ---- arrange_view_annotations ----------------------------------
        Tool("arrange_view_annotations",
            "Deterministic lane spacing for ONE view's dimensions: assigns each text to its nearest view " +
            "side, staggers them into lanes just outside the outline (wide, not far) and clamps far-flung " +
            "leaders. PREFER this single call over manual move_drawing_dimension nudges after any view " +
            "rescale/move; clean views are left untouched.",
            ToolCategory.Layout, EditToolKind.Layout, ToolUndo.SnapshotOnly,
            wrappers: ["DimensionDisplayData"],
            body: (context, request) => DrawingAnnotationEditOps.ArrangeAnnotations(
                context.Drawing, request, context.SheetWidthM, context.SheetHeightM, context.KeepOuts)),

        // why: every move headline ended in a dead-end sentence — read rules,
        //      then rebuild the whole sheet — because deletes had no undo, so
        //      a burned run produced a report, never a fix (baseline-25 arm D:
        //      $3.14/15 findings for a drawing ending the run worse). The
        //      ledger records EVERY mutating edit, remembers the last deletes,
        //      and restores the most recent undoable edit while the document
        //      is still the one that edit produced. Snapshot-only edits
        //      (scale, rename, duplicate, relocate, layout) reverse by
        //      snapshot instead.
        // ---- undo_drawing_edit -----------------------------------------
        Tool("undo_drawing_edit",
            "Undo your own last delete on this drawing. Refused after any other edit, or once the drawing " +
            "changed since.",
            ToolCategory.History, EditToolKind.Layout, ToolUndo.SnapshotOnly,
            wrappers: ["UndoEdit"], budgetMs: 180000,
            body: (context, _) => context.UndoLedger.Undo(context.DrawingPath, context.Doc, context.Drawing)),

        // why: deleting a view used to take the whole sheet down — SolidWorks'
        //      IDrawingDoc::Undo deletes pages rather than undoing inside them,
        //      so rolling back one bad deletion meant losing every good one on
        //      the sheet (the fidelity sweep destroyed three views that way
        //      twice). A named whole-view delete lets an agent remove ONE bad
        //      copy and leave the rest.
        // ---- delete_drawing_view ---------------------------------------
        Tool("delete_drawing_view",
            "Delete a WHOLE drawing view. Deleting a parent CASCADES to its dependent section/detail " +
            "children — the result lists every view that disappeared. Deleting a section view also removes " +
            "its cut line on the parent. undo_drawing_edit restores the delete.",
            ToolCategory.View, EditToolKind.Mutation, ToolUndo.SnapshotOnly,
            budgetMs: 20000,
            body: (context, request) => DrawingViewEditOps.DeleteView(
                context.Doc, context.Drawing, request)),

        // why: SolidWorks views can only be placed in stock layouts (Core
        //      census 0c133ec3 — .NET cannot author view orientation), so the
        //      first agentic run had to SYNTHESISE missing orientations with
        //      section views even when they existed in the part
        //      (baseline-25 arm D, F9 x2). The toolbox tool exists in the
        //      SolidWorks Task Pane — add it like one: an orientation name, a
        //      position and a scale in, the new view out.
        // ---- add_drawing_view ------------------------------------------
        Tool("add_drawing_view",
            "Add a view to the drawing. A named orientation needs only center. projected, section and " +
            "auxiliary each need parentViewName; auxiliary also needs foldAngleDegrees. Section and " +
            "auxiliary labels are assigned automatically. For a detail view use add_detail_view.",
            ToolCategory.View, EditToolKind.Mutation, ToolUndo.DeleteCreated,
            wrappers: ["CreateNamedModelView", "CreateSectionView"],
            budgetMs: 60000,
            body: (context, request) => DrawingViewEditOps.AddView(
                context.SwApp, context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM, context.Conventions.ViewScaleLabels)),

        // why: a section view named 'X' (not the 'X-X' pattern) leaves
        //      the cut-line LABEL on the parent untouched — the section
        //      un-anchors and the label reads wrong.
        // ---- rename_drawing_view ---------------------------------------
        Tool("rename_drawing_view",
            "Rename a drawing view. Renaming a section view away from its 'X-X' pattern does not rename " +
            "the cut-line label on the parent.",
            ToolCategory.View, EditToolKind.Mutation, ToolUndo.RestoreBeforeState,
            body: (context, request) => DrawingViewEditOps.RenameView(
                context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // why: dimension placement used to mean MANUAL per-dimension layout
        //      moves; importing the model's marked-for-drawing dimensions is
        //      the forward path (DIMENSIONING_POLICY — dimensions belong on
        //      the drawing as imported, then laid out, not authored one by
        //      one). Cross-view duplicates are skipped so the import cannot
        //      re-create the DUP-1 class it is supposed to fix.
        // ---- add_drawing_dimension -------------------------------------
        Tool("add_drawing_dimension",
            "Import the model's marked-for-drawing dimensions into ONE view (duplicates across views " +
            "eliminated) and lane-space the result. Zero imports is a valid outcome when the model has " +
            "no marked dimensions for that orientation.",
            ToolCategory.Dimension, EditToolKind.Mutation, ToolUndo.DeleteCreated,
            wrappers: ["ImportModelAnnotations"],
            budgetMs: 60000,
            body: (context, request) => DrawingAnnotationEditOps.AddDimensions(
                context.Doc, context.Drawing, request,
                context.SheetWidthM, context.SheetHeightM, context.KeepOuts)),

        // why: both cells handed over by the sheet were authored in one
        //      inch-based title block and mean other things in a millimetre
        //      one — so the date is due and a drawing
        //      number is assigned, neither being anything the agent should
        //      guess. These write ONE named field each and SAY whether the
        //      sheet's format displays it, because a template with no note
        //      linked to the field stores it while showing nothing.
        // ---- update_title_block_field ----------------------------------
        Tool("update_title_block_field",
            "Write ONE named title-block field as a drawing-document property. The result says whether " +
            "the sheet format actually displays it — some templates have no note linked to the field.",
            ToolCategory.Annotation, EditToolKind.Mutation, ToolUndo.RestoreBeforeState,
            budgetMs: 60000,
            body: (context, request) => DrawingAnnotationEditOps.UpdateTitleBlockField(
                context.Doc, context.Drawing, request)),

        // why: revision block and revision table were still explicit
        //      non-goals at release 8 — a rev change was one remembered write
        //      away from being unexpressible. The wrapper TEXT-SETS (it does
        //      not own revision codes/date re-derivation behind a verb); the
        //      block is located by the $REVISION global it links to, never by
        //      screen position.
        // ---- update_drawing_revision -----------------------------------
        Tool("update_drawing_revision",
            "Record one drawing revision transaction: add a revision-table row and update the visible " +
            "title-block revision.",
            ToolCategory.Annotation, EditToolKind.Mutation, ToolUndo.SnapshotOnly,
            wrappers: ["RevisionTableAddRow"],
            budgetMs: 120000,
            body: (context, request) => DrawingAnnotationEditOps.UpdateDrawingRevision(
                context.SwApp, context.Doc, context.Drawing, request, context.Conventions)),

        // ---- add_revision_table ----------------------------------------
        Tool("add_revision_table",
            "Give the sheet the revision table its standard carries, with the columns of the configured " +
            "revision template and no revision rows. Refuses when the sheet already has one; use " +
            "update_drawing_revision to record an actual revision.",
            ToolCategory.Annotation, EditToolKind.Mutation, ToolUndo.SnapshotOnly,
            wrappers: ["RevisionTableAddRow"],
            budgetMs: 120000,
            body: (context, request) => DrawingAnnotationEditOps.AddRevisionTable(
                context.SwApp, context.Doc, context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // ---- add_drawing_note ------------------------------------------
        Tool("add_drawing_note",
            "Add a NEW note to the sheet at a normalized position. Use for general notes, flag notes and " +
            "shop instructions the drawing does not carry yet.",
            ToolCategory.Annotation, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            wrappers: ["InsertNote"],
            body: (context, request) => DrawingAnnotationInsertOps.AddNote(
                context.Doc, context.Drawing, request.Text, SheetPoint(context, request), request.ViewName)),

        // ---- add_hole_callout ------------------------------------------
        Tool("add_hole_callout",
            "Add a hole callout to the circular edges of ONE view. The callout text comes from the model's " +
            "hole feature, so it stays true to the part.",
            ToolCategory.Dimension, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            body: AddHoleCallout),

        // ---- add_geometric_tolerance -----------------------------------
        Tool("add_geometric_tolerance",
            "Add a GD&T feature control frame: one control characteristic, one tolerance zone, and the " +
            "datums that characteristic references.",
            ToolCategory.Geometry, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            body: AddGeometricTolerance),

        // ---- add_datum_tag ---------------------------------------------
        Tool("add_datum_tag",
            "Add a datum feature symbol (A, B, C ...) in one view. The tag attaches to an edge of that view.",
            ToolCategory.Geometry, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            body: AddDatumTag),

        // ---- add_surface_finish ----------------------------------------
        Tool("add_surface_finish",
            "Add a surface finish symbol with a roughness value.",
            ToolCategory.Geometry, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            body: AddSurfaceFinish),

        // why: --show-center existed in release 8, so 31 hole callouts shipped
        //      without centrelines and every hole read as off-centre. This is
        //      the same beat on request rather than assumed for every callout.
        // ---- add_center_geometry ---------------------------------------
        Tool("add_center_geometry",
            "Add centre marks (default) or centrelines to one view's circular geometry. The result " +
            "states how many were actually added.",
            ToolCategory.Annotation, EditToolKind.Annotation, ToolUndo.DeleteCreated,
            body: AddCenterGeometry),

        // ---- set_dimension_tolerance -----------------------------------
        Tool("set_dimension_tolerance",
            "Set a dimension's tolerance and precision. Limits are in MILLIMETRES and signed as they should read.",
            ToolCategory.Dimension, EditToolKind.Annotation, ToolUndo.RestoreBeforeState,
            body: SetDimensionTolerance),

        // why: prefix/suffix are the only place 4X/TYP/THRU/diameter markers
        //      can live — they are how a dimension says it is repeated or that
        //      it is a diameter. Without them the agent could flag a
        //      unilateral tolerance it then had no way to express on the
        //      dimension (baseline-08 did exactly that).
        // ---- set_dimension_text ----------------------------------------
        Tool("set_dimension_text",
            "Set a dimension's prefix, suffix or callout lines — this is how 4X, TYP, REF, THRU and " +
            "diameter symbols get onto a dimension — or clear parts it already carries.",
            ToolCategory.Dimension, EditToolKind.Annotation, ToolUndo.RestoreBeforeState,
            body: SetDimensionText),

        // ---- set_view_display_mode -------------------------------------
        Tool("set_view_display_mode",
            "Set a view's display mode and/or its tangent-edge treatment.",
            ToolCategory.View, EditToolKind.Annotation, ToolUndo.RestoreBeforeState,
            budgetMs: 60000,
            body: (context, request) => WithView(context.Drawing, request,
                (view, name) => DrawingViewPresentationOps.SetPresentation(
                    view, name, request.DisplayMode, request.TangentEdges))),

        // ---- activate_drawing_sheet ------------------------------------
        Tool("activate_drawing_sheet",
            "Make another sheet of this drawing the active sheet. Every edit and every inspection addresses " +
            "the ACTIVE sheet only, so switch first when the user names a sheet that is not the one in the " +
            "snapshot. The next inspection shows the newly active sheet.",
            ToolCategory.Sheet, EditToolKind.Mutation, ToolUndo.RestoreBeforeState,
            budgetMs: 180000,
            body: (context, request) => DrawingSheetEditOps.Activate(context.Drawing, request)),

        // why: a second sheet was reachable on no path at all — the agent could
        //      NAME one and then fail (trace-ux-04 member 1), and a detail view
        //      or a notes sheet had nowhere to go. SolidWorks creates the sheet
        //      with the active one's size, scale, format and custom properties,
        //      which is exactly what a fresh sheet should inherit.
        // ---- add_drawing_sheet -----------------------------------------
        Tool("add_drawing_sheet",
            "Add a new, empty sheet with the active sheet's size, scale and format, and make it active. " +
            "Views are added to it afterwards with add_drawing_view.",
            ToolCategory.Sheet, EditToolKind.Mutation, ToolUndo.SnapshotOnly,
            wrappers: ["CreateAdditionalSheet"], budgetMs: 20000,
            body: (context, request) => DrawingSheetEditOps.Add(
                context.SwApp, context.Doc, context.Drawing, request)),

        // why: MaxSheets was a silent no-op at run end — the contract counted a
        //      numbering suffix ("Sheet2") as an extra sheet. Renaming is the
        //      right response to that.
        // ---- rename_drawing_sheet --------------------------------------
        Tool("rename_drawing_sheet",
            "Rename a sheet of this drawing.",
            ToolCategory.Sheet, EditToolKind.Mutation, ToolUndo.RestoreBeforeState,
            body: (context, request) => DrawingSheetEditOps.Rename(context.Drawing, request)),

        // why: a wrong cut direction produces a section view that looks
        //      right, measures right and is backwards on the part, and
        //      nothing here could turn one around — the run below asked for
        //      that twice and was told the editor could not do it.
        // ---- flip_section_direction ------------------------------------
        Tool("flip_section_direction",
            "Reverse the cut direction of a SECTION view: the section then looks the other way and its " +
            "arrows on the parent follow.",
            ToolCategory.View, EditToolKind.Mutation, ToolUndo.RestoreBeforeState,
            budgetMs: 60000,
            body: (context, request) => WithView(context.Drawing, request,
                (view, name) => DrawingViewRelationOps.FlipSectionDirection(context.Doc, view, name))),

        // why: which table sits where together with the acceptance-gate
        //      outcome of trace-ux release 8 — "tables belong at the sheet
        //      corners, and three of the four had been moved off" — and a
        //      view printing over a table went uncontrolled because nothing
        //      could pull the table off the view.
        // ---- move_drawing_table ----------------------------------------
        Tool("move_drawing_table",
            "Move a table (BOM, revision block, general or hole table) on the active sheet by giving where " +
            "its bottom-left corner should sit. Releases a sheet-format anchor if the table has one. If the " +
            "table then prints over a view, the result names the view; it is never moved elsewhere.",
            ToolCategory.Table, EditToolKind.Layout, ToolUndo.RestoreBeforeState,
            hops: ToolHops.QaUser | ToolHops.Edit, budgetMs: 120000,
            body: (context, request) => DrawingTableEditOps.Move(
                context.Drawing, request, context.SheetWidthM, context.SheetHeightM)),

        // why: "the sheet's tables" were implied (SCL-7) but no tool could
        //      remove one, so a table that could not be repositioned was a
        //      table the agent could not fix. The BOM snapshot makes the
        //      destructive part undoable.
        // ---- delete_drawing_table --------------------------------------
        Tool("delete_drawing_table",
            "Delete a table (BOM, revision block, general or hole table) from the active sheet. Deleting a " +
            "BOM leaves any balloons pointing at nothing — the result says so. undo_drawing_edit restores " +
            "the delete.",
            ToolCategory.Table, EditToolKind.Mutation, ToolUndo.SnapshotOnly,
            budgetMs: 120000,
            body: (context, request) => DrawingTableEditOps.Delete(
                context.Doc, context.Drawing, request, context.UndoLedger.RemovedBoms, context.DrawingPath)),

        // why: the sheet went to a shop at release 8 with no deliverable at
        //      all, and then only by scraping drawing.slddrw with `cat`.
        //      SheetToSheet parameters are reviewed SolidWorks API usage; the
        //      drawing itself is left untouched.
        // ---- export_drawing --------------------------------------------
        Tool("export_drawing",
            "Write the drawing out as PDF, DXF or DWG next to the .SLDDRW with the same file name. The " +
            "drawing itself is not changed. The result names the file written.",
            ToolCategory.Sheet, EditToolKind.Mutation, ToolUndo.NotApplicable,
            budgetMs: 180000,
            body: (context, request) => Export(context.SwApp, context.DrawingPath, request,
                context.UndoLedger.ReplaceQuestions)),

        // ---- set_dimension_precision -----------------------------------
        Tool("set_dimension_precision",
            "Set how many decimal places a dimension displays, leaving its tolerance and text alone. " +
            "Not for hole callouts.",
            ToolCategory.Dimension, EditToolKind.Annotation, ToolUndo.RestoreBeforeState,
            body: (context, request) => WithDimension(context.Drawing, request,
                (display, label) => DrawingDimensionEditOps.SetPrecision(context.Doc, display, label, request.Precision ?? 0)))
    ];

    /// <summary>
    /// A point in the request, normalized, converted to SHEET METRES.
    /// </summary>
    private static double[] SheetPoint(ToolContext context, DrawingEditRequest request)
    {
        // Position takes priority. Center is the fallback, so tools whose schema says center still
        // resolve a point.
        var position = request.Position ?? request.Center;
        // Anything shorter than two numbers means no placement was given, which is different from
        // placing at the origin. Callers must treat null as "unplaced".
        if (position is null || position.Length < 2)
        {
            return null;
        }
        // For example, [0.5, 0.5] on a 0.42 x 0.297 m sheet becomes [0.21, 0.1485] m, assuming the
        // origin is bottom-left as move_drawing_view declares.
        var (x, y) = SheetGeometry.ToSheetMetres(position, context.SheetWidthM,
            context.SheetHeightM);
        return [x, y];
    }

    /// <summary>
    /// add_hole_callout's body. It could not stand as a lambda: its ENTRY CHECKS
    /// only look at the view, so a request that says nothing about where the
    /// callout goes on the sheet was told SheetPoint's null back, handed it to
    /// InsertHoleCallout, and wrote STANDARD CALLOUT HERE at 220 mm on an A3
    /// sheet — in a completed run's sheet, and an undo in the ledger. Refusal is
    /// the whole point: an unplaced callout is not a failed placement, it is not
    /// a placement at all.
    /// </summary>
    private static DrawingEditResult AddHoleCallout(ToolContext context,
        DrawingEditRequest request)
    {
        return WithView(context.Drawing, request, (view, name) =>
        {
            // The target is resolved before any insert, because WithView checks only the view and
            // cannot see whether the request says where the callout goes.
            var target = HoleCalloutTarget.Resolve(context, view, name, request);
            // A refusal leaves the sheet unchanged. No callout is inserted, so no undo entry is
            // created for it.
            if (target.Refusal is not null)
            {
                return DrawingEditResult.Refuse(target.Refusal);
            }
            // SheetPoint may still be null here. This call is reached only after Resolve raised no
            // refusal, so any request with no placement has already been turned away above.
            // Confirm then adds the view name to the insert's outcome.
            return target.Confirm(DrawingAnnotationInsertOps.AddHoleCallout(
                context.Doc, context.Drawing, name, SheetPoint(context, request),
                _ => target.Select(view)), name);
        });
    }

    /// <summary>add_geometric_tolerance's body.</summary>
    private static DrawingEditResult AddGeometricTolerance(ToolContext context,
        DrawingEditRequest request) => DrawingAnnotationInsertOps.AddGeometricTolerance(
            context.Doc, context.Drawing, request.ViewName, SheetPoint(context, request),
            request.Symbol, request.ToleranceValue, request.Datums,
            request.DiameterZone ?? false, request.MaterialCondition, attachToFeature: null);

    /// <summary>
    /// add_datum_tag's body.
    ///
    /// A datum names a FEATURE, and the symbol lands on one of that view's edges.
    /// With its position sent, the edge it sits on is chosen and reported; a
    /// request whose position names no edge is refused.
    /// </summary>
    private static DrawingEditResult AddDatumTag(ToolContext context,
        DrawingEditRequest request)
    {
        return WithView(context.Drawing, request, (view, name) =>
        {
            var edges = ViewCircularEdgeSelector.DatumEdges(view);
            var point = SheetPoint(context, request);
            // A null point, meaning no position or center was sent, finds no edge here, so a tag
            // is never placed on a guessed edge.
            var edge = ViewCircularEdgeSelector.DatumEdgeNamedBy(edges, point);
            if (edge is null)
            {
                // The refusal lists what would work: other views that can carry a datum when this
                // one has no candidate edges, or each edge's position to send back.
                return DrawingEditResult.Refuse(UnnamedDatumEdge(context, view, name, edges));
            }
            var result = DrawingAnnotationInsertOps.AddDatumTag(context.Doc, context.Drawing,
                name, point, request.Label,
                _ => ViewCircularEdgeSelector.SelectDatumEdge(view, edge,
                    append: false));
            // The edge side is reported only after a successful insert, so a failed result never
            // names an edge that carries nothing.
            if (result.Success)
            {
                result.Warnings.Add(
                    $"add_datum_tag: the symbol names the {edge.Side} edge of '{name}'");
            }
            return result;
        });
    }

    /// <summary>
    /// Why a datum placement named no edge, and what would.
    ///
    /// When the view shows none it says plainly that nothing can be labelled
    /// there — without this, release 12's bad datum run was observed making 10
    /// attempts at one view with different sheet points, nine of them refused
    /// identically, for ten budget units that never could have succeeded.
    /// </summary>
    private static string UnnamedDatumEdge(ToolContext context, IView view, string viewName,
        IReadOnlyList<ViewDatumEdge> edges)
    {
        // This covers a view with no candidate edges at all. Sending another position to the same
        // view cannot succeed, so the message points to other views or to adding a view.
        if (edges.Count == 0)
        {
            var carriers = ViewCircularEdgeSelector.ViewNamesWithDatumEdges(context.Drawing, viewName);
            return $"add_datum_tag: '{viewName}' {ViewCircularEdgeSelector.DatumEdgeBlocker(view)} — " +
                (carriers.Count == 0
                    ? "no view on this sheet can carry a datum either; add a front, top or right view first"
                    : $"these view(s) can carry one: {string.Join(", ", carriers)}");
        }
        // When edges exist, each is listed with a normalized position the agent can send back
        // as-is, so the next request names exactly one edge.
        return $"add_datum_tag: nothing in this request names the edge in '{viewName}' the datum sits on, " +
            "and a symbol on the wrong face states the wrong tolerance — send position on the edge you mean: " +
            string.Join(", ", edges.Select(edge => OnEdge(context, edge)));
    }

    /// <summary>`right [0.29, 0.78]`, with the view's own token first.</summary>
    private static string OnEdge(ToolContext context, ViewDatumEdge edge)
    {
        // The symbol point is in sheet metres. It is converted back to the request's normalized
        // [0..1] frame so that the echoed position round-trips through SheetPoint.
        var normalized = SheetGeometry.ToNormalized(
            edge.SheetSymbolPoint[0], edge.SheetSymbolPoint[1],
            context.SheetWidthM, context.SheetHeightM);
        // This produces a line such as "right [0.29, 0.78]". Fraction keeps at most three
        // decimals.
        return $"{edge.Side} [{Fraction(normalized[0])}, {Fraction(normalized[1])}]";
    }

    /// <summary>
    /// The invariant culture keeps a '.' as the decimal separator. A comma-decimal locale would
    /// otherwise print 0,29 and break the [x, y] form the agent copies.
    /// </summary>
    private static string Fraction(double value) => value.ToString("0.###",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>add_surface_finish's body.</summary>
    private static DrawingEditResult AddSurfaceFinish(ToolContext context,
        DrawingEditRequest request) => DrawingAnnotationInsertOps.AddSurfaceFinish(
        context.Doc, context.Drawing, request.ViewName, SheetPoint(context, request),
        request.Roughness);

    /// <summary>
    /// Resolve <c>viewName</c> on the sheet, or refuse naming the view that was
    /// not there. The lookup that used to live in a seven-uses ambient helper.
    /// </summary>
    private static DrawingEditResult WithView(IDrawingDoc drawing, DrawingEditRequest request,
        Func<IView, string, DrawingEditResult> act)
    {
        // A blank or whitespace name is refused before any lookup, so the sheet is never searched
        // for an empty name.
        if (string.IsNullOrWhiteSpace(request.ViewName))
        {
            return DrawingEditResult.Refuse($"{request.Tool}: no viewName was given");
        }
        var view = DrawingDocumentProbe.FindView(drawing, request.ViewName);
        // A name that was given but not found is a failure, while a missing name is a refusal. The
        // result separates a request that cannot be acted on from a lookup that came up empty.
        return view is null
            ? DrawingEditResult.Fail($"{request.Tool}: no view named '{request.ViewName}' on this sheet")
            : act(view, request.ViewName);
    }

    /// <summary>
    /// add_center_geometry's body: says how many marks were added, and when
    /// none were, whether the view has nothing to mark or the insert failed.
    /// </summary>
    private static DrawingEditResult AddCenterGeometry(ToolContext context,
        DrawingEditRequest request)
    {
        return WithView(context.Drawing, request, (view, name) =>
        {
            var warnings = new List<string>();
            // This is a strict either/or: an absent value means centre marks, and false means
            // centrelines only. A single call never adds both.
            var marks = request.CenterMarks ?? true;
            var result = CenterGeometryWriter.Apply(context.Doc, context.Drawing,
                view, name, warnings,
                insertCenterMarks: marks, insertCenterLines: !marks);
            // Only the requested kind is counted, so a stray item of the other kind cannot make a
            // zero look like success.
            var added = marks ? result.CenterMarksAdded : result.CenterLinesAdded;
            var kind = marks ? "centre mark" : "centreline";
            // A zero count is marked as rejected and not simply as a failure. The message then
            // separates a view with nothing to mark from one where SolidWorks marked none of the
            // circles it shows.
            if (added == 0)
            {
                var circles = ViewCircularEdgeSelector.CircularEdgeCount(view);
                var siblings = ViewCircularEdgeSelector.ViewNamesShowingCircles(context.Drawing, name);
                // Changed is false, so this outcome claims no edit to the drawing.
                return new DrawingEditResult
                {
                    Success = false, Rejected = true, Changed = false, Warnings = warnings,
                    Message = $"add_center_geometry: no {kind} was added to '{name}' — " + (circles == 0
                        ? $"that view shows no circular edge, so there is nothing to mark. " +
                          (siblings.Count == 0 ? "No view on this sheet shows one either; add a view that looks down the hole axes." :
                          $"These view(s) do: {string.Join(", ", siblings)}.")
                        : $"that view shows {circles} circular edge(s) and SolidWorks still marked none of " +
                          "them, so the geometry is there and the insert is what failed.")
                };
            }
            return new DrawingEditResult { Success = true, Message = $"added {added} {kind}(s) to '{name}'", Warnings = warnings };
        });
    }

    /// <summary>set_dimension_tolerance's body.</summary>
    private static DrawingEditResult SetDimensionTolerance(ToolContext context,
        DrawingEditRequest request) => WithDimension(context.Drawing, request,
        (display, label) => DrawingDimensionEditOps.SetTolerance(context.Doc, display, label,
            request.ToleranceKind ?? "none", request.ToleranceMinMm, request.ToleranceMaxMm, request.Precision));

    /// <summary>set_dimension_text's body.</summary>
    private static DrawingEditResult SetDimensionText(ToolContext context,
        DrawingEditRequest request) => WithDimension(context.Drawing, request,
        (display, label) => DrawingDimensionEditOps.SetText(context.Doc, display, label,
            request.Prefix, request.Suffix, request.CalloutAbove, request.CalloutBelow, request.Clear));

    /// <summary>
    /// Export the drawing itself to PDF, DXF or DWG.
    ///
    /// A shop needs a file, and release 8 left the sheet out with none at all.
    /// An existing target is never silently overwritten: it is REFUSED with
    /// RC-EXPORT-EXISTS until overwrite is given and the user has been asked,
    /// and even then the replacement is reported by name rather than done in
    /// silence.
    /// </summary>
    // why: a drawing needed a deliverable that did not exist — exports the sheet itself to PDF/DXF/DWG; an existing file is never overwritten without being named in the answer, so a report can never overwrite deliverable data
    internal static DrawingEditResult Export(ISldWorks swApp, string drawingPath,
        DrawingEditRequest request, ReplaceQuestions questions)
    {
        // Formats are reduced to one canonical spelling first, so the extension and the name shown
        // in messages come from one value whatever the request's case or alias.
        var format = DrawingExportFormats.Canonical(request.Format);
        // The target sits beside the drawing under the same name, with only the extension changed.
        // For example, C:\parts\bracket.slddrw exported as pdf becomes C:\parts\bracket.pdf. Two
        // exports to the same format therefore always collide.
        var target = Path.ChangeExtension(drawingPath, "." + format);
        if (File.Exists(target))
        {
            // An existing file is replaced only when both conditions hold: the request sets
            // overwrite to exactly true, and the user has answered for this exact target. A
            // request with overwrite=true whose question was never answered is still refused. If
            // overwrite is null or false, the file is refused even after an answer.
            if (request.Overwrite != true || !questions.Answered(target))
            {
                // The question is recorded before refusing, so a later call for the same target
                // can find it answered. It is asked again on every refused attempt.
                questions.Ask(target);
                // Nothing is written on this path. The refusal tells the agent to stop and ask
                // rather than retry, and the code then points it to a second call with
                // overwrite=true.
                return DrawingEditResult.Refuse(
                    $"RC-EXPORT-EXISTS: '{Path.GetFileName(target)}' already exists " +
                    $"(last written {File.GetLastWriteTime(target):yyyy-MM-dd HH:mm}) and nothing was " +
                    "written. Ask the user whether to replace it and stop; only when they answer yes, " +
                    "export again with overwrite=true.");
            }
        }
        // The old timestamp is read after the consent check and before the write, while it still
        // describes the file being replaced. Once DrawingWriter.Export runs, it would describe the
        // new file. It is null when no file existed, so the "replaced" warning appears only for a
        // real replacement.
        var before = File.Exists(target) ? (DateTime?)File.GetLastWriteTime(target) : null;
        var saved = DrawingWriter.Export(swApp, drawingPath, target);
        // On a failed save nothing is reported as replaced, even if a target existed before. The
        // result carries only the writer's reason.
        if (!saved.Saved)
        {
            return DrawingEditResult.Fail($"export_drawing: '{Path.GetFileName(target)}' was not written — {saved.Reason}");
        }
        var warnings = new List<string>();
        if (before is { } modified)
        {
            warnings.Add($"replaced the existing '{Path.GetFileName(target)}' (last written {modified:yyyy-MM-dd HH:mm})");
        }
        // A successful save can still carry a SolidWorks warning code. It is passed on as a
        // warning and not as a failure, because the file was written.
        if (saved.Warnings != 0)
        {
            warnings.Add($"SolidWorks reported warning code {saved.Warnings} while writing the {format.ToUpperInvariant()}");
        }
        return new DrawingEditResult
        {
            Success = true,
            Message = $"exported the drawing as {format.ToUpperInvariant()} to '{target}' — the drawing itself is unchanged",
            Warnings = warnings
        };
    }

    /// <summary>Resolve a dimension id on the sheet, or refuse after citing the probe's reason.</summary>
    private static DrawingEditResult WithDimension(IDrawingDoc drawing, DrawingEditRequest request,
        Func<IDisplayDimension, string, DrawingEditResult> act)
    {
        // The id is required even though the full name and owner view are also passed to the
        // probe. Those only help resolve a given id.
        if (string.IsNullOrWhiteSpace(request.DimensionId))
        {
            return DrawingEditResult.Refuse($"{request.Tool}: no dimensionId was given");
        }
        var lookup = DrawingDocumentProbe.ResolveDimension(drawing, request.DimensionId,
            request.DimensionFullName, request.DimensionOwnerView);
        // The probe's own error is preferred because it says why the id did not resolve. The
        // generic text is used only when the probe gives none.
        return lookup.Dimension is null
            ? DrawingEditResult.Fail(lookup.Error ?? $"{request.Tool}: no dimension with id '{request.DimensionId}'")
            : act(lookup.Dimension, request.DimensionId);
    }

    /// <summary>
    /// Declares a catalogue entry: the tool's spec — with its request arguments,
    /// schema, write contract, wrappers, budget and undo behaviour — together
    /// with its edit body.
    /// </summary>
    // why: a tool without metadata is invisible to everything the catalogue drives — the declared request schema and write contract were typed and built but attached to nowhere, so an agent's requests never reached the executor and a contract change never moved the executed runs
    private static LegacyEditTool Tool(string name, string description,
        ToolCategory category, EditToolKind kind, ToolUndo undo,
        Func<ToolContext, DrawingEditRequest, DrawingEditResult> body,
        string[] wrappers = null, ToolHops? hops = null, int budgetMs = 20000) =>
        new(new ToolSpec(name, description, category, kind, hops ?? HopsOf(kind),
                DrawingEditToolArguments.For(name), DrawingToolSchemas.For(name),
                DrawingOpContracts.For(name), wrappers ?? [],
                budgetMs, undo),
            body);

    /// <summary>
    /// The hops a kind is checked on when an entry declares none: a Layout edit
    /// also gets an automatic measurement every hop, because it can return
    /// success=true while overlaps remain on the drawing; every other kind is
    /// checked on the user and edit hops only.
    /// </summary>
    private static ToolHops HopsOf(EditToolKind kind) => kind is EditToolKind.Layout
        ? ToolHops.QaAuto | ToolHops.QaUser | ToolHops.Edit
        : ToolHops.QaUser | ToolHops.Edit;
}
