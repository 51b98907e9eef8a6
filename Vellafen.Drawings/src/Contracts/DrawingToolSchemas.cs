/*
 * Maps each drawing tool name to the ordered list of arguments it accepts, in a provider-neutral
 * form that each provider converts to its own schema format. Private factory helpers wrap a
 * ToolArgumentSchema around one of the type words "string", "number", "integer", "boolean",
 * "array" or "object". Choice, Choices and Rows also attach an allowed vocabulary or a row shape.
 * Shared description constants keep the same wording for the same argument across tools. The table
 * is built once, when the type is first used, as a case-insensitive dictionary. Callers reach it
 * only through For, which returns the list for a known tool or an empty list for any other name.
 */
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Contracts;

/// <summary>The shape of every tool's arguments, in the neutral form each provider translates to its own schema format.</summary>
public static class DrawingToolSchemas
{
    // These two read the same across most tools, and their wording is load-bearing: the model matches viewName to the actual view name of the drawing in hand, and dimensionId to the id in its snapshot.
    private const string ViewNameSource = "Actual SolidWorks view name from the snapshot's views list, e.g. 'Drawing View1'.";
    /// <summary>
    /// Reason() wraps this text, so nearly every entry ends with it. move_drawing_view is the one
    /// exception: it spells its own "reason" argument with a shorter text. Changing this wording
    /// therefore changes what the model is asked to write for almost every edit, and the text it
    /// asks for is shown to the user.
    /// </summary>
    private const string EditReason = "One short sentence saying why this edit is needed. It is recorded with the edit and shown to the user, so name the drawing problem being fixed, not the tool being called.";
    /// <summary>
    /// Shared by every tool that addresses an existing dimension by its snapshot id: move, delete,
    /// tolerance, text, precision and mark_reference. The move, delete and mark_reference entries
    /// pair it with the optional dimensionFullName and dimensionOwnerView disambiguators. Those
    /// three must all come from one snapshot row.
    /// </summary>
    private const string DimensionIdSource = "The dimensionId from the snapshot's dimensions list, copied verbatim.";
    // Several annotation tools address the one row the snapshot lists: a note by the id it carries, which is unique on the drawing, or by a prefix of its text, which is not.
    private const string NoteIdSource = "The noteId from the snapshot's notes list, copied verbatim. Preferred over noteTextPrefix.";
    /// <summary>
    /// Always offered next to noteId in the move, edit-text and delete-annotation entries. Both are
    /// declared as separate optional strings, not as a choice between two, so the schema itself
    /// does not stop the model from sending both. Which one wins is stated only in NoteIdSource's
    /// text.
    /// </summary>
    private const string NoteTextPrefixSource = "Fallback when the snapshot gives no noteId: an unambiguous leading slice of the note's text as the snapshot shows it.";
    // The model is asked for the scale in the catalogue's vocabulary and is told that anything else is refused.
    private const string StorableScale = "Positive decimal scale (0.5 = 1:2, 0.25 = 1:4). A decimal SolidWorks cannot store as a ratio is refused with the nearest one.";
    /// <summary>
    /// Used for the text of both add_drawing_note and add_leader_note, so both tools ask for the
    /// literal final wording rather than a description of it.
    /// </summary>
    private const string NoteTextSource = "The note text exactly as it should read.";
    // The model dimension's fullName is what lets a chosen row be told apart from another on the same drawing: position alone cannot, because ordinates of one set share the measured edge's coordinate on the axis they run along.
    private const string DimensionDisambiguator = "Optional disambiguator copied verbatim from the same snapshot row — omit it rather than guessing.";
    // A detail view, a crop and a break-out all carve away everything beyond a radius, and the model picks that circle the same way: by an id to win, by a spot on the view to fall back on. An id is exact; the coordinates exist for when the model has read no list and is working from the picture.
    private const string RegionAnchorEntity = "An edge id from list_entities on this view — the region is a circle centred on that edge. It wins over regionCenterMm, and an id holds only while the view is unchanged.";
    /// <summary>
    /// An offset from the view's centre, not a sheet position. It is in model millimetres, so it
    /// does not depend on the view's scale. For example, [10, -5] asks for a circle centred 10 mm
    /// right of and 5 mm below the middle of the modelled geometry. The detail, crop and broken-out
    /// entries all share it with RegionAnchorEntity and RegionRadiusSource.
    /// </summary>
    private const string RegionCenterSource = "[dx, dy] in MILLIMETRES on the model, from the view's centre. Ignored when entityId is given.";
    /// <summary>
    /// Also in model millimetres, like the centre offset. A detail view shown at a larger scale
    /// therefore keeps the same stated radius, and only its drawn size on the sheet changes.
    /// </summary>
    private const string RegionRadiusSource = "Radius of the region circle, in millimetres on the model.";
    // Every linear unit in the vocabulary. The declaration is bounded to these regardless of what the document measures in.
    private static readonly IReadOnlyList<string> UnitOverrides = LinearUnitVocabulary.DeclarableTokens;
    // Override the dimension's unit, not the document's.
    private const string DimensionUnitOverride = "Display THIS dimension in these units whatever the document is set to. Omit to follow the document.";
    /// <summary>
    /// The allowed values are 2, 4, 8, 16, 32, 64 and 128: seven powers of two. That range appears
    /// only in this text, because the field is built with Whole and carries no allowed list. The
    /// linear, radial and diameter dimension tools share it. set_document_units states its own
    /// document-wide version.
    /// </summary>
    private const string FractionDenominatorOverride = "Round this dimension to the nearest 1/N of its unit and show it as a fraction, e.g. 64 for the fractional-inch house style. A power of two from 2 to 128. Omit for decimals.";
    // The preferred way to name what an edge-bound annotation attaches to is an id from list_entities: it names the exact edge the model stated. Component stays for a notes-only snapshot's sake.
    private const string EntityIdSource = "An id from list_entities, e.g. 'e:Drawing View1:3~a1b2c3d4', naming the exact edge this annotation attaches to. It wins over component, and an id holds only while the view is unchanged.";
    // The same wording wherever a tool addresses a component, so the fallback reads one way.
    private const string ComponentNaming = "as the view shows it ('bracket-1' or 'sub-1/bracket-1') or by the file it is an instance of as the BOM lists it ('bracket.SLDPRT'); a name that fits two of the components shown is refused";
    /// <summary>
    /// The default tail that ComponentSource adds. It is a const, which is why it can be the
    /// default value of a C# optional parameter. The leader-note, weld-symbol and item-balloon
    /// entries rely on it by passing only a subject.
    /// </summary>
    private const string AnnotationTakesTheLongestEdge = "The annotation attaches to its longest visible edge. Ignored when entityId is given.";
    /// <summary>
    /// Shared by new_drawing and attach_sheet_format. In both, the value is restricted to
    /// SheetGeometry.SizeClasses through Choice, so the examples here must stay inside that
    /// vocabulary.
    /// </summary>
    private const string SheetSizeSource = "The paper size the sheet is measured against, e.g. 'B' or 'A3'.";
    /// <summary>
    /// set_projection uses this text on its own. attach_sheet_format appends a sentence about
    /// writing the projection in the same call as the format. Edits here reach both tools.
    /// </summary>
    private const string ProjectionSource = "third_angle is the ASME convention, first_angle the ISO one — it decides which side of the parent a projected view is folded onto, and which symbol the title block shows.";
    // Assembly views only: which part an annotation is about, and what it falls back to. A model that has read list_entities names the component on the entity id itself and never needs either.
    private static string ComponentSource(string subject, string rest = AnnotationTakesTheLongestEdge)
    {
        // Builds one sentence from the subject and the shared naming rule, then appends rest. For
        // example, ComponentSource("the component to balloon") reads "Assembly views only: the
        // component to balloon, named as the view shows it ... is refused. The annotation attaches
        // to its longest visible edge. Ignored when entityId is given." Entries where the
        // longest-edge fallback does not apply pass their own rest, such as list_entities' "Omit
        // to list everything the view shows."
        return $"Assembly views only: {subject}, named {ComponentNaming}. {rest}";
    }


