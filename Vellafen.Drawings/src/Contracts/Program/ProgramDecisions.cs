using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Contracts.Program;

/// <summary>
/// Round precision of every program number: mm to 1 µm.
/// </summary>
public static class ProgramPrecision
{
    /// <summary>
    /// Three decimals in millimetres gives one micrometre, so 12.34567 rounds to 12.346.
    /// </summary>
    public const int Decimals = 3;
    /// <summary>
    /// Math.Round uses banker's rounding by default, so an exact midpoint like 0.0005 goes to the
    /// even neighbour 0.000, not 0.001.
    /// </summary>
    public static double Of(double value) => Math.Round(value, Decimals);
}

/// <summary>The part archetypes a program can decide on.</summary>
public static class Archetypes
{
    /// <summary>
    /// These strings are the serialized archetype values, so renaming one breaks stored programs
    /// that use the old spelling.
    /// </summary>
    public const string Prismatic = "prismatic";
    public const string Turned = "turned";
    public const string Plate = "plate";
    public const string SheetMetal = "sheet_metal";
    public const string Casting = "casting";
    public const string Molded = "molded";
    public const string Weldment = "weldment";
    public const string Tube = "tube";
    public const string Purchased = "purchased";
    public const string Assembly = "assembly";
    /// <summary>
    /// Matches the default of ArchetypeDecision.Archetype, so an undecided part reads as unknown.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>Archetypes with exact completeness.</summary>
    public static readonly IReadOnlyList<string> ExactCompleteness =
        new[] { Prismatic, Turned, Plate, SheetMetal, Assembly };
}

/// <summary>The projection angles a drawing can use.</summary>
public static class ProjectionAngles
{
    /// <summary>
    /// The canonical spellings that Canonical returns; anything else maps to null.
    /// </summary>
    public const string First = "first";
    public const string Third = "third";

    /// <summary>The canonical spelling of a projection angle (case-insensitive); null when unknown.</summary>
    public static string? Canonical(string? angle)
    {
        // Ordinal case-insensitive, so "FIRST" and "First" both normalise to "first"; null input
        // falls through to null.
        if (string.Equals(angle, First, StringComparison.OrdinalIgnoreCase)) return First;
        if (string.Equals(angle, Third, StringComparison.OrdinalIgnoreCase)) return Third;
        return null;
    }
}

/// <summary>One typed step of a procedure.</summary>
public sealed class ProgramStep
{
    /// <summary>
    /// Null when the step does not come from a standard rule.
    /// </summary>
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    [JsonPropertyName("reviewCode")] public string? ReviewCode { get; set; }
    /// <summary>
    /// Defaults to archetype_procedure, so a step built without a source is attributed to the
    /// archetype procedure.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "archetype_procedure";
    [JsonPropertyName("rationale")] public string Rationale { get; set; } = "";
}

/// <summary>The archetype decision with its evidence and confidence.</summary>
public sealed class ArchetypeDecision
{
    [JsonPropertyName("archetype")] public string Archetype { get; set; } = "unknown";
    [JsonPropertyName("evidence")] public List<string> Evidence { get; set; } = new();
    /// <summary>
    /// Defaults to zero, which is what a decision that never sets it carries.
    /// </summary>
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    /// <summary>
    /// Null when no second archetype was considered.
    /// </summary>
    [JsonPropertyName("runnerUp")] public string? RunnerUp { get; set; }
}

/// <summary>One ranked orientation candidate.</summary>
public sealed class OrientationCandidate
{
    /// <summary>
    /// Axis indices are plain ints; FrontSign picks which way along FrontAxis the front faces.
    /// </summary>
    [JsonPropertyName("frontAxis")] public int FrontAxis { get; set; }
    /// <summary>
    /// Defaults to +1, so a candidate that never sets a sign faces the positive direction.
    /// </summary>
    [JsonPropertyName("frontSign")] public int FrontSign { get; set; } = 1;
    [JsonPropertyName("upAxis")] public int UpAxis { get; set; }
    [JsonPropertyName("score")] public double Score { get; set; }
    [JsonPropertyName("reasons")] public List<string> Reasons { get; set; } = new();

