namespace Vellafen.Drawings.Contracts.Ddm;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// The shape of one read drawing document. Everything here is data; what
/// could not be read is recorded in <see cref="Ledger"/>.
/// </summary>
public sealed class DrawingDocumentModel
{
    /// <summary>Increment on any breaking change to this payload.</summary>
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("path")]
    public string? Path { get; set; }

    [JsonPropertyName("hostVersion")]
    public string? HostVersion { get; set; }

    [JsonPropertyName("readMs")]
    public long ReadMs { get; set; }

    [JsonPropertyName("activeSheet")]
    public string? ActiveSheet { get; set; }

    [JsonPropertyName("ordinateBases")]
    public List<DdmDimension>? OrdinateBases { get; set; }

    /// <summary>
    /// Returns the first ledger entry whose subject matches exactly, by ordinal comparison, as
    /// "source: diagnostic"; null when nothing is recorded for the subject.
    /// </summary>
    public string? UnreadBecause(string subject)
    {
        DdmReadEntry? entry = Ledger.Find(e => string.Equals(e.Subject, subject, StringComparison.Ordinal));
        return entry is null ? null : $"{entry.Source}: {entry.Diagnostic}";
    }

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>The reader build's assembly version, for diagnostics.</summary>
    [JsonPropertyName("readerVersion")]
    public string ReaderVersion { get; set; } = "";

    [JsonPropertyName("file")]
    public string File { get; set; } = "";

    [JsonPropertyName("capturedAtUtc")]
    public string CapturedAtUtc { get; set; } = "";

    [JsonPropertyName("document")]
    public DdmDocument Document { get; set; } = new();

    [JsonPropertyName("sheets")]
    public List<DdmSheet> Sheets { get; set; } = [];

    [JsonPropertyName("views")]
    public List<DdmView> Views { get; set; } = [];

    [JsonPropertyName("dimensions")]
    public List<DdmDimension> Dimensions { get; set; } = [];

    /// <summary>
    /// Dimensions owned by the sheet rather than by a view, kept apart from Dimensions.
    /// </summary>
    [JsonPropertyName("sheetOwnedDimensions")]
    public List<DdmDimension> SheetOwnedDimensions { get; set; } = [];

    [JsonPropertyName("notes")]
    public List<DdmNote> Notes { get; set; } = [];

    [JsonPropertyName("tables")]
    public List<DdmTable> Tables { get; set; } = [];

    [JsonPropertyName("annotations")]
    public DdmAnnotationFamilies Annotations { get; set; } = new();

    [JsonPropertyName("titleBlock")]
    public DdmTitleBlock TitleBlock { get; set; } = new();

    /// <summary>
    /// What could not be read is recorded here; UnreadBecause looks subjects up in it.
    /// </summary>
    [JsonPropertyName("ledger")]
    public List<DdmReadEntry> Ledger { get; set; } = [];

    [JsonPropertyName("diagnostics")]
    public List<string> Diagnostics { get; set; } = [];

    [JsonPropertyName("readSummary")]
    public DdmReadSummary ReadSummary { get; set; } = new();
}

/// <summary>
/// Counts of read outcomes by status, with unread counts per family.
/// </summary>
public sealed class DdmReadSummary
{
    /// <summary>
    /// The counts Measured, Estimated, Unread and Unsupported count read outcomes by status.
    /// </summary>
    [JsonPropertyName("measured")]
    public int Measured { get; set; }

    [JsonPropertyName("estimated")]
    public int Estimated { get; set; }

    [JsonPropertyName("unread")]
    public int Unread { get; set; }

    [JsonPropertyName("unsupported")]
    public int Unsupported { get; set; }

