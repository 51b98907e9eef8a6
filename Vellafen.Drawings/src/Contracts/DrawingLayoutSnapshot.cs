using System.Reflection;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What was captured of an open drawing: its sheet, views, notes, dimensions, symbols, tables,
/// title block and the layout issues found on it.
/// </summary>
public sealed class DrawingLayoutSnapshot
{
    /// <summary>The drawing that was inspected.</summary>
    [JsonPropertyName("drawingPath")] public string DrawingPath { get; init; }
    /// <summary>
    /// When the snapshot was captured, in UTC, so anything holding one can tell how fresh it is.
    /// </summary>
    [JsonPropertyName("capturedAtUtc")] public DateTime CapturedAtUtc { get; init; }

    /// <summary>
    /// The active sheet: its name, size, scale and drawing standard.
    /// See <see cref="SheetLayoutInfo"/>.
    /// </summary>
    [JsonPropertyName("sheet")] public SheetLayoutInfo Sheet { get; init; } = new();
    /// <summary>
    /// Every view already placed on the sheet: the base views and the projections attached to them.
    /// See <see cref="ViewLayoutInfo"/>.
    /// </summary>
    [JsonPropertyName("views")] public List<ViewLayoutInfo> Views { get; init; } = [];
    /// <summary>
    /// Every note on the drawing.
    /// See <see cref="NoteLayoutInfo"/>.
    /// </summary>
    [JsonPropertyName("notes")] public List<NoteLayoutInfo> Notes { get; init; } = [];
    /// <summary>
    /// Every drawing dimension already placed.
    /// See <see cref="DimensionLayoutInfo"/>.
    /// </summary>
    [JsonPropertyName("dimensions")] public List<DimensionLayoutInfo> Dimensions { get; init; } = [];
    /// <summary>Every symbol placed on the sheet.</summary>
    [JsonPropertyName("symbols")] public List<SymbolLayoutInfo> Symbols { get; init; } = [];
    /// <summary>
    /// The tables already placed on the sheet, BOM and revision history among them.
    /// See <see cref="TableLayoutInfo"/>.
    /// </summary>
    [JsonPropertyName("tables")] public List<TableLayoutInfo> Tables { get; init; } = [];
    /// <summary>
    /// Every title-block field of the sheet format, each carrying its resolved text.
    /// See <see cref="TitleBlockFieldState"/>.
    /// </summary>
    [JsonPropertyName("titleBlock")] public List<TitleBlockFieldState> TitleBlock { get; init; } = [];

    /// <summary>
    /// The drawing's document unit settings. See <see cref="DocumentUnitState"/>.
    /// </summary>
    [JsonPropertyName("units")] public DocumentUnitState? Units { get; set; }
    /// <summary>The name of the document's unit.</summary>
    [JsonPropertyName("documentUnit")] public string? DocumentUnit { get; set; }
    /// <summary>The drawing standard's own name for itself, for display in the response.</summary>
    [JsonPropertyName("draftingStandard")] public string? DraftingStandard { get; set; }
    /// <summary>Every balloon on the sheet, for checking one per part rather than the raw note count.</summary>
    [JsonPropertyName("balloonCount")] public int BalloonCount { get; set; }
    /// <summary>The layout issues found on the drawing. See <see cref="LayoutIssue"/>.</summary>
    [JsonPropertyName("issues")] public List<LayoutIssue> Issues { get; init; } = [];
    /// <summary>
    /// Problems already noticed while capturing, surfaced verbatim so the report can say what was
    /// not measured instead of presenting an incomplete read as a clean one.
    /// </summary>
    [JsonPropertyName("diagnostics")] public List<string> Diagnostics { get; init; } = [];
}

