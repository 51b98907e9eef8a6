using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A bill-of-materials column: the header text shown, and the custom property whose value fills
/// each row.
/// </summary>
public sealed record BomColumnRequest(
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("customProperty")] string CustomProperty);

/// <summary>
/// One cell of a general table; DrawingGeneralTable.Holds takes Row and Column as zero-based, so
/// the first cell is 0,0.
/// </summary>
public sealed record TableCellRequest(
    [property: JsonPropertyName("row")] int Row,
    [property: JsonPropertyName("column")] int Column,
    [property: JsonPropertyName("text")] string Text);

/// <summary>
/// The measured outline of a generated table, in metres.
/// </summary>
public sealed record TableFootprint(
    [property: JsonPropertyName("widthM")] double WidthM,
    [property: JsonPropertyName("heightM")] double HeightM);

/// <summary>
/// Where the note landed, in millimetres.
/// </summary>
public sealed record SheetPlacement(
    [property: JsonPropertyName("atMm")] double[] AtMm,
    [property: JsonPropertyName("movedMm")] double[]? MovedMm)
{
    /// <summary>Where the note now sits, with no movement recorded.</summary>
    public static SheetPlacement At(double[] metres) => new(Millimetres(metres), null);

    /// <summary>
    /// Where the note now sits, and how far it moved from the earlier position.
    /// </summary>
    public static SheetPlacement Between(double[] fromMetres, double[] toMetres) =>
        new(
            Millimetres(toMetres),
            Millimetres([toMetres[0] - fromMetres[0], toMetres[1] - fromMetres[1]]));

    /// <summary>
    /// Only the first two coordinates, x and y, are converted; a third is dropped, and an array
    /// shorter than two throws. Between builds MovedMm the same way, so a move from 0.10,0.05 to
    /// 0.12,0.05 metres reports a shift of 20,0 millimetres.
    /// </summary>
    private static double[] Millimetres(double[] metres) =>
        [FeatureEngine.Base.UnitConvert.MetersToMm(metres[0]),
         FeatureEngine.Base.UnitConvert.MetersToMm(metres[1])];
}

/// <summary>
/// One outcome type for every edit tool. Success, Changed and Rejected are read together: a refusal
/// is Success=false, Rejected=true, Changed=false, while Incomplete is the only factory that
/// reports a failure with Changed=true.
/// </summary>
public sealed class DrawingEditResult
{
    /// <summary>
    /// Whether a persisted document changed before success became known (odra 28). A model edit's first
    /// step can succeed and a failure may follow; a caller must be told the change persisted, where
    /// success=false otherwise says nothing. Defaults to true. A failure that changed nothing sets this false.
    /// </summary>
    [JsonPropertyName("changed")]
    public bool Changed { get; init; } = true;

    /// <summary>
    /// Defaults to false, so a result built without a factory reads as a failure.
    /// </summary>
    [JsonPropertyName("success")] public bool Success { get; init; }
    /// <summary>
    /// The request was refused at the argument boundary, before any model read or write (odra 27). A caller
    /// branches on this, not on matching the message to distinguish a bad argument from a model failure.
    /// </summary>
    [JsonPropertyName("rejected")] public bool Rejected { get; init; }
    /// <summary>
    /// Human-readable text only; callers branch on the flags, never on this.
    /// </summary>
    [JsonPropertyName("message")] public string? Message { get; init; }

    /// <summary>
    /// Any view read back following a successful move (odra 21), so a caller confirms what it moved.
    /// </summary>
    [JsonPropertyName("view")] public ViewLayoutInfo? View { get; init; }

    /// <summary>
    /// A note read back following a successful move (odra 26).
    /// </summary>
    [JsonPropertyName("note")] public NoteLayoutInfo? Note { get; init; }

    /// <summary>
    /// A dimension read back following a successful move (odra 32), so a caller confirms it landed.
    /// </summary>
    [JsonPropertyName("dimension")] public DimensionLayoutInfo? Dimension { get; init; }

    /// <summary>The committed extent of a general table (odra 63).</summary>
    [JsonPropertyName("tableFootprint")] public TableFootprint? TableFootprint { get; init; }

    /// <summary>Where a freestanding note landed (odra 155).</summary>
    [JsonPropertyName("placement")] public SheetPlacement? Placement { get; init; }

    /// <summary>
    /// The sheet's revision date as now displayed, on a successful read.
    /// </summary>
    [JsonPropertyName("revisionDate")] public RevisionDateStamp? RevisionDate { get; init; }

    /// <summary>
    /// Never null on a factory-built result: starts empty so callers can append without a check.
    /// </summary>
    [JsonPropertyName("warnings")] public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// A success with no payload: everything is carried in Message.
    /// </summary>
    public static DrawingEditResult Ok(string message) => new() { Success = true, Message = message };

    /// <summary>
    /// Sets Changed false explicitly, since the property otherwise defaults to true and a plain
    /// failure would claim the document changed.
    /// </summary>
    public static DrawingEditResult Fail(string message) => new() { Success = false, Changed = false, Message = message };

