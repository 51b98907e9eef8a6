using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Where one of a view's own notes sits and which view it belongs to.
/// </summary>
public sealed class AnnotationPlacement
{
    /// <summary>
    /// Serialized as "kind"; defaults to the empty string rather than null, so readers never see a
    /// missing kind.
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>
    /// Null where the note carries no text.
    /// </summary>
    [JsonPropertyName("text")]
    public string? Text { get; set; }

    /// <summary>The note's own anchor on the sheet, in metres.</summary>
    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    /// <summary>The view the note belongs to.</summary>
    [JsonPropertyName("ownerView")]
    public string? OwnerView { get; set; }

    /// <summary>Whether this note is attached to a view by a leader line.</summary>
    [JsonPropertyName("hasLeader")]
    public bool? HasLeader { get; set; }

    /// <summary>The leader's end on the view.</summary>
    [JsonPropertyName("leaderAttach")]
    public double[]? LeaderAttach { get; set; }

    /// <summary>The note's own colour.</summary>
    [JsonPropertyName("color")]
    public int? Color { get; set; }

    /// <summary>Whether an authored format sits on the note at all.</summary>
    [JsonPropertyName("formatOwned")]
    public bool? FormatOwned { get; set; }
}

/// <summary>Sheet-level units and scale that materially change graphic geometry.</summary>
public sealed class DrawingUnits
{
    /// <summary>
    /// The sheet's linear unit name as extracted; null where none was read.
    /// </summary>
    [JsonPropertyName("linearUnit")]
    public string? LinearUnit { get; set; }

    /// <summary>
    /// Decimal places shown for linear values; null where not recorded.
    /// </summary>
    [JsonPropertyName("linearDecimals")]
    public int? LinearDecimals { get; set; }

    /// <summary>
    /// Decimal places shown for angles; null where not recorded.
    /// </summary>
    [JsonPropertyName("angularDecimals")]
    public int? AngularDecimals { get; set; }

    /// <summary>
    /// Null where the unit system was not read.
    /// </summary>
    [JsonPropertyName("unitSystem")]
    public string? UnitSystem { get; set; }
}

/// <summary>
/// A sheet. Scale changes how every view is proportioned and paper size changes what fits.
/// </summary>
public sealed class DrawingSheetInfo
{
    /// <summary>
    /// Defaults to the empty string, so a sheet always serializes with a name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("paperSize")]
    public string? PaperSize { get; set; }

    [JsonPropertyName("scale")]
    public string? Scale { get; set; }

    /// <summary>
    /// Numeric form of Scale; null where the scale text was not turned into a number.
    /// </summary>
    [JsonPropertyName("scaleDecimal")]
    public double? ScaleDecimal { get; set; }

    [JsonPropertyName("templateName")]
    public string? TemplateName { get; set; }

    /// <summary>
    /// Sheet width in metres; null where the paper size gave no dimensions.
    /// </summary>
    [JsonPropertyName("widthMeters")]
    public double? WidthMeters { get; set; }

    [JsonPropertyName("heightMeters")]
    public double? HeightMeters { get; set; }
}

/// <summary>
/// A drawing view.
/// </summary>
public sealed class DrawingViewInfo
{
    /// <summary>
    /// Defaults to the empty string, so every view serializes with a name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to "unknown", which is not among DrawingViewKinds.All, so the kind checks return
    /// false for it.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "unknown";

    /// <summary>
    /// Null for views without a label.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("isFlatPattern")]
    public bool? IsFlatPattern { get; set; }

    // ---- Relationships between views -------------------------------------

    /// <summary>The view this one is derived from.</summary>
    [JsonPropertyName("baseViewName")]
    public string? BaseViewName { get; set; }

    /// <summary>
    /// Null where the view has no recorded alignment to another view.
    /// </summary>
    [JsonPropertyName("alignment")]
    public string? Alignment { get; set; }

    /// <summary>
    /// Null where not read.
    /// </summary>
    [JsonPropertyName("usesParentScale")]
    public bool? UsesParentScale { get; set; }