/// <summary>The active sheet, as SolidWorks reports it.</summary>
public sealed class SheetLayoutInfo
{
    /// <summary>The sheet's own name, as SolidWorks reports it, used to name it in any issue.</summary>
    [JsonPropertyName("name")] public string? Name { get; init; }
    /// <summary>The sheet's width, in metres. <c>0</c> when it was not read.</summary>
    [JsonPropertyName("widthMetres")] public double WidthMetres { get; init; }
    /// <summary>The sheet's height, in metres, under the same rule as the width.</summary>
    [JsonPropertyName("heightMetres")] public double HeightMetres { get; init; }
    /// <summary>
    /// The sheet's own scale as a decimal, for example 1 for a 1:1 sheet.
    /// </summary>
    [JsonPropertyName("scaleDecimal")] public double? ScaleDecimal { get; init; }
    /// <summary>The sheet's own scale in its display form, such as 1:1 or 1:2, for the report to carry back.</summary>
    [JsonPropertyName("scaleDisplay")] public string? ScaleDisplay { get; init; }
    /// <summary>The name of the template the sheet takes its format from.</summary>
    [JsonPropertyName("formatTemplateName")] public string? FormatTemplateName { get; init; }
    /// <summary>Which tier the sheet-format template was taken at, absent when not recorded.</summary>
    [JsonPropertyName("templateTier")] public string? TemplateTier { get; init; }
    /// <summary>Whether this sheet's format was copied from a reference sheet.</summary>
    [JsonPropertyName("formatCopiedFromReference")] public bool FormatCopiedFromReference { get; init; }
    /// <summary>The format's own placement boxes, in metres, absent when not read.</summary>
    [JsonPropertyName("formatRulesM")] public List<double[]>? FormatRulesM { get; init; }
    /// <summary>The sheet's own projection angle.</summary>
    [JsonPropertyName("projection")] public string? Projection { get; init; }
    /// <summary>
    /// Every sheet that actually exists in the open document, not only the active one.
    /// </summary>
    [JsonPropertyName("sheetNames")] public List<string> SheetNames { get; init; } = [];
    /// <summary>Every sheet other than the active one, and what it holds.</summary>
    [JsonPropertyName("otherSheets")] public List<OtherSheetInfo> OtherSheets { get; init; } = [];
}

/// <summary>One sheet other than the active one, and what it holds.</summary>
public sealed class OtherSheetInfo
{
    /// <summary>The other sheet's own name in the open document.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    /// <summary>
    /// Every view on that other sheet, with the name it was read back under, what it is, which view
    /// it depends on when that can be resolved, and whether it is a flat pattern.
    /// </summary>
    [JsonPropertyName("views")] public List<OtherSheetView> Views { get; init; } = [];
    /// <summary>The names of every table already placed on that other sheet, BOM and revision history among them.</summary>
    [JsonPropertyName("tables")] public List<string> Tables { get; init; } = [];
}

/// <summary>
/// A view already on a sheet other than the active one, with what was read about it back off the
/// document. A record, with value equality, so a caller can compare two collections of them directly.
/// </summary>
/// <param name="Name">The view's own name, as SolidWorks reports it back.</param>
/// <param name="Type">What kind of view this is.</param>
/// <param name="DependentLabel">
/// The name of the view this one depends on, or <c>null</c> when no parent can be resolved.
/// </param>
/// <param name="IsFlatPattern">
/// Whether the view is a flat-pattern view of a sheet-metal part, or
/// <c>null</c> when the view could not be inspected for it.
/// </param>
public sealed record OtherSheetView(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("dependentLabel")] string? DependentLabel,
    [property: JsonPropertyName("isFlatPattern")] bool? IsFlatPattern);

/// <summary>
/// The text formatting SolidWorks reports for a piece of text on the sheet.
/// </summary>
public sealed class TextStyleState
{
    /// <summary>
    /// The font the text is set in, as SolidWorks names it, for example <c>Arial</c>.
    /// </summary>
    [JsonPropertyName("typeFace")] public string? TypeFace { get; init; }
    /// <summary>
    /// Character height in millimetres, or <c>null</c> when it could not be read.
    /// </summary>
    [JsonPropertyName("charHeightMm")] public double? CharHeightMm { get; init; }
    /// <summary>Whether the text is set in the bold weight, <c>null</c> when it could not be read.</summary>
    [JsonPropertyName("bold")] public bool? Bold { get; init; }
}

