/*
 * Declares the plain records that carry what a drawing shows as JSON: dimension placements and
 * their writing protocol, tables, geometric tolerances with frames and datums, datum tags, targets
 * and origins, surface finish and weld symbols, center lines, loose symbols, and per-view tallies
 * of center-mark, hatch and text styles. Each property is bound to a fixed JSON name by
 * JsonPropertyName, so renaming a C# property leaves the wire shape alone, while changing a JSON
 * name breaks every reader. Records nest by reference: a placement holds a protocol, a tolerance
 * its frames, each frame its datums, and a weld symbol its multi-jog leaders. Nullable members
 * keep an absent value apart from false, zero or empty. Every list starts empty rather than null,
 * except MultiJogLeaders.
 */
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Contracts;

/// <summary>Where one dimension sits and how it is written.</summary>
public sealed class DimensionPlacement
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Nullable here, unlike the IViewOwned records below, which start OwnerView as an empty
    /// string, so a placement can carry no owning view at all.
    /// </summary>
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    /// <summary>
    /// Value and SystemValue are two independent nullable numbers; this class converts neither into
    /// the other, and either may be set without the other.
    /// </summary>
    [JsonPropertyName("value")]
    public double? Value { get; set; }

    [JsonPropertyName("systemValue")]
    public double? SystemValue { get; set; }

    /// <summary>
    /// The array's length is neither fixed by its type nor checked here, so a reader must test it
    /// before indexing, as the edit code does when it asks a request position for at least two
    /// numbers.
    /// </summary>
    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("isHoleCallout")]
    public bool? IsHoleCallout { get; set; }

    [JsonPropertyName("isReference")]
    public bool? IsReference { get; set; }

    [JsonPropertyName("markedForDrawing")]
    public bool? MarkedForDrawing { get; set; }

    [JsonPropertyName("showsParenthesis")]
    public bool? ShowsParenthesis { get; set; }

    /// <summary>
    /// Null when no protocol was attached; when one is present, each of its own members may still
    /// be null on its own.
    /// </summary>
    [JsonPropertyName("protocol")]
    public DimensionProtocol? Protocol { get; set; }
}

/// <summary>How a dimension is written: units, precision, tolerance and arrows; null where not read.</summary>
public sealed class DimensionProtocol
{
    [JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; set; }

    [JsonPropertyName("angleUnit")]
    public string? AngleUnit { get; set; }

    [JsonPropertyName("usesDocumentUnits")]
    public bool? UsesDocumentUnits { get; set; }

    /// <summary>
    /// The four precisions are separate nullable counts; nothing here keeps them in range or
    /// consistent with UsesDocumentPrecision.
    /// </summary>
    [JsonPropertyName("primaryPrecision")]
    public int? PrimaryPrecision { get; set; }

    [JsonPropertyName("tolerancePrecision")]
    public int? TolerancePrecision { get; set; }

    [JsonPropertyName("alternatePrecision")]
    public int? AlternatePrecision { get; set; }

    [JsonPropertyName("chamferPrecision")]
    public int? ChamferPrecision { get; set; }

    [JsonPropertyName("usesDocumentPrecision")]
    public bool? UsesDocumentPrecision { get; set; }

    [JsonPropertyName("roundsToFraction")]
    public bool? RoundsToFraction { get; set; }

    /// <summary>
    /// Stored apart from RoundsToFraction, so a denominator may be present while rounding is false
    /// or null.
    /// </summary>
    [JsonPropertyName("fractionDenominator")]
    public int? FractionDenominator { get; set; }

    [JsonPropertyName("toleranceType")]
    public string? ToleranceType { get; set; }

    /// <summary>
    /// ToleranceMin and ToleranceMax are stored as given: no order between them is enforced, and
    /// either may be null while the other is set.
    /// </summary>
    [JsonPropertyName("toleranceMin")]
    public double? ToleranceMin { get; set; }

    [JsonPropertyName("toleranceMax")]
    public double? ToleranceMax { get; set; }

    [JsonPropertyName("toleranceFit")]
    public string? ToleranceFit { get; set; }

    [JsonPropertyName("arrowStyle")]
    public string? ArrowStyle { get; set; }

    [JsonPropertyName("secondArrowStyle")]
    public string? SecondArrowStyle { get; set; }

    [JsonPropertyName("usesDocumentArrowStyle")]
    public bool? UsesDocumentArrowStyle { get; set; }

