using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// What the drawing says about itself: its sheets, views, notes, tables
/// and annotations as read from the file.
public sealed class DrawingStructure
{
    /// <summary>
    /// Only Path may be null; every collection starts empty so a consumer can enumerate without
    /// null checks, and File defaults to an empty string.
    /// </summary>
    [JsonPropertyName("path")] public string? Path { get; set; }
    /// <summary>
    /// The JSON names are the serialized contract; renaming a property is harmless, but changing a
    /// JsonPropertyName string breaks stored data and readers.
    /// </summary>
    [JsonPropertyName("file")] public string File { get; set; } = "";
    /// <summary>
    /// Deserializing JSON without a given key keeps these initializers, so missing families read as
    /// empty; IncompleteReads is the only way to tell a cut-short read from a truly empty one.
    /// </summary>
    [JsonPropertyName("sheets")] public List<DrawingSheetInfo> Sheets { get; set; } = [];
    /// <summary>
    /// Views sit in their own list rather than under each sheet; the dimension counts key back to
    /// them by view in DimensionCountByView.
    /// </summary>
    [JsonPropertyName("views")] public List<DrawingViewInfo> Views { get; set; } = [];
    /// <summary>
    /// Each note's placement, when known, goes in NotePlacements; nothing in this type keeps the
    /// two lists the same length or order.
    /// </summary>
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = [];
    /// Number of dimensions in each view, keyed by view.
    [JsonPropertyName("dimensionCountByView")] public Dictionary<string, int> DimensionCountByView { get; set; } = new();
    /// <summary>
    /// Null when no guess was made, which a consumer should not read the same as a particular
    /// projection.
    /// </summary>
    [JsonPropertyName("projectionGuess")] public string? ProjectionGuess { get; set; }
    /// Units read from the drawing itself.
    [JsonPropertyName("units")] public DrawingUnits? Units { get; set; }
    /// The drawing's own title-block values, keyed by field.
    [JsonPropertyName("titleBlock")] public Dictionary<string, string> TitleBlock { get; set; } = new();
    /// Title-block fields this drawing ties to its model.
    [JsonPropertyName("linkedTitleBlockFields")] public List<string> LinkedTitleBlockFields { get; set; } = [];
    /// Tables on the drawing; see DrawingTableInfo.
    [JsonPropertyName("tables")] public List<DrawingTableInfo> Tables { get; set; } = [];
    /// Where each note sits on its sheet; see AnnotationPlacement.
    [JsonPropertyName("notePlacements")] public List<AnnotationPlacement> NotePlacements { get; set; } = [];
    /// Where each dimension sits on its sheet; see DimensionPlacement.
    [JsonPropertyName("dimensionPlacements")] public List<DimensionPlacement> DimensionPlacements { get; set; } = [];
    /// Geometric tolerances; see GeometricToleranceInfo.
    [JsonPropertyName("geometricTolerances")] public List<GeometricToleranceInfo> GeometricTolerances { get; set; } = [];
    /// Datum feature tags; see DatumTagInfo.
    [JsonPropertyName("datumTags")] public List<DatumTagInfo> DatumTags { get; set; } = [];
    /// Datum targets; see DatumTargetInfo.
    [JsonPropertyName("datumTargets")] public List<DatumTargetInfo> DatumTargets { get; set; } = [];
    /// Datum origins; see DatumOriginInfo.
    [JsonPropertyName("datumOrigins")] public List<DatumOriginInfo> DatumOrigins { get; set; } = [];
    /// Surface finish symbols; see SurfaceFinishInfo.
    [JsonPropertyName("surfaceFinishes")] public List<SurfaceFinishInfo> SurfaceFinishes { get; set; } = [];
    /// Weld symbols; see WeldSymbolInfo.
    [JsonPropertyName("weldSymbols")] public List<WeldSymbolInfo> WeldSymbols { get; set; } = [];
    /// Center lines; see CenterLineInfo.
    [JsonPropertyName("centerLines")] public List<CenterLineInfo> CenterLines { get; set; } = [];
    /// Center marks as drawn; see CenterMarkStyleObservation.
    [JsonPropertyName("centerMarkStyles")] public List<CenterMarkStyleObservation> CenterMarkStyles { get; set; } = [];
    /// Section lining and cross hatching patterns as drawn; see
    /// HatchStyleObservation.
    [JsonPropertyName("hatchStyles")] public List<HatchStyleObservation> HatchStyles { get; set; } = [];
    /// Symbols on the drawing; see DrawingSymbolInfo.
    [JsonPropertyName("symbols")] public List<DrawingSymbolInfo> Symbols { get; set; } = [];
    /// Text-style observations; see TextStyleObservation.
    [JsonPropertyName("textStyles")] public List<TextStyleObservation> TextStyles { get; set; } = [];
    /// A short statement for each thing the reader decoded but could not place
    /// with certainty. Empty when the drawing read cleanly.
    [JsonPropertyName("diagnostics")] public List<string> Diagnostics { get; set; } = [];
    /// The record families whose read was cut short, named e.g. "dimensions";
    /// a consumer treats their data as absent rather than as empty (see
    /// ReadWasComplete).
    [JsonPropertyName("incompleteReads")] public List<string> IncompleteReads { get; set; } = [];

    /// True when none of the named record families is listed as incomplete,
    /// compared ignoring case.
    public bool ReadWasComplete(params string[] families) =>
        !families.Any(family => IncompleteReads.Contains(family, StringComparer.OrdinalIgnoreCase));
}