    /// <summary>Whether the view scales its own hatch pattern.</summary>
    [JsonPropertyName("scalesHatchPattern")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ScalesHatchPattern { get; set; }

    // ---- Section / detail ------------------------------------------------

    /// <summary>A section's cut line.</summary>
    [JsonPropertyName("sectionLine")]
    public double[]? SectionLine { get; set; }

    /// <summary>A detail's centre point.</summary>
    [JsonPropertyName("detailCenter")]
    public double[]? DetailCenter { get; set; }

    /// <summary>The section letters this view names.</summary>
    [JsonPropertyName("sectionLabels")]
    public List<string> SectionLabels { get; set; } = new();

    /// <summary>The detail letters this view names.</summary>
    [JsonPropertyName("detailLabels")]
    public List<string> DetailLabels { get; set; } = new();

    // ---- Placement -------------------------------------------------------

    [JsonPropertyName("position")]
    public double[]? Position { get; set; }

    /// <summary>
    /// Null where the outline was not read.
    /// </summary>
    [JsonPropertyName("outline")]
    public double[]? Outline { get; set; }

    /// <summary>
    /// Omitted from the JSON while null, so readers must treat an absent "sheet" as unknown.
    /// </summary>
    [JsonPropertyName("sheet")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Sheet { get; set; }       // which sheet the view belongs to, when known

    /// <summary>
    /// Omitted from the JSON while null.
    /// </summary>
    [JsonPropertyName("exploded")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Exploded { get; set; }

    [JsonPropertyName("useSheetScale")]
    public bool? UseSheetScale { get; set; }

    /// <summary>
    /// The view's own scale; compare UseSheetScale before relying on it.
    /// </summary>
    [JsonPropertyName("scale")]
    public double? Scale { get; set; }

    /// <summary>
    /// Null where no referenced model was read.
    /// </summary>
    [JsonPropertyName("refModel")]
    public string? RefModel { get; set; }

    // ---- How the view is drawn -------------------------------------------

    [JsonPropertyName("orientationName")]
    public string? OrientationName { get; set; }

    /// <summary>The model configuration this view is of.</summary>
    [JsonPropertyName("referencedConfiguration")]
    public string? ReferencedConfiguration { get; set; }

    /// <summary>How the view is rendered.</summary>
    [JsonPropertyName("displayMode")]
    public string? DisplayMode { get; set; }

    /// <summary>
    /// Null where the display mode does not apply or was not read.
    /// </summary>
    [JsonPropertyName("edgesInShadedMode")]
    public bool? EdgesInShadedMode { get; set; }

    /// <summary>
    /// The untranslated type code beside the mapped Type word; zero when none was set.
    /// </summary>
    [JsonPropertyName("typeRaw")]
    public int TypeRaw { get; set; }

    // ---- Annotation counts -----------------------------------------------

    [JsonPropertyName("dimensionCount")]
    public int DimensionCount { get; set; }

    /// <summary>
    /// Note texts as extracted, not AnnotationPlacement entries.
    /// </summary>
    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Dimension texts as shown, which may differ from DimensionCount in length.
    /// </summary>
    [JsonPropertyName("dimensionTexts")]
    public List<string> DimensionTexts { get; set; } = new();

    /// <summary>
    /// Keyed by annotation type word; an absent key means a count of zero.
    /// </summary>
    [JsonPropertyName("annotationCountByType")]
    public Dictionary<string, int> AnnotationCountByType { get; set; } = new();

    // ---- Cosmetic threads --------------------------------------------------------

    [JsonPropertyName("cosmeticThreadCount")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? CosmeticThreadCount { get; set; }
}

/// <summary>
/// Every drawing-view <i>type</i> this library names — the one word that decides what a view
/// shows and how other views may refer to it.
/// </summary>
public static class DrawingViewKinds
{
    /// <summary>
    /// Values are lower-case; the checks below compare case-insensitively and trim, so " Front "
    /// matches too.
    /// </summary>
    public const string Front = "front";
    public const string Back = "back";
    public const string Top = "top";
    public const string Bottom = "bottom";
    public const string Left = "left";
    public const string Right = "right";
    public const string Isometric = "isometric";
    /// <summary>
    /// Named and Standard are absent from All, so a lookup against All rejects them.
    /// </summary>
    public const string Named = "named";
    public const string Standard = "standard";
    public const string Projected = "projected";
    public const string Section = "section";
    public const string Detail = "detail";
    public const string Auxiliary = "auxiliary";
    /// <summary>
    /// Uses an underscore; Words turns it into "flat pattern" for display.
    /// </summary>
    public const string FlatPattern = "flat_pattern";

    /// <summary>The six standard orthographic projections.</summary>
    public static readonly IReadOnlyList<string> Orthographic =
        new[] { Front, Top, Right, Left, Bottom, Back };

    /// <summary>The view kinds derived from another view.</summary>
    public static readonly IReadOnlyList<string> Derived =
        new[] { Projected, Section, Detail, Auxiliary };

    /// <summary>Every kind this library names.</summary>
    public static readonly IReadOnlyList<string> All =
        new[]
        {
            Front, Back, Top, Bottom, Left, Right, Isometric,
            Projected, Section, Detail, Auxiliary, FlatPattern,
        };

    /// <summary>
    /// The kinds the drawing names by a label.
    /// </summary>
    public static readonly IReadOnlyList<string> Labelled =
        new[] { Section, Detail, Auxiliary, FlatPattern };

    /// <summary>
    /// Null, blank or unknown kinds all give false rather than throwing.
    /// </summary>
    public static bool CarriesALabel(string? kind) => Contains(Labelled, kind);
    public static bool IsOrthographic(string? kind) => Contains(Orthographic, kind);
    public static bool IsDerived(string? kind) => Contains(Derived, kind);
    /// <summary>
    /// Matches one kind exactly, not a family of kinds.
    /// </summary>
    public static bool IsSection(string? kind) => Is(kind, Section);
    public static bool IsDetail(string? kind) => Is(kind, Detail);
    public static bool IsAuxiliary(string? kind) => Is(kind, Auxiliary);

    /// <summary>
    /// Whether a kind <i>is</i> the named kind — for decisions that are about that kind
    /// specifically, which <see cref="CarriesALabel"/> does not answer for.
    /// </summary>
    public static bool Is(string? kind, string expected)
        => kind != null && string.Equals(kind.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A type word in running text — underscores to spaces ("flat pattern").
    /// </summary>
    public static string Words(string kind) => kind.Replace('_', ' ');

    /// <summary>
    /// Why a <i>planned</i> view is not one the drawing has.
    /// </summary>
    public static string NotBuildableReason(string kind)
        => $"{kind} views are not generated yet — planned as optional and skipped at execution";

    /// <summary>
    /// Trims before comparing, so stray whitespace from extraction does not hide a kind.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> kinds, string? kind)
    {
        if (kind == null) return false;
        var k = kind.Trim();
        foreach (var candidate in kinds)
            if (string.Equals(candidate, k, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

/// <summary>
/// The letter or pair a section, detail or auxiliary view carries in its name.
/// </summary>
public static class DrawingViewLabels
{
    /// <summary>
    /// Matches "A-A" or "a - b" as whole letters; word boundaries keep it from matching inside
    /// longer words.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PairedLabel = new(
        "\\b([A-Za-z])\\s*-\\s*([A-Za-z])\\b", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// A single letter standing alone just before "(" or at the end, as in "Detail C" or "Detail C
    /// (2:1)".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LoneLabel = new(
        "\\b([A-Za-z])\\b\\s*(?:\\(|$)", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>The declared label pair — "A-A", "B-B" — or a lone letter, or null without one.</summary>
    public static string? DependentLabel(string type, string? name)
    {
        // Blank names carry no label.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only section, detail and auxiliary views are read for a label; a flat pattern is
        // labelled yet gives null here.
        if (!DrawingViewKinds.IsSection(type) && !DrawingViewKinds.IsDetail(type)
            && !DrawingViewKinds.IsAuxiliary(type)) return null;
        // The pair is tried first, so "Section A-A" yields "A-A" rather than the lone letter.
        var pair = PairedLabel.Match(name);
        if (pair.Success)
            return pair.Groups[1].Value.ToUpperInvariant() + "-" + pair.Groups[2].Value.ToUpperInvariant();
        var lone = LoneLabel.Match(name);
        return lone.Success ? lone.Groups[1].Value.ToUpperInvariant() : null;
    }
}