/// <summary>
/// The drawing's own unit settings as SolidWorks reports them.
/// A figure that could not be read stays <c>null</c> rather than becoming a guess.
/// </summary>
public sealed class DocumentUnitState
{
    /// <summary>Decimal places for linear values.</summary>
    [JsonPropertyName("linearDecimals")] public int? LinearDecimals { get; init; }
    /// <summary>Decimal places for linear dimensions.</summary>
    [JsonPropertyName("linearDimensionDecimals")] public int? LinearDimensionDecimals { get; init; }
    /// <summary>How trailing zeroes are displayed.</summary>
    [JsonPropertyName("trailingZeros")] public string? TrailingZeros { get; init; }
    /// <summary>Decimal places for angular dimensions.</summary>
    [JsonPropertyName("angularDecimals")] public int? AngularDecimals { get; init; }
    /// <summary>The document's unit system.</summary>
    [JsonPropertyName("unitSystem")] public string? UnitSystem { get; init; }
    /// <summary>Whether the drawing displays fractions.</summary>
    [JsonPropertyName("usesFractions")] public bool? UsesFractions { get; init; }
    /// <summary>The fraction denominator as displayed when the drawing uses fractions.</summary>
    [JsonPropertyName("fractionDenominator")] public int? FractionDenominator { get; init; }
    /// <summary>
    /// Dual-dimension display, keyed by dimension type name. A key is present only when a value
    /// was read for that dimension type.
    /// </summary>
    [JsonIgnore] public IReadOnlyDictionary<string, bool>? DualDimensions { get; init; }
}

/// <summary>One orthographic or additional view already placed on a sheet.</summary>
public sealed class ViewLayoutInfo
{
    /// <summary>The view's name, used in any issue so the problem can be traced back to a view.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    /// <summary>
    /// The identifier given to this view when it was planned, present only when the view was planned.
    /// </summary>
    [JsonPropertyName("plannedId")] public string? PlannedId { get; init; }
    /// <summary>The <c>plannedId</c> of the view this one hangs off, present only when that parent was planned.</summary>
    [JsonPropertyName("plannedParentId")] public string? PlannedParentId { get; init; }
    /// <summary>
    /// The name of the base view this projection is attached to, when known.
    /// </summary>
    [JsonPropertyName("baseViewName")] public string? BaseViewName { get; init; }
    /// <summary>How this view is attached to the one above it, such as the projected alignment.</summary>
    [JsonPropertyName("alignment")] public string? Alignment { get; init; }
    /// <summary>Which view this one is projected from.</summary>
    [JsonPropertyName("projectedFrom")] public string? ProjectedFrom { get; init; }
    /// <summary>Whether SolidWorks draws the projection arrow between this view and its parent.</summary>
    [JsonPropertyName("projectionArrow")] public bool? ProjectionArrow { get; init; }

    /// <summary>What this view is, front, top, right, iso and the rest.</summary>
    [JsonPropertyName("type")] public string? Type { get; init; }
    /// <summary>The raw orientation name SolidWorks assigned, kept as-is for the report.</summary>
    [JsonPropertyName("orientation")] public string? Orientation { get; init; }
    /// <summary>The orientation inferred when one could not be read directly.</summary>
    [JsonPropertyName("likelyOrientation")] public string? LikelyOrientation { get; set; }
    /// <summary>Whether the view uses the sheet's scale rather than its own.</summary>
    [JsonPropertyName("useSheetScale")] public bool? UseSheetScale { get; init; }
    /// <summary>The view's own scale as a decimal.</summary>
    [JsonPropertyName("scaleDecimal")] public double? ScaleDecimal { get; init; }
    /// <summary>The view's angle in degrees.</summary>
    [JsonPropertyName("angleDegrees")] public double? AngleDegrees { get; init; }

    /// <summary>The view's drawn outline as <c>[minX, minY, maxX, maxY]</c> in metres, on the sheet.</summary>
    [JsonPropertyName("outline")] public double[]? Outline { get; init; }
    /// <summary>The view's centre on the sheet, in metres.</summary>
    [JsonPropertyName("center")] public double[]? Center { get; init; }
    /// <summary>
    /// The outline widened by the view's own annotations.
    /// </summary>
    [JsonPropertyName("annotatedOutline")] public double[]? AnnotatedOutline { get; set; }

    /// <summary>The view's display mode.</summary>
    [JsonPropertyName("displayMode")] public string? DisplayMode { get; init; }
    /// <summary>The model path the drawing view is tied to.</summary>
    [JsonPropertyName("refModel")] public string? RefModel { get; init; }
    /// <summary>The configuration the view displays.</summary>
    [JsonPropertyName("referencedConfiguration")] public string? ReferencedConfiguration { get; init; }