    /// <summary>The labeled model-space view this candidate reads as.</summary>
    [JsonPropertyName("modelView")] public string ModelView { get; set; } = "";
}

/// <summary>Chosen orientation plus the candidates and an ambiguous flag.</summary>
public sealed class OrientationDecision
{
    /// <summary>
    /// Chosen is stored separately from Candidates and is not checked to be one of them.
    /// </summary>
    [JsonPropertyName("chosen")] public OrientationCandidate Chosen { get; set; } = new();
    [JsonPropertyName("candidates")] public List<OrientationCandidate> Candidates { get; set; } = new();
    /// <summary>
    /// A flag for callers; nothing here derives it from the candidate scores.
    /// </summary>
    [JsonPropertyName("ambiguous")] public bool Ambiguous { get; set; }
    [JsonPropertyName("step")] public ProgramStep Step { get; set; } = new();
}

/// <summary>The cutting plane a section view consumes.</summary>
public sealed class SectionSpec
{
    /// <summary>
    /// CutAtMm is the plane's position along CutAxis, in model millimetres.
    /// </summary>
    [JsonPropertyName("cutAxis")] public int CutAxis { get; set; }
    [JsonPropertyName("cutAtMm")] public double CutAtMm { get; set; }
    /// <summary>The section kind, e.g. full.</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "full";
    /// <summary>The section label.</summary>
    [JsonPropertyName("label")] public string Label { get; set; } = "A";
    /// <summary>Feature ids the cut passes through.</summary>
    [JsonPropertyName("throughFeatures")] public List<string> ThroughFeatures { get; set; } = new();
}

/// <summary>The magnification a detail view consumes.</summary>
public sealed class DetailSpec
{
    /// <summary>
    /// The defaults A for sections and B for details keep a fresh section and detail from sharing a
    /// label.
    /// </summary>
    [JsonPropertyName("label")] public string Label { get; set; } = "B";
    /// <summary>The detailed place in model mm.</summary>
    [JsonPropertyName("centerMm")] public double[] CenterMm { get; set; } = new double[3];
    /// <summary>
    /// Radius and scale default to zero, so a detail that never sets them has no size or
    /// magnification.
    /// </summary>
    [JsonPropertyName("radiusMm")] public double RadiusMm { get; set; }
    [JsonPropertyName("scale")] public double Scale { get; set; }
    /// <summary>Feature ids the detail place covers.</summary>
    [JsonPropertyName("features")] public List<string> Features { get; set; } = new();
    /// <summary>The model place this detail enlarges; null when none is known.</summary>
    [JsonPropertyName("target")] public DetailTarget? Target { get; set; }
}

/// <summary>One view the program wants on the sheet.</summary>
public sealed class ProgramView
{
    /// <summary>The view role.</summary>
    [JsonPropertyName("role")] public string Role { get; set; } = "front";
    /// <summary>
    /// Defaults to +1, which looks along the positive direction of ViewAxis.
    /// </summary>
    [JsonPropertyName("viewSign")] public int ViewSign { get; set; } = 1;
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("viewAxis")] public int ViewAxis { get; set; }
    /// <summary>The two model axes of the shown plane.</summary>
    [JsonPropertyName("planeAxes")] public int[] PlaneAxes { get; set; } = new int[2];
    /// <summary>In-plane sign per plane axis.</summary>
    [JsonPropertyName("planeSigns")] public int[] PlaneSigns { get; set; } = new[] { 1, 1 };
    [JsonPropertyName("modelView")] public string? ModelView { get; set; }
    /// <summary>
    /// Names the view this one derives from, for example the source of a section or detail.
    /// </summary>
    [JsonPropertyName("parent")] public string? Parent { get; set; }
    /// <summary>The cutting plane for section views.</summary>
    [JsonPropertyName("section")] public SectionSpec? Section { get; set; }
    /// <summary>The magnification for detail views.</summary>
    [JsonPropertyName("detail")] public DetailSpec? Detail { get; set; }
    [JsonPropertyName("coversFeatures")] public List<string> CoversFeatures { get; set; } = new();
    /// <summary>A locked view scale; null leaves it unset.</summary>
    [JsonPropertyName("scale")] public double? Scale { get; set; }
    [JsonPropertyName("displayMode")] public string? DisplayMode { get; set; }
    /// <summary>
    /// Empty by default, so callers must assign an id before views can refer to each other through
    /// Parent.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("step")] public ProgramStep Step { get; set; } = new();
}