    /// <summary>
    /// A failure where the document already changed (odra 28): the first step of a multi-step edit succeeded
    /// and a later one did not, so the caller is told there is now work to undo rather than that nothing
    /// happened.
    /// </summary>
    public static DrawingEditResult Incomplete(string message) => new() { Success = false, Changed = true, Message = message };

    /// <summary>A request refused at the argument boundary (odra 27), before any model read or write.</summary>
    public static DrawingEditResult Refuse(string message) => new() { Success = false, Rejected = true, Changed = false, Message = message };
}

/// <summary>
/// A tool's argument contract (odra 66): the arguments a request must name. Required is named by every
/// call; each OneOf group requires at least one of its members.
/// </summary>
public sealed record DrawingEditArgumentContract(
    IReadOnlyList<string> Required,
    IReadOnlyList<IReadOnlyList<string>> OneOf);

/// <summary>
/// The edit tools' argument vocabulary (odra 27).
/// </summary>
public static class DrawingEditToolArguments
{
    /// <summary>
    /// Why a model edit was made (odra 65). Every contract requires it.
    /// </summary>
    public const string
        ProvenanceArgument = "reason",
        ModeArgument = "mode",
        NoteId = "noteId",
        NoteTextPrefix = "noteTextPrefix",
        Prefix = "prefix",
        Suffix = "suffix",
        CalloutAbove = "calloutAbove",
        CalloutBelow = "calloutBelow",
        DisplayMode = "displayMode",
        TangentEdges = "tangentEdges",
        Clear = "clear",
        WeldSymbol = "weldSymbol",
        WeldSizeAbove = "weldSizeAbove",
        WeldTextAbove = "weldTextAbove",
        WeldSizeBelow = "weldSizeBelow",
        WeldTextBelow = "weldTextBelow",
        // A view anchor: alternatives resolving one field.
        EntityId = "entityId",
        RegionCenterMm = "regionCenterMm";

    // Named terms rather than literals (SonarSource csharpsquid:S1192).
    private static readonly IReadOnlyList<string> NoteTarget = [NoteId, NoteTextPrefix];
    /// <summary>
    /// Clear sits in the same group as the text parts, so a request that only clears satisfies the
    /// group.
    /// </summary>
    private static readonly IReadOnlyList<string> DimensionTextPart =
        [Prefix, Suffix, CalloutAbove, CalloutBelow, Clear];
    /// <summary>The view representation an edit may change: both at once is a valid request.</summary>
    private static readonly IReadOnlyList<string> ViewPresentation = [DisplayMode, TangentEdges];
    /// <summary>How a view anchors where its parentless kinds lay: both at once is a valid request.</summary>
    private static readonly IReadOnlyList<string> ViewRegionAnchor = [EntityId, RegionCenterMm];
    /// <summary>The weld content a symbol carries: both at once is a valid request.</summary>
    private static readonly IReadOnlyList<string> WeldContent =
        [WeldSymbol, WeldSizeAbove, WeldTextAbove, WeldSizeBelow, WeldTextBelow];

    /// <summary>
    /// Tools without alternatives; every name passed becomes required, and the reason argument is
    /// added after them.
    /// </summary>
    private static DrawingEditArgumentContract Contract(params string[] required) =>
        Contract(required, null);

    /// <summary>
    /// The reason argument is appended here, so no entry in Contracts lists it yet every contract
    /// requires it. At most one alternatives group is ever built.
    /// </summary>
    private static DrawingEditArgumentContract Contract(string[] required, IReadOnlyList<string>? oneOf) =>
        new(
            required.Append(ProvenanceArgument).ToArray(),
            oneOf == null ? Array.Empty<IReadOnlyList<string>>() : [oneOf]);

    /// <summary>
    /// The contract declared for a tool; an unknown or missing tool gets an empty contract.
    /// </summary>
    public static DrawingEditArgumentContract For(string? tool) =>
        tool != null && Contracts.TryGetValue(tool, out var contract)
            ? contract
            : new([], []);

    /// <summary>A tool's required arguments: what the input schema's required list should state.</summary>
    public static string[] SchemaRequired(string tool) => [.. For(tool).Required];

    /// <summary>
    /// The tool description's enumeration of alternative arguments, derived from the same declaration.
    /// Null means the tool has no alternatives.
    /// </summary>
    public static string? OneOfSentence(string tool)
    {
        // For an unknown tool this is empty, so the sentence is null, the same as a tool with no
        // alternatives.
        var groups = For(tool).OneOf;
        // Each group becomes one sentence naming its first member as preferred, so the order of a
        // group's array decides which argument is recommended.
        return groups.Count == 0
            ? null
            : string.Join(
                " ",
                groups.Select(g =>
                    $"REQUIRED — send {string.Join(" or ", g)} (one of them; {g[0]} is preferred). Omitting them all is refused."));
    }