    /// <summary>The center marks placed on this view.</summary>
    [JsonPropertyName("centerMarkCount")] public int CenterMarkCount { get; init; }
    /// <summary>The centre lines drawn on this view.</summary>
    [JsonPropertyName("centerLineCount")] public int CenterLineCount { get; init; }
    /// <summary>How many edges of the referenced model are circular, the holes a centre mark could mean.</summary>
    [JsonPropertyName("circularEdgeCount")] public int CircularEdgeCount { get; init; }
    /// <summary>The section lines placed on this view.</summary>
    [JsonPropertyName("sectionLines")] public List<SectionLineLayoutInfo>? SectionLines { get; init; }

    /// <summary>
    /// The name of the other view this one depends on, where one exists.
    /// </summary>
    [JsonPropertyName("dependentLabel")] public string? DependentLabel { get; init; }

    /// <summary>
    /// Whether the view is a sheet-metal flat pattern.
    /// </summary>
    [JsonPropertyName("isFlatPattern")] public bool? IsFlatPattern { get; init; }
}

/// <summary>
/// A section line as the drawing reports it on its parent view, the label and the line between its
/// two ends in sheet metres.
/// </summary>
public sealed class SectionLineLayoutInfo
{
    /// <summary>The section line's own label, such as <c>SECTION A-A</c>.</summary>
    [JsonPropertyName("label")] public string? Label { get; init; }
    /// <summary>The section line's two ends, <c>[x1, y1, x2, y2]</c> in metres on the sheet.</summary>
    [JsonPropertyName("line")] public double[]? Line { get; init; }
}

/// <summary>A note on the drawing, with where it sits so overlaps with geometry can be caught.</summary>
public sealed class NoteLayoutInfo
{
    /// <summary>The note's own identifier, used to point an issue at the note.</summary>
    [JsonPropertyName("noteId")] public string? NoteId { get; init; }
    /// <summary>The note's text, used to tell apart the ones that matter, such as the projection symbol.</summary>
    [JsonPropertyName("text")] public string? Text { get; init; }
    /// <summary>The note's position on the sheet as <c>[x, y]</c> in SolidWorks metres.</summary>
    [JsonPropertyName("position")] public double[]? Position { get; init; }
    /// <summary>Whether the note belongs to the sheet format rather than this drawing's own print, to be listed apart from the notes that matter.</summary>
    [JsonPropertyName("isSheetFormatNote")] public bool? IsSheetFormatNote { get; init; }
    /// <summary>
    /// The name of the view this note is attached to, or absent when it is a free note on the
    /// sheet.
    /// </summary>
    [JsonPropertyName("ownerView")] public string? OwnerView { get; init; }
    /// <summary>The note's bounding box on the sheet as <c>[minX, minY, maxX, maxY]</c> in SolidWorks metres, absent if it could not be measured.</summary>
    [JsonPropertyName("extent")] public double[]? Extent { get; init; }
    /// <summary>Whether this note is a balloon.</summary>
    [JsonPropertyName("isBalloon")] public bool IsBalloon { get; init; }
    /// <summary>
    /// Whether SolidWorks reports this note as a bend-line note. Absent when it could not be read.
    /// </summary>
    [JsonPropertyName("isBendLineNote")] public bool? IsBendLineNote { get; init; }
    /// <summary>Whether this note is one SolidWorks itself places, which is the case for a bend-line note.</summary>
    public bool IsPlacedBySolidWorks() => IsBendLineNote == true;

    /// <summary>The note's font, height and weight.</summary>
    [JsonPropertyName("textStyle")] public TextStyleState? TextStyle { get; init; }

    /// <summary>The note's own colour as an RGB integer, absent when it was not read.</summary>
    [JsonPropertyName("color")] public int? Color { get; init; }
}

