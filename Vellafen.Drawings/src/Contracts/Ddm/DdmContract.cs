/*
 * Plain data contracts for a drawing document, serialised with System.Text.Json under the fixed
 * camelCase keys given by each JsonPropertyName. The types hold no behaviour beyond three computed
 * properties: DdmAttachment.Resolved, DdmNote.HasLeader (which builds on Resolved) and
 * DdmParagraph.IsPlain. DdmDimension and DdmNote both implement IDdmLayered and share the same
 * attachment and display-data types. Collections start empty, so a key missing from the JSON
 * yields an empty list rather than null. Several array properties instead default to null! and
 * stay null when their key is absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Ddm;

/// <summary>
/// Describes one drawing subject. The singular Component, Feature and FeatureType sit beside plural
/// lists of the same kinds, and nothing in these types keeps the two in step.
/// </summary>
public sealed class DdmDetailSubject
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    [JsonPropertyName("parentView")]
    public string? ParentView { get; set; }
    [JsonPropertyName("entityCount")]
    public int EntityCount { get; set; }
    /// <summary>
    /// Non-nullable with an empty-string default, so a subject read without a "scope" key has Scope
    /// == "" rather than null.
    /// </summary>
    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "";
    [JsonPropertyName("component")]
    public string? Component { get; set; }
    [JsonPropertyName("feature")]
    public string? Feature { get; set; }
    [JsonPropertyName("featureType")]
    public string? FeatureType { get; set; }
    /// <summary>
    /// The four lists are initialised to empty, so callers can enumerate them without a null check
    /// when the key is absent.
    /// </summary>
    [JsonPropertyName("components")]
    public List<string> Components { get; set; } = [];
    [JsonPropertyName("features")]
    public List<string> Features { get; set; } = [];
    [JsonPropertyName("featureTypes")]
    public List<string> FeatureTypes { get; set; } = [];
    [JsonPropertyName("bodies")]
    public List<string> Bodies { get; set; } = [];
}

/// <summary>
/// Holds one set of polylines both as a flat Raw array and as per-entity Entities. RawLength,
/// PaddingValues and Decoded are plain stored values that no code here derives from Raw or
/// Entities.
/// </summary>
public sealed class DdmPolylineSet
{
    /// <summary>
    /// Defaults to "view" when the JSON has no "space" key; any other string is stored as given.
    /// </summary>
    [JsonPropertyName("space")]
    public string Space { get; set; } = "view";
    [JsonPropertyName("rawLength")]
    public int RawLength { get; set; }
    /// <summary>
    /// Declared non-nullable but initialised with null!, so Raw stays null if "raw" is missing; the
    /// same holds for BboxView and BboxSheetM.
    /// </summary>
    [JsonPropertyName("raw")]
    public double[] Raw { get; set; } = null!;
    [JsonPropertyName("paddingValues")]
    public int PaddingValues { get; set; }
    [JsonPropertyName("decoded")]
    public bool Decoded { get; set; }
    [JsonPropertyName("entities")]
    public List<DdmPolyline> Entities { get; set; } = [];
    /// <summary>
    /// BboxView and BboxSheetM are separate arrays with no length or ordering rule enforced here.
    /// </summary>
    [JsonPropertyName("bboxView")]
    public double[] BboxView { get; set; } = null!;
    [JsonPropertyName("bboxSheetM")]
    public double[] BboxSheetM { get; set; } = null!;
}

/// <summary>
/// One decoded polyline entity. Style and Geometry default to null! and stay null when absent,
/// while Points defaults to an empty array.
/// </summary>
public sealed class DdmPolyline
{
    [JsonPropertyName("entityType")]
    public int EntityType { get; set; }
    [JsonPropertyName("entityId")]
    public int EntityId { get; set; }
    [JsonPropertyName("style")]
    public double[] Style { get; set; } = null!;
    [JsonPropertyName("geometry")]
    public double[] Geometry { get; set; } = null!;
    [JsonPropertyName("points")]
    public double[] Points { get; set; } = [];
    /// <summary>
    /// PointCount is stored independently; nothing in this type ties it to Points.Length or to a
    /// stride within Points.
    /// </summary>
    [JsonPropertyName("pointCount")]
    public int PointCount { get; set; }
}

/// <summary>
/// A dimension placed in a view on a sheet. Nearly every descriptive field is nullable, so absent
/// JSON keys come through as null rather than false, zero or an empty string. Id, View, Sheet and
/// AttachmentStatus are the exceptions and default to "".
/// </summary>
public sealed class DdmDimension : IDdmLayered
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("view")]
    public string View { get; set; } = "";
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = "";
    [JsonPropertyName("ordinal")]
    public int Ordinal { get; set; }
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    [JsonPropertyName("typeRaw")]
    public int? TypeRaw { get; set; }
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("fullName")]
    public string? FullName { get; set; }
    [JsonPropertyName("owningFeature")]
    public string? OwningFeature { get; set; }
    [JsonPropertyName("owningDocument")]
    public string? OwningDocument { get; set; }
    /// <summary>
    /// Value, SystemValueMm and OverrideValue are nullable doubles, so a missing number (null)
    /// stays distinct from a real 0.0.
    /// </summary>
    [JsonPropertyName("value")]
    public double? Value { get; set; }
    [JsonPropertyName("systemValueMm")]
    public double? SystemValueMm { get; set; }
    [JsonPropertyName("displayText")]
    public string? DisplayText { get; set; }
    [JsonPropertyName("prefix")]
    public string? Prefix { get; set; }
    [JsonPropertyName("suffix")]
    public string? Suffix { get; set; }
    [JsonPropertyName("calloutAbove")]
    public string? CalloutAbove { get; set; }
    [JsonPropertyName("calloutBelow")]
    public string? CalloutBelow { get; set; }
    [JsonPropertyName("lowerText")]
    public string? LowerText { get; set; }
    /// <summary>
    /// The nullable bools here can be read as three-state: true, false, or null when the key was
    /// absent.
    /// </summary>
    [JsonPropertyName("showsValue")]
    public bool? ShowsValue { get; set; }
    [JsonPropertyName("overrideValue")]
    public double? OverrideValue { get; set; }
    [JsonPropertyName("showParenthesis")]
    public bool? ShowParenthesis { get; set; }
    [JsonPropertyName("inspection")]
    public bool? Inspection { get; set; }
    [JsonPropertyName("markedForDrawing")]
    public bool? MarkedForDrawing { get; set; }
    [JsonPropertyName("isReference")]
    public bool? IsReference { get; set; }
    [JsonPropertyName("isHoleCallout")]
    public bool? IsHoleCallout { get; set; }
    /// <summary>
    /// Only set when the JSON carries a "holeCalloutDefinition" object; no code here links it to
    /// IsHoleCallout.
    /// </summary>
    [JsonPropertyName("holeCalloutDefinition")]
    public DdmCalloutDefinition? HoleCalloutDefinition { get; set; }
    [JsonPropertyName("isDangling")]
    public bool? IsDangling { get; set; }
    [JsonPropertyName("visible")]
    public string? Visible { get; set; }
    [JsonPropertyName("isDriven")]
    public bool? IsDriven { get; set; }
    [JsonPropertyName("diametric")]
    public bool? Diametric { get; set; }
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }
    [JsonPropertyName("protocol")]
    public DimensionProtocol? Protocol { get; set; }
    [JsonPropertyName("displayData")]
    public DdmDisplayData? DisplayData { get; set; }
    [JsonPropertyName("textBoxM")]
    public double[]? TextBoxM { get; set; }
    /// <summary>
    /// Each entry's Resolved flag depends only on its Kind string.
    /// </summary>
    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];
    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
    [JsonPropertyName("layer")]
    public string? Layer { get; set; }
    [JsonPropertyName("layerOverride")]
    public int? LayerOverride { get; set; }
    [JsonPropertyName("color")]
    public int? Color { get; set; }
}

/// <summary>
/// Unlike the nullable prefix, suffix and callout strings on DdmDimension, these four default to ""
/// and are non-nullable.
/// </summary>
public sealed class DdmCalloutDefinition
{
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "";
    [JsonPropertyName("suffix")]
    public string Suffix { get; set; } = "";
    [JsonPropertyName("calloutAbove")]
    public string CalloutAbove { get; set; } = "";
    [JsonPropertyName("calloutBelow")]
    public string CalloutBelow { get; set; } = "";
}

/// <summary>
/// One link from an annotation to model or sketch geometry. Kind is the only field that feeds
/// logic: it decides Resolved, which DdmNote.HasLeader then consults.
/// </summary>
public sealed class DdmAttachment
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison against the single literal "unresolved". For
    /// example, Kind "unresolved" gives false, while "Unresolved" and the default "" both give
    /// true. Marked JsonIgnore, so it is neither written nor read.
    /// </summary>
    [JsonIgnore]
    public bool Resolved => !string.Equals(Kind, "unresolved", System.StringComparison.Ordinal);

    [JsonPropertyName("component")]
    public string? Component { get; set; }
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; set; }
    [JsonPropertyName("feature")]
    public string? Feature { get; set; }
    [JsonPropertyName("featureType")]
    public string? FeatureType { get; set; }
    [JsonPropertyName("body")]
    public string? Body { get; set; }
    /// <summary>
    /// The adjacent feature and feature-type lists are parallel only by name; no code here checks
    /// that their lengths match.
    /// </summary>
    [JsonPropertyName("adjacentFeatures")]
    public List<string> AdjacentFeatures { get; set; } = [];
    [JsonPropertyName("adjacentFeatureTypes")]
    public List<string> AdjacentFeatureTypes { get; set; } = [];
    [JsonPropertyName("curve")]
    public string? Curve { get; set; }
    [JsonPropertyName("curveParams")]
    public double[]? CurveParams { get; set; }
    [JsonPropertyName("pointM")]
    public double[]? PointM { get; set; }
    [JsonPropertyName("inViewSketch")]
    public bool? InViewSketch { get; set; }
    [JsonPropertyName("construction")]
    public bool? Construction { get; set; }
    [JsonPropertyName("sketch")]
    public string? Sketch { get; set; }
    [JsonPropertyName("selectType")]
    public string? SelectType { get; set; }
}

/// <summary>
/// Drawn output of an annotation. Texts are typed objects, while lines, arrowheads, arcs and
/// polylines are bare double arrays whose layout is not fixed by this type.
/// </summary>
public sealed class DdmDisplayData
{
    [JsonPropertyName("texts")]
    public List<DdmDisplayText> Texts { get; set; } = [];
    [JsonPropertyName("lines")]
    public List<double[]> Lines { get; set; } = [];
    [JsonPropertyName("arrowheads")]
    public List<double[]> Arrowheads { get; set; } = [];
    [JsonPropertyName("arcs")]
    public List<double[]> Arcs { get; set; } = [];
    [JsonPropertyName("polylines")]
    public List<double[]> Polylines { get; set; } = [];
}

/// <summary>
/// One positioned text run. Every numeric field is nullable, so absent height, angle or box size
/// come through as null rather than 0.
/// </summary>
public sealed class DdmDisplayText
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }
    [JsonPropertyName("heightM")]
    public double? HeightM { get; set; }
    [JsonPropertyName("angleRad")]
    public double? AngleRad { get; set; }
    [JsonPropertyName("refPosition")]
    public int? RefPosition { get; set; }
    [JsonPropertyName("boxWidthM")]
    public double? BoxWidthM { get; set; }
    [JsonPropertyName("boxHeightM")]
    public double? BoxHeightM { get; set; }
}

/// <summary>
/// A note on a sheet, optionally owned by a view and optionally linked to model text. HasLeader is
/// derived from LeaderCount and Attachments. Paragraphs and Attachments start empty when missing.
/// </summary>
public sealed class DdmNote : IDdmLayered
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = "";
    [JsonPropertyName("ownerKind")]
    public string OwnerKind { get; set; } = "";
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; set; }
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    [JsonPropertyName("linkedText")]
    public string? LinkedText { get; set; }
    /// <summary>The path of the model whose property the note's text is linked to; null when it is linked to none.</summary>
    [JsonPropertyName("modelPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModelPath { get; set; }
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }
    [JsonPropertyName("extentM")]
    public double[]? ExtentM { get; set; }
    [JsonPropertyName("attachM")]
    public double[]? AttachM { get; set; }
    [JsonPropertyName("leaderCount")]
    public int? LeaderCount { get; set; }
    /// <summary>
    /// True only when LeaderCount is a positive number and at least one attachment is resolved. For
    /// example, LeaderCount null or 0 gives false, and LeaderCount 2 with every attachment of Kind
    /// "unresolved" also gives false. It has a getter but no setter, so System.Text.Json writes it
    /// under "hasLeader" and by default skips it on read.
    /// </summary>
    [JsonPropertyName("hasLeader")]
    public bool HasLeader => LeaderCount is > 0 && Attachments.Exists(attachment => attachment.Resolved);
    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];
    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
    [JsonPropertyName("visible")]
    public string? Visible { get; set; }
    [JsonPropertyName("isDangling")]
    public bool? IsDangling { get; set; }
    [JsonPropertyName("isBalloon")]
    public bool? IsBalloon { get; set; }
    [JsonPropertyName("balloonStyle")]
    public int? BalloonStyle { get; set; }
    [JsonPropertyName("balloonSize")]
    public int? BalloonSize { get; set; }
    [JsonPropertyName("balloonTextKind")]
    public int? BalloonTextKind { get; set; }
    /// <summary>
    /// FormatOwned, TextFormat and Justification are stored as read; no code here makes TextFormat
    /// depend on FormatOwned.
    /// </summary>
    [JsonPropertyName("formatOwned")]
    public bool? FormatOwned { get; set; }
    [JsonPropertyName("textFormat")]
    public DdmTextFormat? TextFormat { get; set; }
    [JsonPropertyName("justification")]
    public int? Justification { get; set; }
    [JsonPropertyName("paragraphs")]
    public List<DdmParagraph> Paragraphs { get; set; } = [];
    [JsonPropertyName("displayData")]
    public DdmDisplayData? DisplayData { get; set; }
    [JsonPropertyName("layer")]
    public string? Layer { get; set; }
    [JsonPropertyName("layerOverride")]
    public int? LayerOverride { get; set; }
    [JsonPropertyName("color")]
    public int? Color { get; set; }
}

/// <summary>
/// Layout settings of one note paragraph. The distances whose names end in M are doubles, while
/// NumberingType, ParagraphType, Type and Format are raw integers with no named values besides
/// Plain.
/// </summary>
public sealed class DdmParagraph
{
    /// <summary>Observed sentinel on a paragraph with no list structure.</summary>
    public const int Plain = -1;

    [JsonPropertyName("numberingType")]
    public int NumberingType { get; set; }
    /// <summary>
    /// Defaults to Plain, so a paragraph read without "paragraphType" counts as plain for IsPlain.
    /// </summary>
    [JsonPropertyName("paragraphType")]
    public int ParagraphType { get; set; } = Plain;
    [JsonPropertyName("startAt")]
    public int StartAt { get; set; }
    [JsonPropertyName("type")]
    public int Type { get; set; }
    [JsonPropertyName("format")]
    public int Format { get; set; }
    [JsonPropertyName("firstLineIndentM")]
    public double FirstLineIndentM { get; set; }
    [JsonPropertyName("indentM")]
    public double IndentM { get; set; }
    [JsonPropertyName("indentIncrementM")]
    public double IndentIncrementM { get; set; }
    [JsonPropertyName("paragraphSpacing")]
    public double ParagraphSpacing { get; set; }
    [JsonPropertyName("lineSpacing")]
    public double LineSpacing { get; set; }

    /// <summary>
    /// Compares both indents to exactly 0.0 with no tolerance. For example, ParagraphType -1 with
    /// IndentM 0.0001 is not plain. Spacing, numbering and format fields are not considered.
    /// Excluded from JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsPlain =>
        ParagraphType == Plain && FirstLineIndentM == 0.0 && IndentM == 0.0;
}

/// <summary>
/// Four integer coordinates stored as given; no code here checks their order or range.
/// </summary>
public sealed class DdmMergedCell
{
    [JsonPropertyName("row")]
    public int Row { get; set; }
    [JsonPropertyName("column")]
    public int Column { get; set; }
    [JsonPropertyName("withRow")]
    public int WithRow { get; set; }
    [JsonPropertyName("withColumn")]
    public int WithColumn { get; set; }
}

/// <summary>
/// A bill of materials with its columns and rows. Name, Type and Numbering are nullable strings,
/// and DetailedCutList is a nullable bool left null when absent.
/// </summary>
public sealed class DdmBom
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    [JsonPropertyName("numbering")]
    public string? Numbering { get; set; }
    [JsonPropertyName("detailedCutList")]
    public bool? DetailedCutList { get; set; }
    [JsonPropertyName("columns")]
    public List<DdmBomColumn> Columns { get; set; } = [];
    [JsonPropertyName("rows")]
    public List<DdmBomRow> Rows { get; set; } = [];
}

/// <summary>
/// Row is an integer stored as read. Components defaults to an empty list, and CutListBody defaults
/// to false when absent.
/// </summary>
public sealed class DdmBomRow
{
    [JsonPropertyName("row")]
    public int Row { get; set; }
    [JsonPropertyName("item")]
    public string? Item { get; set; }
    [JsonPropertyName("partName")]
    public string? PartName { get; set; }
    [JsonPropertyName("cutListBody")]
    public bool CutListBody { get; set; }
    [JsonPropertyName("components")]
    public List<string> Components { get; set; } = [];
}

/// <summary>
/// A text cell read from a sheet's title block, keyed by Sheet and NoteId, which both default to
/// "". It carries the same text and position keys as DdmNote.
/// </summary>
public sealed class DdmTitleBlockCell
{
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = "";
    [JsonPropertyName("noteId")]
    public string NoteId { get; set; } = "";
    [JsonPropertyName("text")]
    public string? Text { get; set; }
    [JsonPropertyName("linkedText")]
    public string? LinkedText { get; set; }
    [JsonPropertyName("positionM")]
    public double[]? PositionM { get; set; }
    [JsonPropertyName("extentM")]
    public double[]? ExtentM { get; set; }
}

/// <summary>
/// Groups lists of annotation records, each empty by default. IncompleteFamilies is a separate list
/// of strings, and no code here ties its entries to the other lists.
/// </summary>
public sealed class DdmAnnotationFamilies
{
    [JsonPropertyName("geometricTolerances")]
    public List<GeometricToleranceInfo> GeometricTolerances { get; set; } = [];
    [JsonPropertyName("datumTags")]
    public List<DatumTagInfo> DatumTags { get; set; } = [];
    [JsonPropertyName("datumTargets")]
    public List<DatumTargetInfo> DatumTargets { get; set; } = [];
    [JsonPropertyName("datumOrigins")]
    public List<DatumOriginInfo> DatumOrigins { get; set; } = [];
    [JsonPropertyName("surfaceFinishes")]
    public List<SurfaceFinishInfo> SurfaceFinishes { get; set; } = [];
    [JsonPropertyName("weldSymbols")]
    public List<WeldSymbolInfo> WeldSymbols { get; set; } = [];
    [JsonPropertyName("centerLines")]
    public List<CenterLineInfo> CenterLines { get; set; } = [];
    [JsonPropertyName("centerMarkStyles")]
    public List<CenterMarkStyleObservation> CenterMarkStyles { get; set; } = [];
    [JsonPropertyName("hatchStyles")]
    public List<HatchStyleObservation> HatchStyles { get; set; } = [];
    [JsonPropertyName("symbols")]
    public List<DrawingSymbolInfo> Symbols { get; set; } = [];
    [JsonPropertyName("textStyles")]
    public List<TextStyleObservation> TextStyles { get; set; } = [];
    [JsonPropertyName("incompleteFamilies")]
    public List<string> IncompleteFamilies { get; set; } = [];
}
