using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Qa;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The planned sheet handed to renderers; a null from JSON is only guarded for Meta, every other
/// non-nullable member may still arrive null.
/// </summary>
public sealed class DrawingPlan
{
    private readonly DrawingMeta _meta = new();

    [JsonPropertyName("meta")]
    public DrawingMeta Meta
    {
        // Reads never return null: the backing field starts filled and the setter replaces null.
        get => _meta;
        // An explicit "meta": null in JSON lands here and is swapped for an empty meta, so the
        // derived properties below can read Meta without a null check.
        init => _meta = value ?? new DrawingMeta();
    }

    [JsonPropertyName("annotationPolicy")]
    public AnnotationPolicy AnnotationPolicy { get; init; }

    [JsonPropertyName("titleBlock")]
    public TitleBlockPlan TitleBlock { get; init; }

    [JsonPropertyName("revisionTable")]
    public RevisionTablePlan RevisionTable { get; init; }

    [JsonPropertyName("bom")]
    public BomTablePlan Bom { get; init; }

    [JsonPropertyName("balloons")]
    public BalloonPlan Balloons { get; init; }

    /// <summary>
    /// The checked outcome of ballooning against the table it points at. Null on a drawing
    /// without a BOM.
    /// </summary>
    [JsonPropertyName("partsListFit")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PartsListFit? PartsListFit { get; init; }

    /// <summary>
    /// The drawing's own month and revision letter. Null when no authority names either.
    /// </summary>
    [JsonPropertyName("dates")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateConvention? Dates { get; init; }

    /// <summary>
    /// Geometry tables already present on the carried source sheet. Null when there are none.
    /// </summary>
    [JsonPropertyName("carriedTables")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CarriedTablesPlan? CarriedTables { get; init; }

    /// <summary>
    /// Settable after construction and has no default, so it is null until assigned or read from
    /// JSON.
    /// </summary>
    [JsonPropertyName("keepOuts")]
    public List<KeepOutZone> KeepOuts { get; set; }

    [JsonPropertyName("sheets")]
    public List<DrawingSheetPlan> Sheets { get; init; } = [];

    [JsonPropertyName("datumScheme")]
    public DatumSchemePlan? DatumScheme { get; init; }

    [JsonPropertyName("metadata")]
    public MetadataProfile? Metadata { get; set; }

    [JsonPropertyName("qaChecks")]
    public List<string> QaChecks { get; init; } = [];

    [JsonPropertyName("requested")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RequestedOutcome? Requested { get; set; }

    /// <summary>
    /// No default: null when the JSON omits the key, not an empty list.
    /// </summary>
    [JsonPropertyName("geometricTolerances")]
    public List<PlannedGeometricTolerance> GeometricTolerances { get; set; }

    /// <summary>
    /// No default: null when the JSON omits the key, not an empty list.
    /// </summary>
    [JsonPropertyName("surfaceFinishes")]
    public List<PlannedSurfaceFinish> SurfaceFinishes { get; set; }

    /// <summary>
    /// Has no JsonPropertyName, so it serializes under the member name "Program" unless naming
    /// options change it; its DocumentStyle outranks ReferenceStyle in CopiedDocumentStyle.
    /// </summary>
    public Vellafen.Drawings.Contracts.Program.DrawingProgram? Program { get; set; }

    [JsonPropertyName("referenceStyle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vellafen.Drawings.Contracts.Program.DocumentStyle? ReferenceStyle { get; set; }

    /// <summary>
    /// What the reference drawing's own standard does — units, projection, fonts, text sizes —
    /// derived from the dimensions it already carries and its own
    /// <c>swDwgGeneralTolerancesInUnits</c> table. Null when there are no references or none carried
    /// recoverable values.
    /// </summary>
    [JsonPropertyName("referenceValues")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceValuesPlan? ReferenceValues { get; init; }

    /// <summary>
    /// Standard wordings read off the carried references' notes. Null when nothing was carried.
    /// </summary>
    [JsonPropertyName("referenceNotes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ReferenceNotesPlan? ReferenceNotes { get; init; }

    /// <summary>
    /// Per-view <c>1:n</c>/<c>n:1</c> scale labels the reference drawings draw under each view.
    /// Null when nothing was carried or no carried label matches a placed view.
    /// </summary>
    [JsonPropertyName("viewScaleLabels")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ViewScaleLabelPlan? ViewScaleLabels { get; init; }

    /// <summary>
    /// Tolerance text stamped onto the sheet format's print-only tolerance cells, keyed by the
    /// cell's value label (<c>X.XXX</c> / <c>X.XX</c> / <c>X.X</c>); null when the format kept them.
    /// </summary>
    [JsonPropertyName("tolerancesTheFormatPrints")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string>? TolerancesTheFormatPrints { get; init; }

    /// <summary>The style a drawing actually carries — the program's style wins over the reference style.</summary>
    [JsonIgnore]
    public Vellafen.Drawings.Contracts.Program.DocumentStyle? CopiedDocumentStyle =>
        Program?.DocumentStyle ?? ReferenceStyle;

    /// <summary>
    /// True when the carried document style names a sheet format file.
    /// </summary>
    [JsonIgnore]
    public bool CarriesTheReferencesFormat =>
        CopiedDocumentStyle?.SheetFormatFile is { Length: > 0 };

    /// <summary>
    /// True when the resolved template draws the title, revisions, BOM, and notes on its own
    /// sheet, as decided by <see cref="TemplateTier.HoldsItsOwnSheet"/> from the meta's template
    /// choice, source and path.
    /// </summary>
    [JsonIgnore]
    public bool TemplateHoldsItsOwnSheet =>
        TemplateTier.HoldsItsOwnSheet(
            Meta.TemplateChoice, Meta.TemplateSource, Meta.TemplatePath);
}