/// <summary>
/// A table already placed on the sheet (bill of materials, hole table, revision history).
/// </summary>
public sealed class TableLayoutInfo
{
    /// <summary>How many rows the table has.</summary>
    [JsonPropertyName("rowCount")] public int RowCount { get; init; }
    /// <summary>How many columns the table has.</summary>
    [JsonPropertyName("columnCount")] public int ColumnCount { get; init; }
    /// <summary>The table's classification, <c>unknown</c> when it could not be classified.</summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "unknown";
    /// <summary>The first cell of each column, so a report can name a revision table by its header.</summary>
    [JsonPropertyName("columnTitles")] public List<string> ColumnTitles { get; init; } = [];
    /// <summary>The table's location on the sheet as <c>[x, y]</c> in SolidWorks metres, or <c>null</c> if it could not be read.</summary>
    [JsonPropertyName("position")] public double[]? Position { get; init; }
    /// <summary>The table's bounding box on the sheet as <c>[minX, minY, maxX, maxY]</c> in SolidWorks metres, or <c>null</c> if it could not be read.</summary>
    [JsonPropertyName("extent")] public double[]? Extent { get; init; }
    /// <summary>Whether the table is anchored rather than floating freely.</summary>
    [JsonPropertyName("anchored")] public bool? Anchored { get; init; }
}

/// <summary>
/// A drawing dimension already placed, with where its text sits so a new dimension can be
/// kept clear of it.
/// </summary>
public sealed class DimensionLayoutInfo
{
    /// <summary>The identifier matched to this dimension, blank otherwise.</summary>
    [JsonPropertyName("dimensionId")] public string? DimensionId { get; set; }
    /// <summary>The dimension's full program name, used to pick out, say, the diameter callouts from the drawing's usual dimensions.</summary>
    [JsonPropertyName("fullName")] public string? FullName { get; init; }
    /// <summary>What kind of dimension this is, such as linear, radius, diameter or angular.</summary>
    [JsonPropertyName("type")] public string? Type { get; init; }
    /// <summary>The dimension's value in SolidWorks metres, as SolidWorks reports it.</summary>
    [JsonPropertyName("value")] public double? Value { get; init; }
    /// <summary>The dimension's value converted to millimetres, the unit the evaluator reasons in.</summary>
    [JsonPropertyName("valueMm")] public double? ValueMm { get; init; }
    /// <summary>The tolerance kind read back from the drawing dimension.</summary>
    [JsonPropertyName("toleranceType")] public string? ToleranceType { get; init; }
    /// <summary>Lower tolerance bound in millimetres.</summary>
    [JsonPropertyName("toleranceLowerMm")] public double? ToleranceLowerMm { get; init; }
    /// <summary>Upper tolerance bound in millimetres.</summary>
    [JsonPropertyName("toleranceUpperMm")] public double? ToleranceUpperMm { get; init; }
    /// <summary>Whether the dimension is a reference dimension.</summary>
    [JsonPropertyName("isReference")] public bool? IsReference { get; init; }
    /// <summary>Whether the dimension is shown in parentheses.</summary>
    [JsonPropertyName("showsParenthesis")] public bool? ShowsParenthesis { get; init; }
    /// <summary>Whether the dimension is driven.</summary>
    [JsonPropertyName("isDriven")] public bool? IsDriven { get; init; }
    /// <summary>Whether the dimension is disconnected from geometry.</summary>
    [JsonPropertyName("isDangling")] public bool? IsDangling { get; init; }
    /// <summary>Whether the dimension's displayed text overrides its underlying value.</summary>
    [JsonPropertyName("textOverridesValue")] public bool? TextOverridesValue { get; init; }
    /// <summary>The dimension text's position on the sheet as <c>[x, y]</c> in SolidWorks metres.</summary>
    [JsonPropertyName("position")] public double[]? Position { get; init; }
    /// <summary>The view the dimension belongs to.</summary>
    [JsonPropertyName("ownerView")] public string? OwnerView { get; init; }
    /// <summary>The dimension's displayed text.</summary>
    [JsonPropertyName("text")] public string? Text { get; init; }
    /// <summary>The feature the dimension was recognised as belonging to, blank when it could not tell.</summary>
    [JsonPropertyName("owningFeature")] public string? OwningFeature { get; init; }
    /// <summary>The dimension text's own rectangle on the sheet as <c>[minX, minY, maxX, maxY]</c> in SolidWorks metres.</summary>
    [JsonPropertyName("textBox")] public double[]? TextBox { get; init; }
    /// <summary>Which measurement <c>textBox</c> came from.</summary>
    [JsonPropertyName("textBoxSource")] public string? TextBoxSource { get; init; }
    /// <summary>The dimension's text height in millimetres, so its text box can be checked against the height a rule asks for.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("textHeightMm")] public double? TextHeightMm { get; init; }
    /// <summary>The angle the dimension's text is set at, in degrees, which no width or height check catches by itself.</summary>
    [JsonPropertyName("textAngleDegrees")] public double? TextAngleDegrees { get; init; }
    /// <summary>The dimension's arrowheads as a list of <c>[x, y]</c> points.</summary>
    [JsonPropertyName("arrowheads")] public List<double[]>? Arrowheads { get; init; }