    /// <summary>
    /// HasSecondArrow is kept apart from SecondArrowStyle, so a second style string can be present
    /// while this flag is false or null.
    /// </summary>
    [JsonPropertyName("hasSecondArrow")]
    public bool? HasSecondArrow { get; set; }

    [JsonPropertyName("arrowSide")]
    public string? ArrowSide { get; set; }

    [JsonPropertyName("extensionLineSameAsLeaderStyle")]
    public bool? ExtensionLineSameAsLeaderStyle { get; set; }

    [JsonPropertyName("chamferTextStyle")]
    public string? ChamferTextStyle { get; set; }
}

/// <summary>A table on the drawing: kind, size, text and placement.</summary>
public sealed class DrawingTableInfo
{
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; set; }

    /// <summary>
    /// Non-nullable with an empty-string default, so a table always serializes a type even when
    /// none was assigned.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("titleVisible")]
    public bool? TitleVisible { get; set; }

    /// <summary>
    /// RowCount and ColumnCount are plain integers that default to zero. They are not derived from
    /// Rows or the column lists, so they can disagree with those lists' lengths.
    /// </summary>
    [JsonPropertyName("rowCount")]
    public int RowCount { get; set; }

    [JsonPropertyName("columnCount")]
    public int ColumnCount { get; set; }

    /// <summary>
    /// ColumnTitles and ColumnTypes are separate lists; this class does not enforce that they line
    /// up by column index.
    /// </summary>
    [JsonPropertyName("columnTitles")]
    public List<string> ColumnTitles { get; set; } = [];

    [JsonPropertyName("columnTypes")]
    public List<string> ColumnTypes { get; set; } = [];

    /// <summary>
    /// Each inner list is one row of cell texts; rows of differing length are accepted.
    /// </summary>
    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; set; } = [];

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("box")]
    public double[]? Box { get; set; }

    [JsonPropertyName("anchored")]
    public bool? Anchored { get; set; }

    [JsonPropertyName("anchorType")]
    public string? AnchorType { get; set; }
}

/// <summary>A geometric tolerance: its frames, texts and placement.</summary>
public sealed class GeometricToleranceInfo : IAttachedSymbol, IViewOwned, IDdmShown
{
    /// <summary>
    /// Starts as an empty string, the shape shared by every IViewOwned record in this file.
    /// </summary>
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    /// <summary>
    /// Frames keep their list order; an empty list is the default when none were read.
    /// </summary>
    [JsonPropertyName("frames")]
    public List<GeometricToleranceFrame> Frames { get; set; } = [];

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("datumIdentifier")]
    public string? DatumIdentifier { get; set; }

    [JsonPropertyName("attached")]
    public bool? Attached { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("attachPoint")]
    public double[]? AttachPoint { get; set; }

    [JsonPropertyName("prefix")]
    public string? Prefix { get; set; }

    [JsonPropertyName("suffix")]
    public string? Suffix { get; set; }

    [JsonPropertyName("calloutAbove")]
    public string? CalloutAbove { get; set; }

    [JsonPropertyName("calloutBelow")]
    public string? CalloutBelow { get; set; }

    [JsonPropertyName("allAround")]
    public bool? AllAround { get; set; }

    [JsonPropertyName("allAroundThisSide")]
    public bool? AllAroundThisSide { get; set; }

    [JsonPropertyName("allOverThisSide")]
    public bool? AllOverThisSide { get; set; }

    [JsonPropertyName("belowFrameText")]
    public List<string> BelowFrameText { get; set; } = [];

    [JsonPropertyName("betweenPoints")]
    public string? BetweenPoints { get; set; }

    [JsonPropertyName("projectedToleranceZone")]
    public string? ProjectedToleranceZone { get; set; }

    /// <summary>
    /// LeaderCount is its own nullable number and is not checked against LeaderTipM, which is one
    /// array rather than one per leader.
    /// </summary>
    [JsonPropertyName("leaderCount")]
    public int? LeaderCount { get; set; }

    [JsonPropertyName("leaderTipM")]
    public double[]? LeaderTipM { get; set; }

    /// <summary>
    /// Visible is a string, not a bool, in every record that carries it, so it can hold more than a
    /// yes/no state.
    /// </summary>
    [JsonPropertyName("visible")]
    public string? Visible { get; set; }

    /// <summary>
    /// Attachments and AttachmentStatus appear together, with the same defaults, on every
    /// IAttachedSymbol record here: an empty list and an empty status string.
    /// </summary>
    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
}

