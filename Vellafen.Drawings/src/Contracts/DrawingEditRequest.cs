/*
 * A flat, immutable request shape that System.Text.Json fills from one JSON object, mapping each
 * camelCase key through JsonPropertyName onto an init-only property. Any key missing from the
 * payload leaves its property at its initializer or default, so most members are null when not
 * sent and each handler has to check the ones it reads. Because it is a record, two requests
 * compare by member values, but the array and list members compare by reference, so two payloads
 * with identical arrays still give unequal requests.
 */
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One JSON object per `Vellafen.edit_drawing` call. `tool`
/// selects which action runs; each tool only reads the fields it needs.
/// </summary>
public sealed record DrawingEditRequest
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a payload with no "tool" key still yields a
    /// non-null value here.
    /// </summary>
    [JsonPropertyName("tool")] public string Tool { get; init; } = "";

    /// <summary>
    /// Unlike every other string member, this one has a non-empty default: a request that omits
    /// "mode" reads as "auto_refine".
    /// </summary>
    [JsonPropertyName("mode")] public string Mode { get; init; } = "auto_refine";

    [JsonPropertyName("viewName")] public string? ViewName { get; init; }

    [JsonPropertyName("parentViewName")] public string? ParentViewName { get; init; }

    /// <summary>
    /// A nullable array with no length check here; a point sent with two, three or any other count
    /// of numbers is kept as sent, so readers must check the length before indexing.
    /// </summary>
    [JsonPropertyName("center")] public double[]? Center { get; init; }

    /// <summary>
    /// Nullable, so an omitted scale stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("scale")] public double? Scale { get; init; }

    [JsonPropertyName("noteId")] public string? NoteId { get; init; }

    [JsonPropertyName("noteTextPrefix")] public string? NoteTextPrefix { get; init; }

    [JsonPropertyName("position")] public double[]? Position { get; init; }

    [JsonPropertyName("dimensionId")] public string? DimensionId { get; init; }

    /// <summary>
    /// Exposed only as a read-only list, so code holding the request can read but not change it
    /// through this property.
    /// </summary>
    [JsonPropertyName("dimensionsToArrange")] public IReadOnlyList<string>? DimensionsToArrange { get; init; }

    [JsonPropertyName("dimensionFullName")] public string? DimensionFullName { get; init; }

    [JsonPropertyName("dimensionOwnerView")] public string? DimensionOwnerView { get; init; }

    [JsonPropertyName("newText")] public string? NewText { get; init; }

    [JsonPropertyName("viewKind")] public string? ViewKind { get; init; }

    [JsonPropertyName("newName")] public string? NewName { get; init; }

    [JsonPropertyName("fieldName")] public string? FieldName { get; init; }

    [JsonPropertyName("revision")] public string? Revision { get; init; }

    [JsonPropertyName("revisionDescription")] public string? RevisionDescription { get; init; }

    [JsonPropertyName("revisionDate")] public string? RevisionDate { get; init; }

    [JsonPropertyName("revisionApprovedBy")] public string? RevisionApprovedBy { get; init; }

    [JsonPropertyName("text")] public string? Text { get; init; }

    [JsonPropertyName("symbol")] public string? Symbol { get; init; }

    /// <summary>
    /// A bool? has three states (absent, false, true), so an omitted flag can be told apart from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("diameterZone")] public bool? DiameterZone { get; init; }

    [JsonPropertyName("foldAngleDegrees")] public double? FoldAngleDegrees { get; init; }

    [JsonPropertyName("materialCondition")] public string? MaterialCondition { get; init; }

    [JsonPropertyName("toleranceValue")] public string? ToleranceValue { get; init; }

    /// <summary>
    /// Unlike DimensionsToArrange, this is a mutable List: the property is init-only, but code
    /// holding the request can still add or remove entries.
    /// </summary>
    [JsonPropertyName("datums")] public List<string>? Datums { get; init; }

    [JsonPropertyName("roughness")] public string? Roughness { get; init; }

    [JsonPropertyName("bomType")] public string? BomType { get; init; }

    [JsonPropertyName("label")] public string? Label { get; init; }

    [JsonPropertyName("toleranceKind")] public string? ToleranceKind { get; init; }

    [JsonPropertyName("toleranceMinMm")] public double? ToleranceMinMm { get; init; }

    [JsonPropertyName("toleranceMaxMm")] public double? ToleranceMaxMm { get; init; }

    /// <summary>
    /// Nullable int with no range check; an absent value stays null rather than 0, and negative
    /// values pass through unchanged.
    /// </summary>
    [JsonPropertyName("precision")] public int? Precision { get; init; }

    [JsonPropertyName("prefix")] public string? Prefix { get; init; }

    [JsonPropertyName("suffix")] public string? Suffix { get; init; }

    [JsonPropertyName("calloutAbove")] public string? CalloutAbove { get; init; }

    [JsonPropertyName("calloutBelow")] public string? CalloutBelow { get; init; }

    [JsonPropertyName("centerMarks")] public bool? CenterMarks { get; init; }

    [JsonPropertyName("displayMode")] public string? DisplayMode { get; init; }

    [JsonPropertyName("tangentEdges")] public string? TangentEdges { get; init; }

    [JsonPropertyName("angleDegrees")] public double? AngleDegrees { get; init; }

    /// <summary>
    /// Entries are kept as sent; nothing here checks them against known names or removes
    /// duplicates.
    /// </summary>
    [JsonPropertyName("clear")] public List<string>? Clear { get; init; }

    [JsonPropertyName("sheetName")] public string? SheetName { get; init; }

    [JsonPropertyName("tableType")] public string? TableType { get; init; }

    [JsonPropertyName("format")] public string? Format { get; init; }

    [JsonPropertyName("overwrite")] public bool? Overwrite { get; init; }

    [JsonPropertyName("reason")] public string? Reason { get; init; }

    [JsonPropertyName("component")] public string? Component { get; init; }

    [JsonPropertyName("entityId")] public string? EntityId { get; init; }

    [JsonPropertyName("entityKind")] public string? EntityKind { get; init; }

    /// <summary>
    /// Same shape rule as Center: a nullable double array of whatever length the JSON provides.
    /// </summary>
    [JsonPropertyName("textOffsetMm")] public double[]? TextOffsetMm { get; init; }

    [JsonPropertyName("bomNumbering")] public string? BomNumbering { get; init; }

    /// <summary>The sheet corner the bill of materials is anchored at.</summary>
    [JsonPropertyName("bomAnchorCorner")] public string? BomAnchorCorner { get; init; }

    /// <summary>The sheet corner a table is anchored at.</summary>
    [JsonPropertyName("tableAnchorCorner")] public string? TableAnchorCorner { get; init; }

    [JsonPropertyName("detailedCutList")] public bool? DetailedCutList { get; init; }

    /// <summary>
    /// Each element is read with BomColumnRequest's own mapping; a missing key gives null, while an
    /// empty JSON array gives an empty list.
    /// </summary>
    [JsonPropertyName("bomColumns")] public List<BomColumnRequest>? BomColumns { get; init; }

    /// <summary>
    /// The only member whose type is not marked nullable and that has no initializer; when
    /// "documentStyle" is absent it holds the default of its declared type, and a value that does
    /// not fit that type's JSON mapping makes deserialization fail.
    /// </summary>
    [JsonPropertyName("documentStyle")] public Program.DocumentStyle DocumentStyle { get; init; }

    [JsonPropertyName("regionCenterMm")] public double[]? RegionCenterMm { get; init; }

    [JsonPropertyName("regionRadiusMm")] public double? RegionRadiusMm { get; init; }

    [JsonPropertyName("depthMm")] public double? DepthMm { get; init; }

    [JsonPropertyName("alignment")] public string? Alignment { get; init; }

    [JsonPropertyName("targetViewName")] public string? TargetViewName { get; init; }

    [JsonPropertyName("entityIds")] public List<string>? EntityIds { get; init; }

    [JsonPropertyName("zeroEntityId")] public string? ZeroEntityId { get; init; }

    [JsonPropertyName("orientation")] public string? Orientation { get; init; }

    [JsonPropertyName("dimensionUnit")] public string? DimensionUnit { get; init; }

    /// <summary>
    /// Nullable int with no range check here; zero and negative values reach handlers unchanged.
    /// </summary>
    [JsonPropertyName("fractionDenominator")] public int? FractionDenominator { get; init; }

    [JsonPropertyName("weldSymbol")] public string? WeldSymbol { get; init; }

    [JsonPropertyName("weldSizeAbove")] public string? WeldSizeAbove { get; init; }

    [JsonPropertyName("weldSizeBelow")] public string? WeldSizeBelow { get; init; }

    [JsonPropertyName("weldTextAbove")] public string? WeldTextAbove { get; init; }

    [JsonPropertyName("weldTextBelow")] public string? WeldTextBelow { get; init; }

    [JsonPropertyName("weldSymmetric")] public bool? WeldSymmetric { get; init; }

    [JsonPropertyName("weldFieldWeld")] public bool? WeldFieldWeld { get; init; }

    /// <summary>
    /// Not checked against TableColumns or the count of TableCells; all three are held exactly as
    /// sent.
    /// </summary>
    [JsonPropertyName("tableRows")] public int? TableRows { get; init; }

    [JsonPropertyName("tableColumns")] public int? TableColumns { get; init; }

    /// <summary>
    /// Elements are read with TableCellRequest's own mapping; null when the key is absent.
    /// </summary>
    [JsonPropertyName("tableCells")] public List<TableCellRequest>? TableCells { get; init; }

    [JsonPropertyName("sheetSize")] public string? SheetSize { get; init; }

    [JsonPropertyName("templatePath")] public string? TemplatePath { get; init; }

    /// <summary>
    /// Path strings are stored as sent; nothing here resolves, normalizes or checks that they
    /// exist.
    /// </summary>
    [JsonPropertyName("modelPath")] public string? ModelPath { get; init; }

    [JsonPropertyName("formatPath")] public string? FormatPath { get; init; }

    [JsonPropertyName("templateSource")] public string? TemplateSource { get; init; }

    [JsonPropertyName("projection")] public string? Projection { get; init; }

    [JsonPropertyName("configuration")] public string? Configuration { get; init; }

    [JsonPropertyName("hideBendLines")] public bool? HideBendLines { get; init; }

    [JsonPropertyName("dimensionBendLines")] public bool? DimensionBendLines { get; init; }

    [JsonPropertyName("cutOffsetMm")] public double? CutOffsetMm { get; init; }

    [JsonPropertyName("holeDiameterMm")] public double? HoleDiameterMm { get; init; }

    [JsonPropertyName("draftingStandard")] public string? DraftingStandard { get; init; }

    /// <summary>
    /// As with the other optional strings, an empty string and null stay distinct: only a missing
    /// key or a JSON null gives null.
    /// </summary>
    [JsonPropertyName("companyName")] public string? CompanyName { get; init; }
}