    /// <summary>
    /// The drawn line, extension and leader segments, so the evaluator can check the actual geometry
    /// rather than a bounding box of the whole dimension.
    /// </summary>
    [JsonPropertyName("lines")] public List<double[]>? Lines { get; init; }
    /// <summary>The dimension's own text formatting, read off the annotation rather than supplied by the rule under test.</summary>
    [JsonPropertyName("textStyle")] public TextStyleState? TextStyle { get; init; }
    /// <summary>The dimension's arrow style.</summary>
    [JsonPropertyName("arrowStyle")] public string? ArrowStyle { get; init; }

    /// <summary>
    /// The style of the dimension's second arrow.
    /// </summary>
    [JsonPropertyName("secondArrowStyle")] public string? SecondArrowStyle { get; init; }
    /// <summary>Which side carries the arrow.</summary>
    [JsonPropertyName("arrowSide")] public string? ArrowSide { get; init; }
    /// <summary>Whether the dimension is set to show a second arrowhead.</summary>
    [JsonPropertyName("hasSecondArrow")] public bool? HasSecondArrow { get; init; }
    /// <summary>Decimal places the dimension is set to display.</summary>
    [JsonPropertyName("precision")] public int? Precision { get; init; }
    /// <summary>Whether SolidWorks reports the dimension as a hole callout.</summary>
    [JsonPropertyName("isHoleCallout")] public bool? IsHoleCallout { get; init; }
}

/// <summary>One title-block field and its resolved text.</summary>
public sealed class TitleBlockFieldState
{
    /// <summary>The field's name.</summary>
    [JsonPropertyName("name")] public string Name { get; init; } = "";

    /// <summary>
    /// The field's resolved text as SolidWorks currently shows it.
    /// </summary>
    [JsonPropertyName("value")] public string? Value { get; init; }

    /// <summary>
    /// Whether the field visibly resolved on the rendered drawing, absent when not checked.
    /// </summary>
    [JsonPropertyName("visiblyResolved")] public bool? VisiblyResolved { get; init; }
}