/// <summary>One frame of a geometric tolerance.</summary>
public sealed class GeometricToleranceFrame
{
    [JsonPropertyName("characteristic")]
    public string? Characteristic { get; set; }

    [JsonPropertyName("tolerance")]
    public string? Tolerance { get; set; }

    [JsonPropertyName("toleranceModifier")]
    public string? ToleranceModifier { get; set; }

    [JsonPropertyName("toleranceIsDiameter")]
    public bool? ToleranceIsDiameter { get; set; }

    [JsonPropertyName("secondTolerance")]
    public string? SecondTolerance { get; set; }

    [JsonPropertyName("secondToleranceModifier")]
    public string? SecondToleranceModifier { get; set; }

    [JsonPropertyName("secondToleranceIsDiameter")]
    public bool? SecondToleranceIsDiameter { get; set; }

    [JsonPropertyName("composite")]
    public bool? Composite { get; set; }

    /// <summary>
    /// Each datum carries its own Order, so its place in this list need not be its reference order.
    /// </summary>
    [JsonPropertyName("datums")]
    public List<GeometricToleranceDatum> Datums { get; set; } = [];

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

/// <summary>One datum reference of a frame, in its order.</summary>
public sealed class GeometricToleranceDatum
{
    /// <summary>
    /// A plain int that defaults to zero, so a datum whose order was never set cannot be told from
    /// one of order zero.
    /// </summary>
    [JsonPropertyName("order")]
    public int Order { get; set; }

    /// <summary>
    /// Defaults to an empty string, unlike the nullable labels of datum tags and targets.
    /// </summary>
    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("modifier")]
    public string? Modifier { get; set; }
}

/// <summary>A datum feature tag.</summary>
public sealed class DatumTagInfo : IAttachedSymbol, IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("displayStyle")]
    public string? DisplayStyle { get; set; }

    [JsonPropertyName("usesDocumentDisplayStyle")]
    public bool? UsesDocumentDisplayStyle { get; set; }

    [JsonPropertyName("filledTriangle")]
    public bool? FilledTriangle { get; set; }

    [JsonPropertyName("shoulder")]
    public bool? Shoulder { get; set; }

    [JsonPropertyName("leaderTipM")]
    public double[]? LeaderTipM { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }

    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
}

/// <summary>A datum target.</summary>
public sealed class DatumTargetInfo : IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("targetShape")]
    public string? TargetShape { get; set; }

    /// <summary>
    /// Holds sizes as text, not numbers; the list stays empty when none was read.
    /// </summary>
    [JsonPropertyName("targetAreaSize")]
    public List<string> TargetAreaSize { get; set; } = [];

    [JsonPropertyName("showsSymbol")]
    public bool? ShowsSymbol { get; set; }

    [JsonPropertyName("showsTargetArea")]
    public bool? ShowsTargetArea { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }
}

/// <summary>A datum origin.</summary>
public sealed class DatumOriginInfo : IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    [JsonPropertyName("xLabel")]
    public string? XLabel { get; set; }

    [JsonPropertyName("yLabel")]
    public string? YLabel { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }
}

/// <summary>A surface finish symbol.</summary>
public sealed class SurfaceFinishInfo : IAttachedSymbol, IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    [JsonPropertyName("symbol")]
    public string? Symbol { get; set; }

    /// <summary>
    /// An ordinal SortedDictionary enumerates its keys by character code, not by culture, so the
    /// same texts always come out in the same order; for example, key "B" comes before "a" because
    /// uppercase letters have lower codes.
    /// </summary>
    [JsonPropertyName("texts")]
    public SortedDictionary<string, string> Texts { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("allAround")]
    public bool? AllAround { get; set; }

    [JsonPropertyName("layDirection")]
    public string? LayDirection { get; set; }

    [JsonPropertyName("orientation")]
    public string? Orientation { get; set; }

    [JsonPropertyName("leaderCount")]
    public int? LeaderCount { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("leaderTipM")]
    public double[]? LeaderTipM { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }

    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
}