    /// <summary>
    /// The single public entry point. It returns the shared list object stored in the table, not a
    /// copy, so all callers see the same instance for a given tool. The lookup is case-insensitive
    /// because of the comparer on Schemas: "Add_Drawing_Note" finds the same entry as
    /// "add_drawing_note".
    /// </summary>
    public static IReadOnlyList<ToolArgument> For(string tool)
    {
        // The null test comes first because Dictionary.TryGetValue throws ArgumentNullException on
        // a null key. With the test, a null tool name falls through to the empty result instead of
        // throwing.
        if (tool is not null && Schemas.TryGetValue(tool, out var schema)) return schema;

        // Every entry in the table carries at least a reason argument. An empty list from this
        // method therefore means the name matched no tool, not that the tool takes no arguments.
        return [];
    }

    /// <summary>
    /// The params array is returned as the list itself. C# arrays implement IReadOnlyList&lt;T&gt;,
    /// so nothing is copied. Each table entry's argument order is the order written in its call,
    /// and the provider output follows that order. The same helper builds the column lists passed
    /// to Rows.
    /// </summary>
    private static IReadOnlyList<ToolArgument> Arguments(params ToolArgument[] arguments) => arguments;

    /// <summary>The reason argument most tools end with.</summary>
    private static ToolArgument Reason() => Text("reason", EditReason);