/// <summary>The machine-readable category of a <see cref="LayoutIssue"/>.</summary>
public static class LayoutIssueCodes
{
    /// <summary>A view's drawn outline extends past the edge of the usable sheet area.</summary>
    public const string ViewOffSheet = "view_off_sheet";
    /// <summary>A view lies outside the sheet's safe area.</summary>
    public const string ViewOutsideSafeArea = "view_outside_safe_area";
    /// <summary>Two views' outlines intersect.</summary>
    public const string ViewOverlapsView = "view_overlaps_view";
    /// <summary>A view's outline intersects the title block.</summary>
    public const string ViewOverlapsTitleBlock = "view_overlaps_title_block";
    /// <summary>A view's outline intersects a placed table.</summary>
    public const string ViewOverlapsTable = "view_overlaps_table";
    /// <summary>Text's bounding box crosses the sheet border.</summary>
    public const string TextCrossesBorder = "text_crosses_border";
    /// <summary>A note's extent intersects a view's outline.</summary>
    public const string NoteOverlapsView = "note_overlaps_view";
    /// <summary>Something is placed over the printed sheet format.</summary>
    public const string TextOverFormat = "text_over_format";
    /// <summary>A planned view is not on the sheet.</summary>
    public const string PlannedViewMissing = "planned_view_missing";
    /// <summary>A formed view shows the blank rather than the formed part.</summary>
    public const string FormedViewShowsTheBlank = "formed_view_shows_the_blank";
    /// <summary>A planned sheet could not be identified.</summary>
    public const string PlannedSheetUnidentified = "planned_sheet_unidentified";
    /// <summary>A title-block field holds a placeholder, empty or pending value.</summary>
    public const string TitleBlockFieldUnresolved = "title_block_field_unresolved";
    /// <summary>A fillable template placeholder was left unfilled.</summary>
    public const string TemplatePlaceholderUnfilled = "template_placeholder_unfilled";
    /// <summary>A dimension's text still holds an unresolved token.</summary>
    public const string DimensionTextUnresolvedToken = "dimension_text_unresolved_token";
    /// <summary>A sheet's material cell is empty, unresolved or placeholder text.</summary>
    public const string MaterialCellUnresolved = "material_cell_unresolved";
    /// <summary>A sheet's weight cell is empty, unresolved or placeholder text.</summary>
    public const string WeightCellUnresolved = "weight_cell_unresolved";
    /// <summary>A sheet's own scale disagrees with its title block's scale.</summary>
    public const string SheetScaleMismatch = "sheet_scale_mismatch";
    /// <summary>A title block's filename field overflows its box.</summary>
    public const string TitleBlockFilenameOverflow = "title_block_filename_overflow";
    /// <summary>A dimension's text box overlaps another dimension's text box.</summary>
    public const string DimensionOverlapsDimension = "dimension_overlaps_dimension";
    /// <summary>A dimension overlaps a view other than its own.</summary>
    public const string DimensionOverlapsOtherView = "dimension_overlaps_other_view";
    /// <summary>Two dimensions show the same value.</summary>
    public const string DimensionDuplicateValue = "dimension_duplicate_value";
    /// <summary>A section artifact reads as detached from the view or geometry it names.</summary>
    public const string SectionArtifactsDetached = "section_artifacts_detached";
    /// <summary>A dimension's text sits inside its arrows.</summary>
    public const string DimensionTextInsideArrows = "dimension_text_inside_arrows";
    /// <summary>A dimension's text box overlaps other text.</summary>
    public const string DimensionTextOverlapsText = "dimension_text_overlaps_text";
    /// <summary>A dimension's text box crosses part geometry.</summary>
    public const string DimensionTextOverGeometry = "dimension_text_over_geometry";
    /// <summary>A dimension's line crosses a text box.</summary>
    public const string DimensionLineCrossesText = "dimension_line_crosses_text";
    /// <summary>A section line crosses a text box.</summary>
    public const string SectionLineCrossesText = "section_line_crosses_text";
    /// <summary>Two notes' text boxes overlap.</summary>
    public const string NoteOverlapsNote = "note_overlaps_note";
    /// <summary>A dimension overlaps a note.</summary>
    public const string DimensionOverlapsNote = "dimension_overlaps_note";
    /// <summary>A dimension's leader line is too long.</summary>
    public const string DimensionLeaderTooLong = "dimension_leader_too_long";
    /// <summary>Too many dimensions packed into one area.</summary>
    public const string DimensionClusterTooDense = "dimension_cluster_too_dense";
    /// <summary>A view sits too close to the sheet border.</summary>
    public const string ViewTooCloseToBorder = "view_too_close_to_border";
    /// <summary>A projected view sits on the wrong side of its parent for the sheet's projection angle.</summary>
    public const string ProjectedViewWrongSide = "projected_view_wrong_side";
    /// <summary>A weight value's unit disagrees with the document's unit.</summary>
    public const string WeightUnitMismatch = "weight_unit_mismatch";
    /// <summary>A weight is given without evidence to support it.</summary>
    public const string WeightWithoutEvidence = "weight_without_evidence";
    /// <summary>A dimension sits far from the view it annotates.</summary>
    public const string DimensionFarFromView = "dimension_far_from_view";
    /// <summary>A placed table extends past the sheet's usable area.</summary>
    public const string TableOffSheet = "table_off_sheet";
    /// <summary>A placed table lies outside the sheet's safe area.</summary>
    public const string TableOutsideSafeArea = "table_outside_safe_area";
    /// <summary>A BOM overlaps the title block.</summary>
    public const string BomOverlapsTitleBlock = "bom_overlaps_title_block";
    /// <summary>A balloon overlaps a placed table.</summary>
    public const string BalloonOverlapsTable = "balloon_overlaps_table";
    /// <summary>Two balloons overlap.</summary>
    public const string BalloonOverlapsBalloon = "balloon_overlaps_balloon";
    /// <summary>A balloon is placed on a reference view.</summary>
    public const string BalloonOnReferenceView = "balloon_on_reference_view";
    /// <summary>
    /// A balloon coverage finding. It is picked up by All through reflection like every other
    /// string constant here, so it needs no separate registration.
    /// </summary>
    public const string BalloonCoverageIncomplete = "balloon_coverage_incomplete";
    /// <summary>Two symbols overlap.</summary>
    public const string SymbolOverlapsSymbol = "symbol_overlaps_symbol";
    /// <summary>A symbol overlaps a dimension.</summary>
    public const string SymbolOverlapsDimension = "symbol_overlaps_dimension";
    /// <summary>A symbol overlaps a note.</summary>
    public const string SymbolOverlapsNote = "symbol_overlaps_note";
    /// <summary>
    /// A symbol lies past the edge of the sheet. Like the other constants here, its string value is
    /// what the report carries in the issue's code field, so renaming the value changes what
    /// consumers see.
    /// </summary>
    public const string SymbolOffSheet = "symbol_off_sheet";
    /// <summary>
    /// A symbol whose position or extent could not be read, so no overlap or off-sheet check could
    /// be made for it. Reporting it keeps an unmeasured symbol from passing as one that was checked
    /// and found clear.
    /// </summary>
    public const string SymbolUnmeasured = "symbol_unmeasured";

