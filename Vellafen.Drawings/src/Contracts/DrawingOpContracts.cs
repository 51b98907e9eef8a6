/*
 * Builds, once per process, a lookup from each drawing tool's name to its op contract, and For
 * answers with that contract or an InvalidOperationException. A null name fails the same way,
 * because it is tested before the dictionary is asked. Every row is made by Row, which fills the
 * op id, the use-when text and the allowed authors, leaves two fields empty, and gives every tool
 * the same unobservable delta with the ReportsItself reason. A row given a target kind also gets
 * an OpTarget whose argument name TargetArgument derives from that kind; other rows get a null
 * Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The op contract of every drawing tool, keyed by the tool's declared name
/// (<see cref="DrawingEditToolNames"/>): the op id the tool is known by in a statement, who may
/// author it, and the element an op acts on when it acts on one that already stands.
/// </summary>
public static class DrawingOpContracts
{
    /// <summary>Why a tool's effect is taken from its own report rather than the group's read-back.</summary>
    private const string ReportsItself = "the tool reads back what it did itself, in its receipt";

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, and ToDictionary throws if two rows share
    /// a tool name, which would fail the type's initialisation on first use. Eight tools are
    /// Host-only: undo, export, mark reference, new drawing, attach sheet format, set units, replay
    /// style and fill company; all others accept OpAuthors.Any. AddCenterGeometry and ListEntities
    /// pass View like the view edits, so their target rides in viewName.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, OpContract> ByTool = new[]
    {
        Row(DrawingEditToolNames.MoveDrawingView, "view.move", "a view must sit elsewhere on the sheet", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.SetDrawingViewScale, "view.set_scale", "one view must be drawn at another scale", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.SetSheetScale, "sheet.set_scale", "the sheet's own scale must change", OpAuthors.Any),
        Row(DrawingEditToolNames.MoveDrawingNote, "annot.move", "a note must sit elsewhere", OpAuthors.Any, OpTargetKind.Note),
        Row(DrawingEditToolNames.EditDrawingNoteText, "annot.set_text", "a note must read other words", OpAuthors.Any, OpTargetKind.Note),
        Row(DrawingEditToolNames.DeleteDrawingAnnotation, "annot.delete", "a note or symbol must go", OpAuthors.Any, OpTargetKind.Note),
        Row(DrawingEditToolNames.MoveDrawingDimension, "dim.move", "a dimension must sit elsewhere", OpAuthors.Any, OpTargetKind.Dimension),
        Row(DrawingEditToolNames.DeleteDrawingDimension, "dim.delete", "a dimension must go", OpAuthors.Any, OpTargetKind.Dimension),
        Row(DrawingEditToolNames.RecreateSectionView, "view.recreate_section", "a detached section view must be cut again", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.ArrangeViewAnnotations, "layout.arrange_annotations", "a view's dimensions crowd or cross", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.UndoDrawingEdit, "drawing.undo_edit", "the last edit must be taken back", OpAuthors.Host),
        Row(DrawingEditToolNames.DeleteDrawingView, "view.delete", "a view must go", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddDrawingView, "view.add", "the drawing lacks a standard view", OpAuthors.Any),
        Row(DrawingEditToolNames.RenameDrawingView, "view.rename", "a view must carry another name", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddDrawingDimension, "dim.add", "a size is missing from a view", OpAuthors.Any),
        Row(DrawingEditToolNames.UpdateTitleBlockField, "sheet.set_title_block_field", "a title block field must read another value", OpAuthors.Any),
        Row(DrawingEditToolNames.UpdateDrawingRevision, "doc.set_revision", "the drawing's revision must change", OpAuthors.Any),
        Row(DrawingEditToolNames.AddRevisionTable, "table.add_revision", "the sheet lacks a revision table", OpAuthors.Any),
        Row(DrawingEditToolNames.AddDrawingNote, "annot.add_note", "the sheet lacks a note", OpAuthors.Any),
        Row(DrawingEditToolNames.AddHoleCallout, "annot.add_hole_callout", "a hole is not called out", OpAuthors.Any),
        Row(DrawingEditToolNames.AddGeometricTolerance, "tol.add_geometric_tolerance", "a feature needs a geometric tolerance", OpAuthors.Any),
        Row(DrawingEditToolNames.AddDatumTag, "tol.add_datum_tag", "a datum feature is not tagged", OpAuthors.Any),
        Row(DrawingEditToolNames.AddSurfaceFinish, "annot.add_surface_finish", "a surface needs a finish symbol", OpAuthors.Any),
        Row(DrawingEditToolNames.AddCenterGeometry, "annot.add_center_geometry", "a round feature lacks its centre marks or lines", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.SetDimensionTolerance, "tol.set_dimension_tolerance", "a dimension must carry a tolerance", OpAuthors.Any, OpTargetKind.Dimension),
        Row(DrawingEditToolNames.SetDimensionText, "dim.set_text", "a dimension must carry text around its value", OpAuthors.Any, OpTargetKind.Dimension),
        Row(DrawingEditToolNames.SetViewDisplayMode, "view.set_display_mode", "a view must show hidden lines or shading otherwise", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddBomTable, "table.add_bom", "an assembly drawing lacks its parts list", OpAuthors.Any),
        Row(DrawingEditToolNames.ActivateDrawingSheet, "sheet.activate", "another sheet must be the one worked on", OpAuthors.Any),
        Row(DrawingEditToolNames.AddDrawingSheet, "sheet.add", "the drawing needs another sheet", OpAuthors.Any),
        Row(DrawingEditToolNames.RenameDrawingSheet, "sheet.rename", "a sheet must carry another name", OpAuthors.Any),
        Row(DrawingEditToolNames.FlipSectionDirection, "view.flip_section", "a section looks the wrong way", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.MoveDrawingTable, "table.move", "a table must sit elsewhere", OpAuthors.Any),
        Row(DrawingEditToolNames.DeleteDrawingTable, "table.delete", "a table must go", OpAuthors.Any),
        Row(DrawingEditToolNames.ExportDrawing, "doc.export", "the user asks for a PDF or DXF of the drawing", OpAuthors.Host),
        Row(DrawingEditToolNames.SetDimensionPrecision, "dim.set_precision", "a dimension shows too many or too few decimals", OpAuthors.Any, OpTargetKind.Dimension),
        Row(DrawingEditToolNames.ListEntities, "view.list_entities", "an edge or circle of a view must be named before it is dimensioned", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddLeaderNote, "annot.add_leader_note", "a note must point at an edge", OpAuthors.Any),
        Row(DrawingEditToolNames.AddWeldSymbol, "annot.add_weld_symbol", "a weld is not called out", OpAuthors.Any),
        Row(DrawingEditToolNames.AddItemBalloon, "annot.add_balloon", "a component lacks its item balloon", OpAuthors.Any),
        Row(DrawingEditToolNames.AddGeneralTable, "table.add_general", "the sheet needs a table of the user's own rows", OpAuthors.Any),
        Row(DrawingEditToolNames.AddWeldmentCutListTable, "table.add_cut_list", "a weldment drawing lacks its cut list", OpAuthors.Any),
        Row(DrawingEditToolNames.AddDetailView, "view.add_detail", "a small feature must be shown enlarged", OpAuthors.Any),
        Row(DrawingEditToolNames.CropView, "view.crop", "a view must show only part of itself", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddBrokenOutSection, "view.add_broken_out_section", "what is inside must show without a separate section view", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AlignView, "view.align", "a view must line up with its parent or be released", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.RotateView, "view.rotate", "a view must turn on the sheet", OpAuthors.Any, OpTargetKind.View),
        Row(DrawingEditToolNames.AddLinearDimension, "dim.add_linear", "a distance between named entities is not dimensioned", OpAuthors.Any),
        Row(DrawingEditToolNames.AddRadialDimension, "dim.add_radial", "an arc's radius is not dimensioned", OpAuthors.Any),
        Row(DrawingEditToolNames.AddOrdinateSet, "dim.add_ordinate_set", "many positions along one axis are dimensioned from one origin", OpAuthors.Any),
        Row(DrawingEditToolNames.MarkReference, "drawing.mark_reference", "the drawing is to be kept as a reference", OpAuthors.Host),
        Row(DrawingEditToolNames.NewDrawing, "doc.new", "a new drawing document is started", OpAuthors.Host),
        Row(DrawingEditToolNames.AttachSheetFormat, "sheet.attach_format", "the sheet needs its format and title block", OpAuthors.Host),
        Row(DrawingEditToolNames.SetProjection, "sheet.set_projection", "the sheet's projection angle must change", OpAuthors.Any),
        Row(DrawingEditToolNames.AddDiameterDimension, "dim.add_diameter", "a circle's diameter is not dimensioned", OpAuthors.Any),
        Row(DrawingEditToolNames.AddFlatPatternView, "view.add_flat_pattern", "a sheet metal part lacks its flat pattern", OpAuthors.Any),
        Row(DrawingEditToolNames.SetDocumentUnits, "doc.set_units", "the drawing's units must follow the standard", OpAuthors.Host),
        Row(DrawingEditToolNames.ReplayDocumentStyle, "standard.replay_style", "the drawing's styles must follow a stored one", OpAuthors.Host),
        Row(DrawingEditToolNames.FillSheetFormatCompany, "sheet.fill_company", "the title block lacks the company's name", OpAuthors.Host),
    }.ToDictionary(static row => row.Tool, static row => row.Contract, StringComparer.Ordinal);

    /// <summary>The op contract of the named tool; a tool with no row is a catalogue fault and throws.</summary>
    public static OpContract For(string tool) =>
        tool is not null && ByTool.TryGetValue(tool, out OpContract? contract)
            ? contract
            : throw new InvalidOperationException($"'{tool}' has no op contract row, so no statement can name it");

    /// <summary>
    /// The same two empty strings are passed positionally for every tool. The target is built only
    /// when a kind was given: the pattern unwraps the nullable, so OpTargetKind.Dimension yields
    /// OpTarget(Dimension, "dimensionId"), and any kind without its own branch in TargetArgument
    /// maps to "sheetName".
    /// </summary>
    private static (string Tool, OpContract Contract) Row(
        string tool, string op, string useWhen, OpAuthors authors, OpTargetKind? target = null) =>
        (tool, new OpContract(op, useWhen, "", "", authors, OpDelta.Unobservable(ReportsItself))
        {
            Target = target is { } kind ? new OpTarget(kind, TargetArgument(kind)) : null,
        });

    /// <summary>The argument a target of this kind rides in, in the edit tools' argument names.</summary>
    private static string TargetArgument(OpTargetKind kind) => kind switch
    {
        OpTargetKind.View => "viewName",
        OpTargetKind.Dimension => "dimensionId",
        OpTargetKind.Note => "noteId",
        OpTargetKind.Table => "tableId",
        _ => "sheetName",
    };
}