/// <summary>A datum plane the program commits to before dimensioning.</summary>
public sealed class DatumPlan
{
    [JsonPropertyName("label")] public string Label { get; set; } = "A";
    [JsonPropertyName("axis")] public int Axis { get; set; }
    [JsonPropertyName("atMm")] public double AtMm { get; set; }
    /// <summary>
    /// Defaults to -1, so a datum faces the negative side of its axis unless set otherwise.
    /// </summary>
    [JsonPropertyName("sign")] public int Sign { get; set; } = -1;
    [JsonPropertyName("rationale")] public string Rationale { get; set; } = "";
}

/// <summary>The dimension coverage check: counts plus uncovered and redundant items.</summary>
public sealed class CoverageReport
{
    [JsonPropertyName("featuresRequiringDimensions")] public int FeaturesRequiringDimensions { get; set; }
    /// <summary>
    /// DegreesOfFreedom against Constrained gives the count still open; Exact records whether they
    /// balance.
    /// </summary>
    [JsonPropertyName("degreesOfFreedom")] public int DegreesOfFreedom { get; set; }
    [JsonPropertyName("constrained")] public int Constrained { get; set; }
    [JsonPropertyName("exact")] public bool Exact { get; set; }
    [JsonPropertyName("uncovered")] public List<string> Uncovered { get; set; } = new();
    [JsonPropertyName("redundant")] public List<string> Redundant { get; set; } = new();
    /// <summary>Why coverage does not apply; null when it does.</summary>
    [JsonPropertyName("notApplicable")] public string? NotApplicable { get; set; }
}

/// <summary>
/// The document styling a drawing carries: preferences, text formats and the sheet format it
/// inherits.
/// </summary>
public sealed record DocumentStyle
{
    /// <summary>The standard rule this styling comes from; null when none.</summary>
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>How many references established the styling.</summary>
    [JsonPropertyName("references")] public int References { get; set; }
    [JsonPropertyName("sheetFormatFileName")] public string? SheetFormatFileName { get; set; }
    /// <summary>
    /// Stores the hash of the sheet format file; OnSheetFormat does not copy it or the file name.
    /// </summary>
    [JsonPropertyName("sheetFormatSha256")] public string? SheetFormatSha256 { get; set; }

    /// <summary>The sheet format file the styling draws from.</summary>
    [JsonPropertyName("sheetFormatFile")] public string? SheetFormatFile { get; set; }

    /// <summary>The rule the sheet-format inheritance came from.</summary>
    [JsonPropertyName("sheetFormatRuleId")] public string? SheetFormatRuleId { get; set; }