    /// <summary>
    /// The codes that mean something lies off the drawing area.
    /// </summary>
    public static readonly IReadOnlySet<string> OffTheDrawingArea =
        new HashSet<string>(StringComparer.Ordinal)
        {
            ViewOffSheet,
            ViewOutsideSafeArea,
            ViewOverlapsTitleBlock,
            TextCrossesBorder,
            TextOverFormat,
        }.ToReadOnlySet();

    /// <summary>
    /// Every code the evaluator can emit, derived from this class's own constants so a new
    /// code cannot be forgotten in a hand-maintained list elsewhere.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = typeof(LayoutIssueCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.IsLiteral && f.FieldType == typeof(string))
        .Select(f => f.GetRawConstantValue())
        .OfType<string>()
        .OrderBy(c => c, StringComparer.Ordinal)
        .ToArray();
}

/// <summary>
/// One layout finding, serialised straight into the report's <c>issues</c> array.
/// </summary>
public sealed class LayoutIssue
{
    /// <summary>How serious the finding is: <c>info</c>, <c>warning</c> or <c>critical</c>.</summary>
    [JsonPropertyName("severity")] public required string Severity { get; init; }

    /// <summary>A short machine-readable code identifying what kind of problem this is, one of <see cref="LayoutIssueCodes"/>.</summary>
    [JsonPropertyName("code")] public string Code { get; init; } = "";

    /// <summary>A person-readable account of the problem, written so it can be handed straight to someone investigating the drawing.</summary>
    [JsonPropertyName("message")] public string Message { get; init; } = "";

    /// <summary>The view the problem is about, omitted when the problem is about the sheet itself rather than one view.</summary>
    [JsonPropertyName("viewName")] public string? ViewName { get; init; }

    /// <summary>
    /// Set on issues that are about one specific note rather than about a view: the note's ID, so a
    /// consumer can point straight at which note is meant.
    /// </summary>
    [JsonPropertyName("noteId")] public string? NoteId { get; init; }

    /// <summary>
    /// Set on issues about a specific dimension: its identifier, which together with
    /// <see cref="ViewName"/> identifies one text box the way <see cref="NoteId"/> identifies one note.
    /// </summary>
    [JsonPropertyName("dimensionId")] public string? DimensionId { get; init; }

    /// <summary>
    /// The kind of table the issue is about, <c>null</c> when not applicable and then left out of
    /// the JSON.
    /// </summary>
    [JsonPropertyName("tableType")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TableType { get; init; }

    /// <summary>
    /// A stable identity for this finding: two findings sharing a code, view, dimension, note and
    /// table type are the same finding.
    /// </summary>
    /// <returns>The identity key.</returns>
    public string Identity() =>
        $"{Code}~{ViewName}~{DimensionId}~{NoteId}~{TableType}";
}