    /// <summary>
    /// The refusal message if a request supplies none of the arguments of one of a tool's groups; null otherwise.
    /// </summary>
    public static string? MissingOneOf(string tool, Func<string, bool> hasArgument)
    {
        // Checked first, because an unknown tool has no groups and would otherwise return null
        // without ever touching the delegate.
        ArgumentNullException.ThrowIfNull(hasArgument);
        // Groups are checked in declaration order and only the first unmet group is reported.
        foreach (var group in For(tool).OneOf)
        {
            // Any one member present is enough; supplying several of a group at once is accepted.
            if (!group.Any(hasArgument))
            {
                // The message names the tool as the caller sent it, in the caller's casing, since
                // lookup ignores case.
                return tool + " requires " + string.Join(" or ", group);
            }
        }
        // Null also covers a tool with no groups or no contract at all, so an unknown tool passes
        // this check.
        return null;
    }

    /// <summary>Keyed by tool name, case-insensitively.</summary>
    private static readonly IReadOnlyDictionary<string, DrawingEditArgumentContract> Contracts =
        new Dictionary<string, DrawingEditArgumentContract>(StringComparer.OrdinalIgnoreCase)
        {
            ["move_drawing_view"] = Contract("viewName", "center"),
            ["set_drawing_view_scale"] = Contract("viewName", "scale"),
            ["set_sheet_scale"] = Contract("scale"),
            ["move_drawing_note"] = Contract(["position"], NoteTarget),
            ["edit_drawing_note_text"] = Contract(["newText"], NoteTarget),
            ["delete_drawing_annotation"] = Contract([], NoteTarget),
            ["move_drawing_dimension"] = Contract("dimensionId", "position"),
            ["delete_drawing_dimension"] = Contract("dimensionId"),
            ["recreate_section_view"] = Contract("viewName", "parentViewName"),
            ["arrange_view_annotations"] = Contract("viewName"),
            ["undo_drawing_edit"] = Contract(),
            ["delete_drawing_view"] = Contract("viewName"),
            ["add_drawing_view"] = Contract("viewKind", "center"),
            ["rename_drawing_view"] = Contract("viewName", "newName"),
            ["add_drawing_dimension"] = Contract("viewName"),
            ["update_title_block_field"] = Contract("fieldName", "newText"),
            ["update_drawing_revision"] = Contract("revision", "revisionDescription"),
            ["add_revision_table"] = Contract(),
            ["replay_document_style"] = Contract("documentStyle"),
            ["add_drawing_note"] = Contract("text", "position"),
            ["add_hole_callout"] = Contract("viewName", "position"),
            ["add_geometric_tolerance"] = Contract("viewName", "position", "symbol"),
            ["add_datum_tag"] = Contract("viewName", "label", "position"),
            ["add_surface_finish"] = Contract("viewName", "position", "roughness"),
            ["add_center_geometry"] = Contract("viewName"),
            ["add_bom_table"] = Contract(),
            ["set_dimension_tolerance"] = Contract("dimensionId", "toleranceKind"),
            ["set_dimension_text"] = Contract(["dimensionId"], DimensionTextPart),
            ["set_view_display_mode"] = Contract(["viewName"], ViewPresentation),
            ["activate_drawing_sheet"] = Contract("sheetName"),
            ["add_drawing_sheet"] = Contract(),
            ["rename_drawing_sheet"] = Contract("newName"),
            ["flip_section_direction"] = Contract("viewName"),
            ["move_drawing_table"] = Contract("tableType", "position"),
            ["delete_drawing_table"] = Contract("tableType"),
            ["export_drawing"] = Contract("format"),
            ["set_dimension_precision"] = Contract("dimensionId", "precision"),
            ["list_entities"] = Contract("viewName"),
            ["add_leader_note"] = Contract("viewName", "text"),
            // Views whose shape comes from a region: detail and crop take a size, broken-out a size and a depth.
            ["add_detail_view"] = Contract(["viewName", "center", "regionRadiusMm"], ViewRegionAnchor),
            ["crop_view"] = Contract(["viewName", "regionRadiusMm"], ViewRegionAnchor),
            ["add_broken_out_section"] = Contract(["viewName", "regionRadiusMm", "depthMm"], ViewRegionAnchor),
            ["align_view"] = Contract("viewName", "alignment"),
            ["rotate_view"] = Contract("viewName", "angleDegrees"),
            ["add_linear_dimension"] = Contract("viewName", "orientation", "position"),
            ["add_radial_dimension"] = Contract("viewName", "position"),
            ["add_ordinate_set"] = Contract("viewName", "orientation", "position"),
            ["mark_reference"] = Contract("dimensionId"),
            ["add_weld_symbol"] = Contract(["viewName"], WeldContent),
            ["add_item_balloon"] = Contract("viewName"),
            ["add_general_table"] = Contract("tableRows", "tableColumns"),
            ["add_weldment_cut_list_table"] = Contract("viewName"),
            ["new_drawing"] = Contract("sheetSize"),
            ["attach_sheet_format"] = Contract("sheetSize"),
            ["set_projection"] = Contract("projection"),
            ["add_diameter_dimension"] = Contract("viewName", "position"),
            ["add_flat_pattern_view"] = Contract("center"),
            ["set_document_units"] = Contract("dimensionUnit"),
            ["fill_sheet_format_company"] = Contract("companyName"),
        };
}
