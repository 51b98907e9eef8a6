using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Qa;

/// <summary>One sheet of the drawing.</summary>
public sealed class DrawingReviewSheetFacts
{
    /// <summary>
    /// Sheet fields are all nullable or reference types, so any one of them may be missing.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; init; }
    [JsonPropertyName("paperSize")] public string PaperSize { get; init; }
    /// <summary>
    /// Sheet size in millimetres is optional even when PaperSize names a size.
    /// </summary>
    [JsonPropertyName("widthMm")] public double? WidthMm { get; init; }
    [JsonPropertyName("heightMm")] public double? HeightMm { get; init; }
    /// <summary>
    /// The sheet scale is text, whereas a view's scale is a number.
    /// </summary>
    [JsonPropertyName("scale")] public string Scale { get; init; }
    [JsonPropertyName("format")] public string Format { get; init; }
    [JsonPropertyName("projection")] public string Projection { get; init; }
}

/// <summary>A view placed on a sheet, with its own scale, display and section markers.</summary>
public sealed class DrawingReviewViewFacts
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("type")] public string Type { get; init; }
    [JsonPropertyName("orientation")] public string Orientation { get; init; }
    /// <summary>
    /// Null when no numeric scale is reported; UsesSheetScale says whether the sheet's scale
    /// applies instead.
    /// </summary>
    [JsonPropertyName("scale")] public double? Scale { get; init; }
    [JsonPropertyName("usesSheetScale")] public bool? UsesSheetScale { get; init; }
    [JsonPropertyName("displayMode")] public string DisplayMode { get; init; }
    [JsonPropertyName("configuration")] public string Configuration { get; init; }
    [JsonPropertyName("refModel")] public string RefModel { get; init; }
    /// <summary>
    /// Raw coordinates with no length checked here.
    /// </summary>
    [JsonPropertyName("outline")] public double[] Outline { get; init; }
    /// <summary>
    /// Per-view annotation counts default to zero when absent.
    /// </summary>
    [JsonPropertyName("dimensionCount")] public int DimensionCount { get; init; }
    [JsonPropertyName("centerMarks")] public int CenterMarks { get; init; }
    [JsonPropertyName("centerLines")] public int CenterLines { get; init; }
    /// <summary>
    /// Null when absent; no empty-list default, unlike Frames on geometric tolerances.
    /// </summary>
    [JsonPropertyName("sectionLabels")] public List<string> SectionLabels { get; init; }
}

/// <summary>A drawing note, with the view (or sheet) that owns it.</summary>
public sealed class DrawingReviewNoteFacts
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; }
    /// <summary>
    /// Can be null for a note that belongs to the sheet rather than a view.
    /// </summary>
    [JsonPropertyName("ownerView")] public string OwnerView { get; init; }
    /// <summary>
    /// Tri-state: null means the layout did not report whether the note sits in the sheet format.
    /// </summary>
    [JsonPropertyName("sheetFormat")] public bool? SheetFormat { get; init; }
    /// <summary>The rendered position, when the layout reports one.</summary>
    [JsonPropertyName("position")] public double[] Position { get; init; }
    [JsonPropertyName("balloon")] public bool? Balloon { get; init; }
}

/// <summary>A drawing dimension: what it measures, the view that owns it, and its tolerance.</summary>
public sealed class DrawingReviewDimensionFacts
{
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("type")] public string Type { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; }
    /// <summary>
    /// Null when no numeric value is reported; Text still carries the displayed string.
    /// </summary>
    [JsonPropertyName("valueMm")] public double? ValueMm { get; init; }
    [JsonPropertyName("ownerView")] public string OwnerView { get; init; }
    [JsonPropertyName("feature")] public string Feature { get; init; }
    /// <summary>
    /// ToleranceMin, ToleranceMax and ToleranceFit are all independently optional, depending on
    /// which tolerance type applies.
    /// </summary>
    [JsonPropertyName("toleranceType")] public string ToleranceType { get; init; }
    [JsonPropertyName("toleranceMin")] public double? ToleranceMin { get; init; }
    [JsonPropertyName("toleranceMax")] public double? ToleranceMax { get; init; }
    [JsonPropertyName("toleranceFit")] public string ToleranceFit { get; init; }
    /// <summary>
    /// HoleCallout and Reference are nullable so that "not reported" stays distinct from false.
    /// </summary>
    [JsonPropertyName("holeCallout")] public bool? HoleCallout { get; init; }
    [JsonPropertyName("reference")] public bool? Reference { get; init; }
}

/// <summary>A geometric tolerance on the drawing: its frames, its datum identifier, whether it
/// is attached, and where it sits.</summary>
public sealed class DrawingReviewGeometricToleranceFacts
{
    [JsonPropertyName("ownerView")] public string OwnerView { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; }
    [JsonPropertyName("datumIdentifier")] public string DatumIdentifier { get; init; }
    /// <summary>
    /// Null means attachment was not reported, not that the tolerance is detached.
    /// </summary>
    [JsonPropertyName("attached")] public bool? Attached { get; init; }
    [JsonPropertyName("position")] public double[] Position { get; init; }
    /// <summary>
    /// Defaults to an empty list, so code can loop over it without a null check when the JSON omits
    /// it.
    /// </summary>
    [JsonPropertyName("frames")] public List<string> Frames { get; init; } = new();
}

/// <summary>A datum symbol on a drawing: its label and where it sits.</summary>
public sealed class DrawingReviewDatumFacts
{
    [JsonPropertyName("label")] public string Label { get; init; }
    [JsonPropertyName("ownerView")] public string OwnerView { get; init; }
    [JsonPropertyName("position")] public double[] Position { get; init; }
}

/// <summary>A title-block field, its value and whether the drawing displays it.</summary>
public sealed class DrawingReviewTitleBlockFacts
{
    /// <summary>
    /// Defaults to an empty string when absent.
    /// </summary>
    [JsonPropertyName("field")] public string Field { get; init; } = "";
    [JsonPropertyName("value")] public string Value { get; init; }
    /// <summary>
    /// Null when display state was not reported.
    /// </summary>
    [JsonPropertyName("displayed")] public bool? Displayed { get; init; }
}

/// <summary>A table on the sheet: its kind, how big it is, and whether it is anchored.</summary>
public sealed class DrawingReviewTableFacts
{
    /// <summary>
    /// Defaults to an empty string when absent.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("rows")] public int Rows { get; init; }
    [JsonPropertyName("columns")] public int Columns { get; init; }
    /// <summary>
    /// Null when anchoring was not reported.
    /// </summary>
    [JsonPropertyName("anchored")] public bool? Anchored { get; init; }
}
