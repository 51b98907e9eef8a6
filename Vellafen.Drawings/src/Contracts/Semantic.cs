using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One text callout placed beside a view. <see cref="OffsetFromViewCenter"/> is relative to the view's center.
/// </summary>
public sealed class PlannedViewCallout
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    /// <summary>
    /// Null when the callout has no planned offset; the array length is not checked here.
    /// </summary>
    [JsonPropertyName("offsetFromViewCenter")]
    public double[]? OffsetFromViewCenter { get; init; }

    [JsonPropertyName("flagged")]
    public bool Flagged { get; init; }
}

/// <summary>
/// An area the layout must not print into. Coordinates are normalized 0..1 over the sheet,
/// x right, y down.
/// </summary>
public sealed class KeepOutZone
{
    /// <summary>
    /// What this area is, e.g. <c>blank_area</c> (empty in the source print) or
    /// <c>prior_marker:&lt;code&gt;</c> (a marker carried forward from a prior pass).
    /// </summary>
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    /// <summary>Which finding this zone answers.</summary>
    [JsonPropertyName("source")]
    public string? Source { get; init; }

    /// <summary>
    /// Four values expected over the 0..1 sheet space, but neither length nor order is checked
    /// here; defaults to empty.
    /// </summary>
    [JsonPropertyName("normalizedBbox")]
    public double[] NormalizedBbox { get; init; } = [];
}

/// <summary>
/// Directions a projected view can take from its parent, and the section cut axis each implies.
/// </summary>
public static class ViewProjectionDirections
{
    /// <summary>
    /// Direction words are compared case-sensitively here, unlike the intent words below, which
    /// ignore case.
    /// </summary>
    public const string RightOf = "right_of";
    public const string LeftOf = "left_of";
    public const string Above = "above";
    public const string Below = "below";

    /// <summary>A horizontal projection direction is a vertical cut; above/below is horizontal.</summary>
    public static bool ImpliesVerticalCut(string direction) =>
        direction == RightOf || direction == LeftOf;

    /// <summary>Whether the direction pins the cut axis either way (above/below is a horizontal cut).</summary>
    public static bool FixesCutAxis(string direction) =>
        direction is RightOf or LeftOf or Above or Below;

    /// <summary>
    /// The cut axis a section placing should use: an explicit declaration wins, otherwise an
    /// implicit projection direction supplies it, otherwise a vertical cut.
    /// </summary>
    public static bool CutsVertically(bool? sectionVertical, string direction) =>
        sectionVertical ?? (!FixesCutAxis(direction) || ImpliesVerticalCut(direction));

    /// <summary>
    /// Axis index a projection along this direction preserves, or <c>null</c> for an unknown word:
    /// 1 for right/left, 0 for above/below.
    /// </summary>
    public static int? PreservedAxis(string direction) => direction switch
    {
        RightOf or LeftOf => 1,
        Above or Below => 0,
        _ => null,
    };
}

/// <summary>How a planned view is created.</summary>
public static class ViewCreationIntents
{
    public const string NamedModelView = "named_model_view";
    public const string ProjectedFromParent = "projected_from_parent";
    public const string SectionFromParent = "section_from_parent";
    public const string FlatPatternFromConfiguration = "flat_pattern_from_configuration";
    public const string DetailFromParent = "detail_from_parent";
    public const string AuxiliaryFromParent = "auxiliary_from_parent";

    /// <summary>
    /// True for the two intents that derive their center from the parent view: detail and
    /// auxiliary views.
    /// </summary>
    public static bool IsParentDerived(string intent) =>
        string.Equals(intent, DetailFromParent, StringComparison.OrdinalIgnoreCase)
        || string.Equals(intent, AuxiliaryFromParent, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for a flat-pattern view taken from a configuration.
    /// </summary>
    public static bool IsFlatPattern(string intent) =>
        string.Equals(intent, FlatPatternFromConfiguration, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Comparison ignores case, so "Named_Model_View" also matches.
    /// </summary>
    public static bool IsNamedModelView(string intent) =>
        string.Equals(intent, NamedModelView, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Which artifact an outcome's template came from.</summary>
public static class TemplateSources
{
    public const string CustomerTemplate = "customer_template";
    public const string VellafenGenericFallback = "vellafen_generic_fallback";

    /// <summary>
    /// Lists every source constant; a new source must be added here too or checks against this list
    /// will miss it.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new string[] { CustomerTemplate, VellafenGenericFallback };
}

/// <summary>
/// Where a view's center came from.
/// </summary>
public static class ViewCenterSources
{
    /// <summary>
    /// Source names are compared with ==, so case and spelling must match exactly.
    /// </summary>
    public const string Learned = "learned";

    /// <summary>Corner learned, but with no metric rule to apply.</summary>
    public const string LearnedIsoCorner = "learned_iso_corner";

    public const string FallbackGrid = "fallback_grid";

    /// <summary>Carried from the reference drawing rather than learned from a model.</summary>
    public const string Reference = "reference";

    /// <summary>True when the center came from a learned mapping — full or corner-only.</summary>
    public static bool IsLearned(string source) =>
        source == Learned || source == LearnedIsoCorner;

    /// <summary>
    /// True when the center is held evidence for the next placement to keep — a learned center or a
    /// reference-drawing value.
    /// </summary>
    public static bool IsHeld(string source) =>
        IsLearned(source) || source == Reference;

    /// <summary>
    /// Layering order between sources: a higher number wins.
    /// </summary>
    public static int Fidelity(string source) => source switch
    {
        Learned or ViewCenterSources.Reference => 2,
        LearnedIsoCorner => 1,
        _ => 0,
    };
}

/// <summary>
/// How many reference documents back the standard a plan follows.
/// </summary>
public sealed class StandardCoverage
{
    /// <summary>How many references contributed.</summary>
    [JsonPropertyName("totalReferenceCount")]
    public int TotalReferenceCount { get; init; }

    /// <summary>
    /// References per part type.
    /// </summary>
    [JsonPropertyName("referenceCountByPartType")]
    public Dictionary<string, int> ReferenceCountByPartType { get; init; } = [];
}