    /// <summary>
    /// The plain string field. It carries a description only, so any value the model sends passes
    /// the schema. Rules such as "copied verbatim" or "must not collide" live in the description
    /// text.
    /// </summary>
    private static ToolArgument Text(string name, string description)
        => new(name, new ToolArgumentSchema("string") { Description = description });

    /// <summary>A string whose value must be one of a fixed set — the closed vocabularies the tool otherwise has to interpret itself and may not silently extend: alignments, annotation kinds, table kinds, export formats.</summary>
    private static ToolArgument Choice(string name, IReadOnlyList<string> allowed, string description)
        => new(name, new ToolArgumentSchema("string") { Allowed = allowed, Description = description });

    /// <summary>
    /// Declared as "number", so fractions are valid. That fits scales, millimetres and degrees.
    /// Counts and indices use Whole instead, so a value like 2.5 rows can be rejected at the schema
    /// level.
    /// </summary>
    private static ToolArgument Number(string name, string description)
        => new(name, new ToolArgumentSchema("number") { Description = description });

    /// <summary>A count or index — the one case where a fractional value is a mistake rather than a valid measurement, which is why it has its own type instead of being a number.</summary>
    private static ToolArgument Whole(string name, string description)
        => new(name, new ToolArgumentSchema("integer") { Description = description });

    /// <summary>
    /// The boolean field. Most flag descriptions below spell out what omitting it means, for
    /// example centre marks when centerMarks is left out. The schema itself records no default
    /// value.
    /// </summary>
    private static ToolArgument Flag(string name, string description)
        => new(name, new ToolArgumentSchema("boolean") { Description = description });

    /// <summary>
    /// Declared as an array of numbers with no item count. The two-element [x, y] or [dx, dy]
    /// shape, and whether values are normalized sheet fractions or millimetres, appear only in each
    /// caller's description. Examples are "center" as a normalized position and "textOffsetMm" as a
    /// sheet-millimetre offset.
    /// </summary>
    private static ToolArgument Point(string name, string description)
        => new(name, new ToolArgumentSchema("array") { Items = new ToolArgumentSchema("number"), Description = description });

    /// <summary>A list of text — datum letters, entity ids. An array of <i>strings</i>.</summary>
    private static ToolArgument Texts(string name, string description)
        => new(name, new ToolArgumentSchema("array") { Items = new ToolArgumentSchema("string"), Description = description });

    /// <summary>A list drawn from a fixed vocabulary, such as the dimension text parts to clear.</summary>
    private static ToolArgument Choices(string name, IReadOnlyList<string> allowed, string description)
        => new(name, new ToolArgumentSchema("array") { Items = new ToolArgumentSchema("string") { Allowed = allowed }, Description = description });

    /// <summary>
    /// An object with no Properties or Required list, so its inner shape is left open. The table
    /// uses it only for documentStyle, whose content is described as whatever the learned style
    /// states.
    /// </summary>
    private static ToolArgument Object(string name, string description)
        => new(name, new ToolArgumentSchema("object") { Description = description });

    /// <summary>A list of rows with a fixed shape — <c>bomColumns</c> above all. A flat list of texts cannot carry a heading's title <i>and</i> the custom property it is filled from, and the two have to stay together.</summary>
    private static ToolArgument Rows(string name, string description, IReadOnlyList<ToolArgument> columns, params string[] required)
        => new(name, new ToolArgumentSchema("array") { Items = new ToolArgumentSchema("object") { Properties = columns, Required = required }, Description = description });