    /// <summary>Preference keys the studied sheet has that were not carried over.</summary>
    [JsonPropertyName("unreadPreferences")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? UnreadPreferences { get; set; }

    /// <summary>This styling, naming the given sheet format file.</summary>
    public DocumentStyle OnSheetFormat(string? sheetFormatFile) => new()
    {
        Preferences = Preferences,
        TextFormats = TextFormats,
        RuleId = RuleId,
        References = References,
        SheetFormatFile = sheetFormatFile,
        UnreadPreferences = UnreadPreferences,
    };

    /// <summary>Document preference settings by key.</summary>
    [JsonPropertyName("preferences")]
    public SortedDictionary<string, string> Preferences { get; set; } =
        new(StringComparer.Ordinal);

    /// <summary>Text formats keyed by slot name.</summary>
    [JsonPropertyName("textFormats")]
    public SortedDictionary<string, DdmTextFormat> TextFormats { get; set; } =
        new(StringComparer.Ordinal);

}

/// <summary>A detail recorded in a replayed reference view.</summary>
public sealed class ReplayDetail
{
    /// <summary>
    /// Coordinates are in view millimetres, not model space; null when the reference did not record
    /// them.
    /// </summary>
    [JsonPropertyName("centerViewMm")] public double[]? CenterViewMm { get; set; }
    [JsonPropertyName("radiusViewMm")] public double? RadiusViewMm { get; set; }
    [JsonPropertyName("labels")] public List<string> Labels { get; set; } = new();
}

/// <summary>
/// A chosen reference's recorded sheet geometry — its views, notes and tables — so a program
/// can replay its layout. <see cref="PaperSize"/> is the sheet's classification.
/// </summary>
public sealed class ReferenceReplay
{
    [JsonPropertyName("reference")] public string Reference { get; set; } = "";
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("score")] public double Score { get; set; }
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>
    /// A classification label; the sheet's size in millimetres is stored separately below.
    /// </summary>
    [JsonPropertyName("paperSize")] public string? PaperSize { get; set; }
    [JsonPropertyName("sheetWidthMm")] public double? SheetWidthMm { get; set; }
    [JsonPropertyName("sheetHeightMm")] public double? SheetHeightMm { get; set; }
    [JsonPropertyName("scale")] public double? Scale { get; set; }
    [JsonPropertyName("exact")] public bool Exact { get; set; }
    [JsonPropertyName("views")] public List<ReplayView> Views { get; set; } = new();
    [JsonPropertyName("notes")] public List<ReplayNote> Notes { get; set; } = new();
    [JsonPropertyName("tables")] public List<ReplayTable> Tables { get; set; } = new();
}

/// <summary>
/// A table habit: the table types a reference carries, their sheet-corner anchors, and its BOM.
/// </summary>
public sealed class TableHabit
{
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    [JsonPropertyName("types")] public List<string> Types { get; set; } = new();
    /// <summary>
    /// Keys are table-type names; this dictionary uses the default case-sensitive comparer, unlike
    /// the lookups below.
    /// </summary>
    [JsonPropertyName("anchors")] public Dictionary<string, SheetCornerHabit> Anchors { get; set; } = new();
    [JsonPropertyName("bom")] public BomHabit? Bom { get; set; }

    /// <summary>
    /// A substring match ignoring case, so "bom" matches a type named "BOM table".
    /// </summary>
    public bool Carries(string fragment) => Types.Any(t => t.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the first key containing the fragment in the dictionary's enumeration order, which
    /// is not a defined order; null when none match.
    /// </summary>
    public SheetCornerHabit? AnchorOf(string fragment) => Anchors
        .Where(anchor => anchor.Key.Contains(fragment, StringComparison.OrdinalIgnoreCase))
        .Select(anchor => anchor.Value).FirstOrDefault();
}

/// <summary>
/// The dimension composition a chosen reference established.
/// </summary>
public sealed class DimensionHabit
{
    /// <summary>The standard rule this habit carries.</summary>
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>
    /// FirstOffsetMm is the distance to the first dimension row and PitchMm the spacing after it;
    /// both are null when the reference did not establish them.
    /// </summary>
    [JsonPropertyName("firstOffsetMm")] public double? FirstOffsetMm { get; set; }
    [JsonPropertyName("pitchMm")] public double? PitchMm { get; set; }
    [JsonPropertyName("references")] public int References { get; set; }
}

/// <summary>
/// The detail-placement habit a chosen reference established: the directions its details sit in
/// and the measured gap.
/// </summary>
public sealed class DetailPlacementHabit
{
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    [JsonPropertyName("directions")] public List<string> Directions { get; set; } = new();
    /// <summary>
    /// A gap that is NaN or infinite is treated as missing by Says.
    /// </summary>
    [JsonPropertyName("gapMm")] public double? GapMm { get; set; }