    /// <summary>
    /// Milliseconds spent per named read phase; omitted when null.
    /// </summary>
    [JsonPropertyName("phasesMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, long>? PhasesMs { get; set; }

    [JsonPropertyName("unreadByFamily")]
    public Dictionary<string, int> UnreadByFamily { get; set; } = new();
}

/// <summary>The document's own settings: drafting standard, units, layers,
/// preferences, text formats and custom properties.</summary>
public sealed class DdmDocument
{
    [JsonPropertyName("draftingStandard")]
    public string? DraftingStandard { get; set; }

    [JsonPropertyName("draftingStandardName")]
    public string? DraftingStandardName { get; set; }

    [JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; set; }

    [JsonPropertyName("unitSystem")]
    public string? UnitSystem { get; set; }

    /// <summary>
    /// Null means the value was not read, as distinct from zero decimals.
    /// </summary>
    [JsonPropertyName("linearDecimals")]
    public int? LinearDecimals { get; set; }

    [JsonPropertyName("angularDecimals")]
    public int? AngularDecimals { get; set; }

    [JsonPropertyName("layers")]
    public List<DdmLayer>? Layers { get; set; }

    [JsonPropertyName("currentLayer")]
    public string? CurrentLayer { get; set; }

    /// <summary>
    /// The document's preferences by key; reads that failed are named in
    /// <see cref="PreferenceReadFailures"/>.
    /// </summary>
    [JsonPropertyName("preferences")]
    public SortedDictionary<string, string> Preferences { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("textFormats")]
    public SortedDictionary<string, DdmTextFormat> TextFormats { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The document's custom properties by name.
    /// </summary>
    [JsonPropertyName("customProperties")]
    public SortedDictionary<string, DdmCustomProperty> CustomProperties { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Why preference reads failed.
    /// </summary>
    [JsonPropertyName("preferenceReadFailures")]
    public List<string> PreferenceReadFailures { get; set; } = [];
}

public sealed class DdmLayer
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Color, Style and Width hold the host's raw integer codes; null means not read.
    /// </summary>
    [JsonPropertyName("color")]
    public int? Color { get; set; }

    [JsonPropertyName("style")]
    public int? Style { get; set; }

    [JsonPropertyName("width")]
    public int? Width { get; set; }

    [JsonPropertyName("visible")]
    public bool? Visible { get; set; }

    [JsonPropertyName("printable")]
    public bool? Printable { get; set; }
}

public sealed class DdmTextFormat
{
    [JsonPropertyName("typeFace")]
    public string? TypeFace { get; set; }

    /// <summary>
    /// Character height is given both in millimetres and in points; either may be null on its own.
    /// </summary>
    [JsonPropertyName("charHeightMm")]
    public double? CharHeightMm { get; set; }

    [JsonPropertyName("charHeightPts")]
    public int? CharHeightPts { get; set; }

    [JsonPropertyName("bold")]
    public bool? Bold { get; set; }

    [JsonPropertyName("italic")]
    public bool? Italic { get; set; }

    [JsonPropertyName("underline")]
    public bool? Underline { get; set; }
}

/// <summary>One sheet: its geometry, formats, title block notes and views.</summary>
public sealed class DdmSheet
{
    /// <summary>
    /// Position of the sheet in the document, distinct from its string Id.
    /// </summary>
    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>The sheet's name, which is its id.</summary>
    [JsonIgnore]
    public string Name => Id;

    [JsonPropertyName("paperSize")]
    public string? PaperSize { get; set; }

    /// <summary>
    /// Sheet size in metres; null when it was not read.
    /// </summary>
    [JsonPropertyName("widthM")]
    public double? WidthM { get; set; }

    [JsonPropertyName("heightM")]
    public double? HeightM { get; set; }

    /// <summary>
    /// Scale is kept as numerator and denominator; for example 1 and 2 give a half-size sheet.
    /// </summary>
    [JsonPropertyName("scaleNumerator")]
    public double? ScaleNumerator { get; set; }

    [JsonPropertyName("scaleDenominator")]
    public double? ScaleDenominator { get; set; }

    [JsonPropertyName("firstAngle")]
    public bool? FirstAngle { get; set; }

    [JsonPropertyName("templateName")]
    public string? TemplateName { get; set; }

    [JsonPropertyName("sheetFormatName")]
    public string? SheetFormatName { get; set; }

    [JsonPropertyName("customPropertyView")]
    public string? CustomPropertyView { get; set; }

    /// <summary>Whether the sheet format is displayed.</summary>
    [JsonPropertyName("formatVisible")]
    public bool? FormatVisible { get; set; }

    /// <summary>
    /// Each array is one format rule in metres.
    /// </summary>
    [JsonPropertyName("formatRulesM")]
    public List<double[]>? FormatRulesM { get; set; }

    /// <summary>The sheet format's sketch-block instances; omitted when
    /// null.</summary>
    [JsonPropertyName("sketchBlocks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DdmSketchBlock>? SketchBlocks { get; set; }

    /// <summary>The sheet format's sketch segments; omitted when
    /// null.</summary>
    [JsonPropertyName("sketchSegments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DdmSketchSegment>? SketchSegments { get; set; }

    /// <summary>
    /// Ids of notes kept in the Notes list, which may be fallback ids when the note has no native
    /// id.
    /// </summary>
    [JsonPropertyName("titleBlockNoteIds")]
    public List<string> TitleBlockNoteIds { get; set; } = [];

    /// <summary>
    /// Ids of views in the Views list; each such view names this sheet in its Sheet.
    /// </summary>
    [JsonPropertyName("viewIds")]
    public List<string> ViewIds { get; set; } = [];
}

/// <summary>One drawing view: its placement, scale, model reference and contents.</summary>
public sealed class DdmView
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Id of the owning sheet.
    /// </summary>
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Type holds the view type by name and TypeRaw the host's integer code for it.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("typeRaw")]
    public int TypeRaw { get; set; }

    [JsonPropertyName("orientationName")]
    public string? OrientationName { get; set; }

    [JsonPropertyName("refModel")]
    public string? RefModel { get; set; }

    [JsonPropertyName("refModelFile")]
    public string? RefModelFile { get; set; }

    /// <summary>Whether the referenced model is an assembly.</summary>
    [JsonPropertyName("refModelIsAssembly")]
    public bool? RefModelIsAssembly { get; set; }

    [JsonPropertyName("referencedConfiguration")]
    public string? ReferencedConfiguration { get; set; }

    [JsonPropertyName("exploded")]
    public bool? Exploded { get; set; }

    /// <summary>Whether the view's model was not loaded at read time;
    /// omitted when null.</summary>
    [JsonPropertyName("modelUnloaded")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ModelUnloaded { get; set; }

    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }   // x, y of view origin in sheet space

    /// <summary>The view's sheet-space placement transform.</summary>
    [JsonPropertyName("xform")]
    public double[]? Xform { get; set; }

    /// <summary>The model-to-view transform.</summary>
    [JsonPropertyName("modelToView")]
    public double[]? ModelToView { get; set; }

    /// <summary>The view's bodies; omitted when null.</summary>
    [JsonPropertyName("bodies")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DdmViewBody>? Bodies { get; set; }

    /// <summary>The view's sketches.</summary>
    [JsonPropertyName("sketches")]
    public List<DdmViewSketch>? Sketches { get; set; }

    /// <summary>The placements of this view's sketches; omitted when
    /// null.</summary>
    [JsonPropertyName("sketchBlocks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DdmSketchBlock>? SketchBlocks { get; set; }

    /// <summary>
    /// A single decimal scale, unlike the sheet's numerator and denominator pair.
    /// </summary>
    [JsonPropertyName("scaleDecimal")]
    public double? ScaleDecimal { get; set; }

    /// <summary>
    /// UseSheetScale and UseParentScale say where ScaleDecimal comes from; null when not read.
    /// </summary>
    [JsonPropertyName("useSheetScale")]
    public bool? UseSheetScale { get; set; }

    [JsonPropertyName("useParentScale")]
    public bool? UseParentScale { get; set; }

    /// <summary>
    /// View outline in sheet space, in metres.
    /// </summary>
    [JsonPropertyName("outlineM")]
    public double[]? OutlineM { get; set; }

    /// <summary>The view's display mode.</summary>
    [JsonPropertyName("displayMode")]
    public string? DisplayMode { get; set; }

    /// <summary>Whether edges are shown in shaded mode.</summary>
    [JsonPropertyName("edgesInShadedMode")]
    public bool? EdgesInShadedMode { get; set; }

    /// <summary>Per-view "projected dimensions" preference.</summary>
    [JsonPropertyName("projectedDimensions")]
    public bool? ProjectedDimensions { get; set; }

    [JsonPropertyName("baseViewName")]
    public string? BaseViewName { get; set; }

    /// <summary>The view's alignment.</summary>
    [JsonPropertyName("alignment")]
    public string? Alignment { get; set; }

    /// <summary>Whether the view shows a sheet-metal flat pattern.</summary>
    [JsonPropertyName("isFlatPattern")]
    public bool? IsFlatPattern { get; set; }

    /// <summary>The reference circle of a detail view.</summary>
    [JsonPropertyName("detail")]
    public DdmDetailCircle? Detail { get; set; }

    /// <summary>
    /// Present only on detail views, together with Detail.
    /// </summary>
    [JsonPropertyName("detailSubject")]
    public DdmDetailSubject? DetailSubject { get; set; }

    [JsonPropertyName("sectionLines")]
    public List<DdmSectionLine> SectionLines { get; set; } = [];

    [JsonPropertyName("polylines")]
    public DdmPolylineSet? Polylines { get; set; }

    /// <summary>
    /// Dimension, annotation and note counts; null when the count was not read, not zero.
    /// </summary>
    [JsonPropertyName("dimensionCount")]
    public int? DimensionCount { get; set; }

    [JsonPropertyName("annotationCount")]
    public int? AnnotationCount { get; set; }

    [JsonPropertyName("noteCount")]
    public int? NoteCount { get; set; }

    /// <summary>
    /// Names of components hidden in this view; empty when none are.
    /// </summary>
    [JsonPropertyName("hiddenComponents")]
    public List<string> HiddenComponents { get; set; } = [];

    /// <summary>The names of the model features the view shows; null when they were not read.</summary>
    [JsonPropertyName("features")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Features { get; set; }
}

/// <summary>One instance of a sketch block, on a sheet or on a view: its
/// placement, its notes and its segment counts.</summary>
public sealed class DdmSketchBlock
{
    /// <summary>Name of the sketch definition this instance places.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>Position of the instance's placement origin.</summary>
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }

    /// <summary>The instance's placement scale.</summary>
    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    /// <summary>The instance's rotation in radians.</summary>
    [JsonPropertyName("angleRad")]
    public double? AngleRad { get; set; }

    /// <summary>The notes in this sketch.</summary>
    [JsonPropertyName("notes")]
    public List<DdmNote> Notes { get; set; } = [];

    /// <summary>How many segments the sketch owns, by kind.</summary>
    [JsonPropertyName("geometry")]
    public SortedDictionary<string, int> Geometry { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One sketch segment in the sketch's own frame.</summary>
public sealed class DdmSketchSegment
{
    /// <summary>
    /// Segment kind as text; LineM is filled only for kinds that have a line.
    /// </summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>Line endpoints [x0, y0, x1, y1]; null for segments without
    /// a line.</summary>
    [JsonPropertyName("lineM")]
    public double[]? LineM { get; set; }

    /// <summary>
    /// Null when not read, as distinct from false.
    /// </summary>
    [JsonPropertyName("construction")]
    public bool? Construction { get; set; }

    /// <summary>
    /// Layer name, which may be matched against DdmDocument.Layers by name.
    /// </summary>
    [JsonPropertyName("layer")]
    public string? Layer { get; set; }
}

/// <summary>
/// A detail view's circle on its parent view: centre, radius and labels.
/// </summary>
public sealed class DdmDetailCircle
{
    /// <summary>The detail circle's centre in parent-view coordinates.</summary>
    [JsonPropertyName("centerView")]
    public double[]? CenterView { get; set; }

    /// <summary>The detail circle's radius in parent-view units.</summary>
    [JsonPropertyName("radiusView")]
    public double? RadiusView { get; set; }

    /// <summary>The detail circle's labels.</summary>
    [JsonPropertyName("labels")]
    public List<string> Labels { get; set; } = [];
}