    /// <summary>
    /// A static field initializer, so it runs in textual order after UnitOverrides is assigned. If
    /// this field were moved above UnitOverrides, the unit Choice entries would be built while
    /// UnitOverrides is still null. The entries are added through the indexer, not Add, so a
    /// repeated key silently replaces the earlier entry instead of throwing. Under
    /// OrdinalIgnoreCase that includes two names that differ only in letter case, such as
    /// "crop_view" and "Crop_View". Choice lists come from other types' static members, so the
    /// vocabularies shown to the model follow those types.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<ToolArgument>> Schemas =
        new Dictionary<string, IReadOnlyList<ToolArgument>>(StringComparer.OrdinalIgnoreCase)
        {

        ["move_drawing_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("center", "[x, y] normalized target for the view's anchor, the point it is positioned by, which can lie outside a detail view's box; the whole view moves with it."),
            Text("reason", "One line: why this move.")),

        ["set_drawing_view_scale"] = Arguments(
            Text("viewName", ViewNameSource),
            Number("scale", StorableScale),
            Reason()),

        ["set_sheet_scale"] = Arguments(
            Number("scale", StorableScale),
            Reason()),

        ["move_drawing_note"] = Arguments(
            Text("noteId", NoteIdSource),
            Text("noteTextPrefix", NoteTextPrefixSource),
            Point("position", "[x, y] normalized target anchor."),
            Reason()),

        ["edit_drawing_note_text"] = Arguments(
            Text("noteId", NoteIdSource),
            Text("noteTextPrefix", NoteTextPrefixSource),
            Text("newText", "The complete replacement text — it replaces the whole note, not part of it."),
            Reason()),

        ["delete_drawing_annotation"] = Arguments(
            Text("noteId", NoteIdSource),
            Text("noteTextPrefix", NoteTextPrefixSource),
            Reason()),

        ["move_drawing_dimension"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Text("dimensionFullName", "Optional disambiguator: the model dimension fullName copied verbatim from the same snapshot row. Omit it rather than guessing — a value that does not match the row makes the dimension unfindable."),
            Text("dimensionOwnerView", "Optional disambiguator: the owner view copied verbatim from the same snapshot row. Omit it rather than guessing."),
            Point("position", "[x, y] normalized target anchor."),
            Reason()),

        ["delete_drawing_dimension"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Text("dimensionFullName", DimensionDisambiguator),
            Text("dimensionOwnerView", DimensionDisambiguator),
            Reason()),

        ["arrange_view_annotations"] = Arguments(
            Text("viewName", ViewNameSource),
            Reason()),

        ["recreate_section_view"] = Arguments(
            Text("viewName", "The detached SECTION view's name from the snapshot's views list, e.g. 'Section View A-A'."),
            Text("parentViewName", "The view carrying the cut line (from the issue message), e.g. 'Drawing View1'."),
            Reason()),

        ["undo_drawing_edit"] = Arguments(Reason()),

        ["delete_drawing_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Reason()),

        ["add_drawing_view"] = Arguments(
            Choice("viewKind", DrawingAddViewKinds.AddableKinds, "The kind of view to add."),
            Point("center", "[x, y] normalized target center for the new view. For projected, the projection direction comes from where this lies relative to the parent."),
            Text("parentViewName", "Required for projected, section and auxiliary: the parent view's name from the snapshot's views list. Omit for a named orientation."),
            Text("modelPath", "Named orientations only: full path of the part or assembly the view shows. Omit on a drawing that already carries a model view, which is where the model is otherwise read from — a drawing with no view yet has nothing to read it from and needs this."),
            Number("foldAngleDegrees", "auxiliary only: the angle of the face being unfolded, measured in the parent view. Omit for every other kind."),
            Number("scale", "Explicit decimal scale for the new view (0.5 = 1:2). Omit to keep the scale SolidWorks assigns."),
            Choice("orientation", DrawingDimensionOrientations.Axes, "section only: which way the cut line runs across the parent. Omit for a vertical cut."),
            Number("cutOffsetMm", "section only: how far the cut sits from the parent's centre, in MILLIMETRES on the model, signed along the cut's own axis. Omit to cut through the centre — which misses any feature that is not centred."),
            Text("label", "section only: the cut letter, e.g. 'A'. Omit for the next free letter."),
            Reason()),

        ["rename_drawing_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("newName", "New view name (must not collide with an existing view)."),
            Reason()),

        ["add_drawing_dimension"] = Arguments(
            Text("viewName", ViewNameSource),
            Reason()),

        ["update_title_block_field"] = Arguments(
            Text("fieldName", "Property name copied verbatim from the snapshot's titleBlock list; a standard name — Revision, Material, Finish, Weight, DrawnBy, Description, PartNumber, DrawingNumber — also works."),
            Text("newText", "The new field value."),
            Reason()),

        ["update_drawing_revision"] = Arguments(
            Text("revision", "Requested revision identifier, e.g. B or 02."),
            Text("revisionDescription", "Short description of the released change."),
            Text("revisionDate", "Omit unless the user gave a date — today's date is used otherwise."),
            Text("revisionApprovedBy", "Omit unless the user named an approver — it is written only when the revision table has an approved-by column."),
            Reason()),

        ["add_revision_table"] = Arguments(Reason()),

        ["replay_document_style"] = Arguments(
            Object("documentStyle", "The standard's document properties and annotation text formats, as the learned style states them."),
            Reason()),

        ["activate_drawing_sheet"] = Arguments(
            Text("sheetName", "A sheet name copied from the snapshot's sheet.sheetNames list."),
            Reason()),

        ["add_drawing_sheet"] = Arguments(
            Text("sheetName", "Omit for the next free 'SheetN' name; otherwise the name the user asked for."),
            Reason()),

        ["rename_drawing_sheet"] = Arguments(
            Text("sheetName", "Omit to rename the active sheet; otherwise a name from the snapshot's sheet.sheetNames list."),
            Text("newName", "The new sheet name (must not collide with an existing sheet)."),
            Reason()),

        ["flip_section_direction"] = Arguments(
            Text("viewName", "The section view's name from the snapshot's views list, e.g. 'Section View A-A' — not the parent that carries the cut line."),
            Reason()),

        ["move_drawing_table"] = Arguments(
            Choice("tableType", DrawingTableKinds.Addressable, "Which table, matched against the snapshot's tables list by type."),
            Point("position", "[x, y] normalized bottom-left corner of the table."),
            Reason()),

        ["delete_drawing_table"] = Arguments(
            Choice("tableType", DrawingTableKinds.Addressable, "Which table, matched against the snapshot's tables list by type."),
            Reason()),

        ["export_drawing"] = Arguments(
            Choice("format", DrawingExportFormats.All, "The export format."),
            Flag("overwrite", "Replace an export already there, once the user said yes."),
            Reason()),

        ["add_drawing_note"] = Arguments(
            Text("text", NoteTextSource),
            Point("position", "[x, y] normalized anchor."),
            Text("viewName", "Omit unless the note must travel with a view; then the view's name from the snapshot's views list. Omitted, the note belongs to the sheet."),
            Reason()),

        ["add_hole_callout"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("position", "[x, y] normalized text position."),
            Text("entityId", "An id from list_entities naming the circular edge to call out. It wins over holeDiameterMm, and an id holds only while the view is unchanged."),
            Number("holeDiameterMm", "Call out the holes of THIS diameter in millimetres — a view showing two hole sizes otherwise gets one callout on whichever SOLIDWORKS lists first. Omit for the diameter the view repeats most."),
            Reason()),

        ["add_geometric_tolerance"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("position", "[x, y] normalized frame position."),
            Choice("symbol", GeometricCharacteristics.All, "The ASME Y14.5 control characteristic."),
            Text("toleranceValue", "The zone SIZE only, e.g. '0.2' — never the characteristic, the diameter sign or a material modifier, which are separate fields. The frame is refused without it."),
            Flag("diameterZone", "Omit unless the zone is diametral; true prefixes the size with a diameter symbol."),
            Choice("materialCondition", MaterialConditions.All, "Omit unless the zone carries a material modifier."),
            Texts("datums", "Referenced datum letters, primary first, e.g. ['A', 'B', 'C']; at most three are drawn. Omit for a characteristic that references none — flatness, straightness, circularity, cylindricity."),
            Reason()),

        ["add_datum_tag"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("label", "The datum letter, e.g. 'A'."),
            Point("position", "[x, y] normalized, ON the edge of the view the datum names — the tag attaches to the nearest datum-capable edge, and a datum on the wrong face states the wrong tolerance."),
            Reason()),

        ["add_surface_finish"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("position", "[x, y] normalized symbol position."),
            Text("roughness", "Roughness value, e.g. '1.6' or '3.2'."),
            Reason()),

        ["add_bom_table"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("bomType", "top_level (default), parts_only or indented."),
            Text("bomNumbering", "Item numbering of an indented BOM: detailed (1.1, 1.2) or flat."),
            Flag("detailedCutList", "Indented BOM only: one row per weldment cut-list body."),
            Rows("bomColumns", "The whole row of headings this table carries, in order. A heading that names a customProperty is filled from it; one SOLIDWORKS fills itself (ITEM NO., PART NUMBER, QTY.) names none. Anything the template brought that is not listed is hidden.",
                Arguments(
                    Text("title", "Column heading as it prints, e.g. 'LENGTH'."),
                    Text("customProperty", "Component custom property the column is filled from.")),
                required: ["title"]),
            Point("position", "[x, y] normalized. Omit to anchor the table to the sheet."),
            Reason()),

        ["add_center_geometry"] = Arguments(
            Text("viewName", ViewNameSource),
            Flag("centerMarks", "Omit for centre marks; send false for centrelines instead."),
            Reason()),

        ["set_dimension_tolerance"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Choice("toleranceKind", DrawingDimensionToleranceKinds.All, "The tolerance to display on the dimension."),
            Number("toleranceMinMm", "Lower limit in mm, e.g. -0.1. bilateral, symmetric and limit need at least one of toleranceMinMm/toleranceMaxMm; omit both for every other kind."),
            Number("toleranceMaxMm", "Upper limit in mm, e.g. 0.1. bilateral, symmetric and limit need at least one of toleranceMinMm/toleranceMaxMm; omit both for every other kind."),
            Whole("precision", "Decimal places; omit to keep the document default."),
            Reason()),

        ["set_dimension_text"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Text("prefix", "Text before the value, e.g. '4X '. Omit to leave the prefix as it is."),
            Text("suffix", "Text after the value, e.g. ' TYP'. Omit to leave the suffix as it is."),
            Text("calloutAbove", "Line above the dimension text. Omit to leave it as it is."),
            Text("calloutBelow", "Line below the dimension text. Omit to leave it as it is."),
            Choices("clear", DrawingDimensionTextParts.All, "The parts to remove from the dimension, e.g. ['suffix'] to drop a TYP. Omit when nothing is being cleared."),
            Reason()),

        ["set_dimension_precision"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Whole("precision", "Decimal places to display, 0 to 8."),
            Reason()),

        ["set_view_display_mode"] = Arguments(
            Text("viewName", ViewNameSource),
            Choice("displayMode", DrawingDisplayModes.All, "hlv keeps hidden lines visible, hlr removes them. Omit to leave the display mode alone."),
            Choice("tangentEdges", DrawingTangentEdgeModes.All, "Omit to leave the tangent-edge treatment alone."),
            Reason()),

        ["list_entities"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("component", ComponentSource("the component to list", "Omit to list everything the view shows.")),
            Choice("entityKind", DrawingEntityKinds.All, "Omit for edges — add_leader_note attaches to an edge; vertices and faces are for inspection only."),
            Reason()),

        ["add_leader_note"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("text", NoteTextSource),
            Text("entityId", EntityIdSource),
            Text("component", ComponentSource("the component the note is about")),
            Point("textOffsetMm", "[dx, dy] in SHEET millimetres FROM the attach point to the text, not a position on the sheet. Omit for [25, 15]."),
            Reason()),

        ["add_detail_view"] = Arguments(
            Text("viewName", "Actual SolidWorks view name from the snapshot's views list, e.g. 'Drawing View1'. The detail is taken from this view."),
            Text("entityId", RegionAnchorEntity),
            Point("regionCenterMm", RegionCenterSource),
            Number("regionRadiusMm", RegionRadiusSource),
            Point("center", "[x, y] normalized — where the detail view itself sits on the sheet."),
            Number("scale", StorableScale + " Omit for the parent view's scale."),
            Text("label", "The detail letter, e.g. 'D'. Omit for the next free letter."),
            Reason()),

        ["crop_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("entityId", RegionAnchorEntity),
            Point("regionCenterMm", RegionCenterSource),
            Number("regionRadiusMm", RegionRadiusSource),
            Reason()),

        ["add_broken_out_section"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("entityId", RegionAnchorEntity),
            Point("regionCenterMm", RegionCenterSource),
            Number("regionRadiusMm", RegionRadiusSource),
            Number("depthMm", "How deep into the model the break-out cuts, in millimetres."),
            Reason()),

        ["align_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Choice("alignment", DrawingViewAlignments.All, "horizontal and vertical line this view up with targetViewName; release frees it from its projection parent."),
            Text("targetViewName", "The view this one lines up with, from the snapshot's views list. Required for horizontal and vertical."),
            Reason()),

        ["rotate_view"] = Arguments(
            Text("viewName", ViewNameSource),
            Number("angleDegrees", "The view's absolute sheet-plane angle in degrees, not a change to it."),
            Reason()),

        ["add_linear_dimension"] = Arguments(
            Text("viewName", ViewNameSource),
            Choice("orientation", DrawingDimensionOrientations.All, "horizontal and vertical measure that component of the distance; aligned measures along it."),
            Point("position", "[x, y] normalized position of the dimension text."),
            Texts("entityIds", "Exactly two ids from list_entities, both of the kind entityKind names. Omit to dimension the ends of the edge that spans furthest in the direction orientation names, of the view or of component when it is named."),
            Choice("entityKind", DrawingEntityKinds.Dimensionable, "The kind the entityIds were minted from. Omit for edges; vertex is the shape SolidWorks always accepts, so send it when an edge pair is refused."),
            Text("component", ComponentSource("the component to dimension", "Ignored when entityIds is given.")),
            Whole("precision", "Decimal places on the new dimension; omit to keep the document default."),
            Choice("toleranceKind", DrawingDimensionToleranceKinds.All, "Omit for no tolerance. bilateral, symmetric and limit need toleranceMinMm/toleranceMaxMm."),
            Number("toleranceMinMm", "Lower limit in mm, e.g. -0.1. Omit unless toleranceKind needs it."),
            Number("toleranceMaxMm", "Upper limit in mm, e.g. 0.1. Omit unless toleranceKind needs it."),
            Text("prefix", "Text before the value, e.g. '4X '. Omit for none."),
            Text("suffix", "Text after the value, e.g. ' Across Flats'. Omit for none."),
            Choice("dimensionUnit", UnitOverrides, DimensionUnitOverride),
            Whole("fractionDenominator", FractionDenominatorOverride),
            Reason()),

        ["add_radial_dimension"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("position", "[x, y] normalized position of the dimension text."),
            Text("entityId", "An id from list_entities naming the circular edge to dimension. Omit for the largest circular edge the view shows, or the component's when component is named."),
            Text("component", ComponentSource("the component whose circular edge is dimensioned", "Ignored when entityId is given.")),
            Whole("precision", "Decimal places on the new dimension; omit to keep the document default."),
            Text("prefix", "Text before the value, e.g. 'R'. Omit for none."),
            Text("suffix", "Text after the value, e.g. ' TYP'. Omit for none."),
            Choice("dimensionUnit", UnitOverrides, DimensionUnitOverride),
            Whole("fractionDenominator", FractionDenominatorOverride),
            Reason()),

        ["add_ordinate_set"] = Arguments(
            Text("viewName", ViewNameSource),
            Choice("orientation", DrawingDimensionOrientations.Axes, "horizontal measures across the view from the zero, vertical measures up it."),
            Point("position", "[x, y] normalized position of the zero ordinate; the rest chain off it."),
            Text("zeroEntityId", "An id from list_entities naming the edge the set measures FROM. Omit to take the first line edge the view shows."),
            Texts("entityIds", "Ids from list_entities naming the edges that each get an ordinate, in order. Omit to take the line edges the view shows after the zero."),
            Text("component", ComponentSource("the component the set measures", "Ignored when entityIds is given.")),
            Reason()),

        ["mark_reference"] = Arguments(
            Text("dimensionId", DimensionIdSource),
            Text("dimensionFullName", DimensionDisambiguator),
            Text("dimensionOwnerView", DimensionDisambiguator),
            Reason()),

        // The model writes the symbol, the sizes and the notes as separate fields in SOLIDWORKS' own layout.
        ["add_weld_symbol"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("weldSymbol", "The weld-type symbol as SOLIDWORKS spells it in a symbol library token, e.g. '<WELD-FILL>' for a fillet. It is drawn on every side this call writes."),
            Text("weldSizeAbove", "Leg or throat size printed left of the symbol above the reference line, e.g. '1/4'."),
            Text("weldTextAbove", "Length, pitch or note printed right of the symbol above the reference line, e.g. '3-10'."),
            Text("weldSizeBelow", "Size printed left of the symbol below the reference line. Omit for a one-sided weld."),
            Text("weldTextBelow", "Note printed right of the symbol below the reference line. Omit for a one-sided weld."),
            Flag("weldSymmetric", "true draws the symbol on both sides of the reference line."),
            Flag("weldFieldWeld", "true adds the field-weld flag."),
            Text("entityId", EntityIdSource),
            Text("component", ComponentSource("the component the weld is on")),
            Reason()),

        // The model states no balloon number and needs none: SOLIDWORKS numbers balloons itself.
        ["add_item_balloon"] = Arguments(
            Text("viewName", ViewNameSource),
            Text("entityId", EntityIdSource),
            Text("component", ComponentSource("the component to balloon")),
            Reason()),

        ["add_general_table"] = Arguments(
            Whole("tableRows", "Rows the empty table is created with, 1 to 200. The header counts as a row."),
            Whole("tableColumns", "Columns the empty table is created with, 1 to 40."),
            Rows("tableCells", "The cells to fill. Cells left out stay empty.",
                Arguments(
                    Whole("row", "Zero-based row."),
                    Whole("column", "Zero-based column."),
                    Text("text", "The cell text exactly as it should read.")),
                required: ["row", "column", "text"]),
            Point("position", "[x, y] normalized top-left corner. Omit to anchor the table to the sheet."),
            Reason()),

        ["add_weldment_cut_list_table"] = Arguments(
            Text("viewName", "The view of the WELDMENT part whose cut list the table lists, from the snapshot's views list."),
            Point("position", "[x, y] normalized top-left corner. Omit to anchor the table to the sheet."),
            Reason()),

        ["new_drawing"] = Arguments(
            Choice("sheetSize", SheetGeometry.SizeClasses, SheetSizeSource),
            Text("templatePath", "Full path of the .drwdot to build the drawing from. Omit for the host's default drawing template; a path that does not open as a drawing falls back to it."),
            Reason()),

        ["attach_sheet_format"] = Arguments(
            Choice("sheetSize", SheetGeometry.SizeClasses, SheetSizeSource),
            Text("formatPath", "Full path of the .slddrt to load onto the sheet. Omit to attach the stock SOLIDWORKS format for sheetSize when the template carries none or carries one of the wrong size."),
            Choice("templateSource", TemplateSources.All, "Where the drawing's template came from. A customer_template already carries their border and title block, so its own format is kept whatever size it measures."),
            Number("scale", StorableScale + " SOLIDWORKS writes the scale with the format in one call, so send the scale the sheet should end up at. Omit to keep the sheet's scale."),
            Choice("projection", DrawingProjections.All, ProjectionSource + " It is written with the format in the same call. Omit to keep the sheet's angle."),
            Reason()),

        ["set_projection"] = Arguments(
            Choice("projection", DrawingProjections.All, ProjectionSource),
            Reason()),

        ["add_diameter_dimension"] = Arguments(
            Text("viewName", ViewNameSource),
            Point("position", "[x, y] normalized position of the dimension text."),
            Text("entityId", "An id from list_entities naming the circular edge to dimension. Omit for the largest circular edge the view shows, or the component's when component is named."),
            Text("component", ComponentSource("the component whose circular edge is dimensioned", "Ignored when entityId is given.")),
            Whole("precision", "Decimal places on the new dimension; omit to keep the document default."),
            Text("prefix", "Text before the value, e.g. '4X '. Omit for none."),
            Text("suffix", "Text after the value, e.g. ' THRU'. Omit for none."),
            Choice("dimensionUnit", UnitOverrides, DimensionUnitOverride),
            Whole("fractionDenominator", FractionDenominatorOverride),
            Reason()),

        ["add_flat_pattern_view"] = Arguments(
            Point("center", "[x, y] normalized target center for the flat-pattern view."),
            Text("configuration", "The sheet-metal flat-pattern configuration the blank is measured on, e.g. 'DefaultSM-FLAT-PATTERN'. Omit to let SOLIDWORKS pick; the result says which it used."),
            Flag("hideBendLines", "true suppresses the bend lines. Omit to show them."),
            Flag("dimensionBendLines", "true also dimensions each bend line to the free edge of its flange, stating the bend's position; the bend notes state its angle and radius. On a sheet that already has a flat pattern it does this there and adds no view. Omit otherwise."),
            Reason()),

        ["set_document_units"] = Arguments(
            Choice("dimensionUnit", UnitOverrides, "The unit EVERY dimension on this drawing is stated in. A drawing dimensioned in the wrong unit is wrong by 25.4x, so set it before any dimension is added."),
            Whole("precision", "Decimal places every linear dimension shows. Omit to keep the template's."),
            Whole("fractionDenominator", "Show linear dimensions as fractions of 1/N, e.g. 64 for the fractional-inch house style. A power of two from 2 to 128. Omit for decimals."),
            // Declaring the standard is what drives the leading and trailing zero conventions, not the unit alone.
            Choice("draftingStandard", FamilyNames.All, "The drafting standard the document follows — it drives the leading and trailing zero conventions as well as the standard name. Omit to keep the template's."),
            Reason()),

        ["fill_sheet_format_company"] = Arguments(
            Text("companyName", "The company the sheet belongs to. It replaces the '<INSERT COMPANY NAME HERE>' the stock SOLIDWORKS format ships in its PROPRIETARY block, which is a release blocker while it still reads as a placeholder. Send the owner of the drawing when the model names no company."),
            Reason()),
    };
}