/// <summary>A weld symbol.</summary>
public sealed class WeldSymbolInfo : IAttachedSymbol, IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    /// <summary>
    /// Built with the same ordinal comparer as the surface finish texts, so weld texts enumerate in
    /// the same culture-independent key order.
    /// </summary>
    [JsonPropertyName("texts")]
    public SortedDictionary<string, string> Texts { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("contourAbove")]
    public string? ContourAbove { get; set; }

    [JsonPropertyName("contourBelow")]
    public string? ContourBelow { get; set; }

    /// <summary>
    /// FieldWeld and Symmetric are strings, while Peripheral and Staggered are nullable bools, so
    /// only the last two are plain yes/no values.
    /// </summary>
    [JsonPropertyName("fieldWeld")]
    public string? FieldWeld { get; set; }

    [JsonPropertyName("symmetric")]
    public string? Symmetric { get; set; }

    [JsonPropertyName("peripheral")]
    public bool? Peripheral { get; set; }

    [JsonPropertyName("staggered")]
    public bool? Staggered { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    [JsonPropertyName("leaderTipM")]
    public double[]? LeaderTipM { get; set; }

    /// <summary>
    /// The one nullable list in this file: null and an empty list are distinct states a reader has
    /// to handle.
    /// </summary>
    [JsonPropertyName("multiJogLeaders")]
    public List<MultiJogLeaderInfo>? MultiJogLeaders { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }

    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
}

/// <summary>A multi-jog leader: its runs, each [x0, y0, x1, y1] in metres.</summary>
public sealed class MultiJogLeaderInfo
{
    /// <summary>
    /// The summary's four-number form for each run is not checked here, either for the list or for
    /// its arrays.
    /// </summary>
    [JsonPropertyName("linesM")]
    public List<double[]> LinesM { get; set; } = [];
}

/// <summary>A center line.</summary>
public sealed class CenterLineInfo : IAttachedSymbol, IViewOwned, IDdmShown
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// A single array with no fixed length, like Position.
    /// </summary>
    [JsonPropertyName("lineM")]
    public double[]? LineM { get; set; }

    [JsonPropertyName("visible")]
    public string? Visible { get; set; }

    [JsonPropertyName("attachments")]
    public List<DdmAttachment> Attachments { get; set; } = [];

    [JsonPropertyName("attachmentStatus")]
    public string AttachmentStatus { get; set; } = "";
}

/// <summary>How a view's center marks are drawn, and how many share that style.</summary>
public sealed class CenterMarkStyleObservation : IViewOwned
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    /// <summary>
    /// Count defaults to zero and is set independently of the style values beside it.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("style")]
    public string? Style { get; set; }

    [JsonPropertyName("sizeMm")]
    public double? SizeMm { get; set; }

    [JsonPropertyName("gapMm")]
    public double? GapMm { get; set; }

    [JsonPropertyName("showLines")]
    public bool? ShowLines { get; set; }

    [JsonPropertyName("centerLineFont")]
    public int? CenterLineFont { get; set; }

    [JsonPropertyName("connectionLines")]
    public string? ConnectionLines { get; set; }

    [JsonPropertyName("usesDocumentDisplay")]
    public bool? UsesDocumentDisplay { get; set; }
}

/// <summary>How a view's hatches are drawn, and how many share that style.</summary>
public sealed class HatchStyleObservation : IViewOwned
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    /// <summary>
    /// As with center marks, Count starts at zero and is not tied to the style values.
    /// </summary>
    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    [JsonPropertyName("angleDegrees")]
    public double? AngleDegrees { get; set; }

    [JsonPropertyName("solidFill")]
    public bool? SolidFill { get; set; }

    [JsonPropertyName("usesMaterialHatch")]
    public bool? UsesMaterialHatch { get; set; }

    [JsonPropertyName("layer")]
    public string? Layer { get; set; }
}

/// <summary>A symbol on the drawing.</summary>
public sealed class DrawingSymbolInfo : IViewOwned
{
    [JsonPropertyName("ownerView")]
    public string OwnerView { get; set; } = "";

    /// <summary>
    /// Declared non-nullable with an empty default, unlike Name and Text beside it.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }
}

/// <summary>A text style seen on the drawing, and how often.</summary>
public sealed class TextStyleObservation
{
    /// <summary>
    /// Kind is the only non-nullable string here; the style values beside it are nullable, and
    /// Count starts at zero.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("typeFace")]
    public string? TypeFace { get; set; }

    [JsonPropertyName("heightMm")]
    public double? HeightMm { get; set; }

    [JsonPropertyName("bold")]
    public bool? Bold { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }
}
