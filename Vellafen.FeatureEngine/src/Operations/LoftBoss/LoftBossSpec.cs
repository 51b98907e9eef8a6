using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>
/// A validated loft request. Profiles are blended in request order: the
/// first profile becomes the loft root section and each subsequent section
/// continues from the previous one, so a reordered list changes the cross
/// sections between.
/// </summary>
public sealed class LoftBossSpec : IComponentScopedSpec
{
    /// <summary>The ordered cross-section profiles.</summary>
    [JsonPropertyName("profileSketchNames")]
    public IReadOnlyList<string> ProfileSketchNames { get; init; } = Array.Empty<string>();

    /// <summary>Guide curves the loft aligns each cross section to, in order.</summary>
    [JsonPropertyName("guideCurveNames")]
    public IReadOnlyList<string> GuideCurveNames { get; init; } = Array.Empty<string>();

    /// <summary>The centerline sketch curve, or null for none.</summary>
    [JsonPropertyName("centerlineName")]
    public string? CenterlineName { get; init; }

    /// <summary>Join the first and last blended sections into a closed loft.</summary>
    [JsonPropertyName("closed")]
    public bool Closed { get; init; }

    /// <summary>The tangency condition at the first profile.</summary>
    [JsonPropertyName("startTangency")]
    public LoftEndTangency StartTangency { get; init; }

    /// <summary>The tangency condition at the last profile.</summary>
    [JsonPropertyName("endTangency")]
    public LoftEndTangency EndTangency { get; init; }

    /// <summary>The start end-tangency strength magnitude; an omitted value is 1.0, the API default.</summary>
    [JsonPropertyName("startTangentLength")]
    public double StartTangentLength { get; init; } = 1d;

    /// <summary>The end end-tangency strength magnitude; an omitted value is 1.0, the API default.</summary>
    [JsonPropertyName("endTangentLength")]
    public double EndTangentLength { get; init; } = 1d;

    /// <summary>How the guide curves influence the loft.</summary>
    [JsonPropertyName("guideCurveInfluence")]
    public LoftGuideCurveInfluence GuideCurveInfluence { get; init; }

    /// <summary>Merge result (default true).</summary>
    [JsonPropertyName("merge")]
    public bool Merge { get; init; } = true;

    /// <summary>Requests a thin-feature loft; then a valid wall thickness is required.</summary>
    [JsonPropertyName("thinFeature")]
    public bool ThinFeature { get; init; }

    /// <summary>The even wall thickness in meters, used when thinFeature is true.</summary>
    [JsonPropertyName("wallThicknessMeters")]
    public double WallThicknessMeters { get; init; }

    /// <summary>Optional nested-component target; null targets the root model.</summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