    /// <summary>The habit speaks only when it has directions and a finite gap.</summary>
    public bool Says => Directions.Count > 0 && GapMm is { } gap && double.IsFinite(gap);
    /// <summary>Nth detail's direction, cycling through the recorded directions.</summary>
    public string DirectionFor(int nth) => Directions[nth % Directions.Count];
}

/// <summary>
/// The layout habit a chosen reference established: front view fraction, gaps, the iso view's
/// corner and offset, and per-role gaps, offsets and extents.
/// </summary>
public sealed class LayoutHabit
{
    /// <summary>The standard rule this habit carries.</summary>
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>
    /// Null when the reference gave no front fraction.
    /// </summary>
    [JsonPropertyName("frontFraction")] public double[]? FrontFraction { get; set; }
    [JsonPropertyName("gapSideMm")] public double? GapSideMm { get; set; }
    [JsonPropertyName("gapTopMm")] public double? GapTopMm { get; set; }
    [JsonPropertyName("isoCorner")] public string? IsoCorner { get; set; }
    [JsonPropertyName("isoOffsetMm")] public double[]? IsoOffsetMm { get; set; }
    /// <summary>Gaps keyed by role, and offsets from the front view keyed by role.</summary>
    [JsonPropertyName("gapToRoleMm")] public Dictionary<string, double> GapToRoleMm { get; set; } = new();
    /// <summary>
    /// Offsets are arrays, so each role's offset holds one value per sheet axis.
    /// </summary>
    [JsonPropertyName("offsetFromFrontMm")] public Dictionary<string, double[]> OffsetFromFrontMm { get; set; } = new();
    /// <summary>Extents keyed by role.</summary>
    [JsonPropertyName("extentOfSpan")] public Dictionary<string, double[]> ExtentOfSpan { get; set; } = new();
    [JsonPropertyName("references")] public int References { get; set; }
}

/// <summary>
/// A sheet-corner anchor: an offset from a named corner of the sheet.
/// </summary>
public sealed class SheetCornerHabit
{
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>e.g. "bottomright", "bottomleft", "topleft".</summary>
    [JsonPropertyName("corner")] public string Corner { get; set; } = "";
    /// <summary>The offset from that corner.</summary>
    [JsonPropertyName("offsetMm")] public double[]? OffsetMm { get; set; }
    /// <summary>
    /// Counts how many references agreed on this anchor.
    /// </summary>
    [JsonPropertyName("references")] public int References { get; set; }

    /// <summary>True for the top corners.</summary>
    public bool FromTheTop => Corner.StartsWith("top", StringComparison.OrdinalIgnoreCase);
    /// <summary>True for the left corners.</summary>
    public bool FromTheLeft => Corner.EndsWith("left", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The dimension preferences a standard surfaces: unit, fraction denominator, and decimals.</summary>
public sealed class DimensionStyle
{
    [JsonPropertyName("ruleId")] public string? RuleId { get; set; }
    /// <summary>The dimension unit; null leaves it unset.</summary>
    [JsonPropertyName("dimensionUnit")] public string? DimensionUnit { get; set; }
    /// <summary>
    /// Null leaves the fraction denominator unset, like the other fields that count toward
    /// Overrides.
    /// </summary>
    [JsonPropertyName("fractionDenominator")] public int? FractionDenominator { get; set; }
    /// <summary>The decimals override; null leaves it unset.</summary>
    [JsonPropertyName("decimals")] public int? Decimals { get; set; }
    /// <summary>How many references attest the fields above, and how many wrote them.</summary>
    [JsonPropertyName("writtenOf")] public int WrittenOf { get; set; }
    /// <summary>
    /// Written is the number of references that wrote the fields, out of WrittenOf that attest
    /// them.
    /// </summary>
    [JsonPropertyName("written")] public int Written { get; set; }

    /// <summary>True when the standard says anything at all (else it no-ops).</summary>
    [JsonIgnore] public bool Overrides => DimensionUnit != null || FractionDenominator != null || Decimals != null;
}
