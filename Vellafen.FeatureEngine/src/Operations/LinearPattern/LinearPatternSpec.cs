using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>
/// Parameters for the <c>create_linear_pattern</c> agent tool. Produces a 1D linear pattern
/// (Direction 1) or a 2D grid pattern (Direction 1 + Direction 2 when <see cref="Bidir"/> is
/// true) over a named seed feature.
/// </summary>
public sealed record LinearPatternSpec : IComponentScopedSpec
{
    /// <summary>
    /// Name of the existing feature to repeat. Usually the <c>HoleWzd*</c> name returned by
    /// <c>create_hole_wizard</c>.
    /// </summary>
    public string SeedFeatureName { get; init; } = "";

    /// <summary>
    /// Direction 1: a named axis (e.g. <c>"X"</c>, <c>"Y"</c>), an edge name, or a standard plane
    /// name which is normalised via
    /// <see cref="Context.PatternDirectionSelector.NormalizeStandardPlaneName(string)"/>.
    /// </summary>
    public string Direction1 { get; init; } = "";

    /// <summary>
    /// Total instances (including the seed) along Direction 1. Must be ≥ 2. For 5 holes spanning
    /// x=0..50 use 5 with SpacingMm1=12.5.
    /// </summary>
    [JsonConverter(typeof(FlexibleInt32JsonConverter))]
    public int TotalInstances1 { get; init; }

    /// <summary>
    /// Spacing in millimetres between consecutive instances along Direction 1. Wire format values
    /// are mm fractionals (e.g. <c>12.5</c>).
    /// </summary>
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double SpacingMm1 { get; init; }

    /// <summary>
    /// When true, reverse Direction 1 (repeat in the opposite sense). Default false.
    /// </summary>
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool ReverseDir1 { get; init; }

    /// <summary>
    /// When true, produces a 2D grid: <see cref="TotalInstances2"/>, <see cref="Direction2"/>,
    /// and <see cref="SpacingMm2"/> must also be supplied.
    /// </summary>
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool Bidir { get; init; }

    /// <summary>
    /// Direction 2 for a bidirectional pattern. Required when <see cref="Bidir"/> is true.
    /// </summary>
    public string Direction2 { get; init; } = "";

    /// <summary>
    /// Total Direction-2 instances (including the seed) for a bidirectional pattern. Must be ≥ 1.
    /// Ignored when <see cref="Bidir"/> is false.
    /// </summary>
    [JsonConverter(typeof(FlexibleInt32JsonConverter))]
    public int TotalInstances2 { get; init; } = 1;

    /// <summary>
    /// Direction-2 spacing in mm. Required when <see cref="Bidir"/> is true.
    /// </summary>
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double SpacingMm2 { get; init; }

    /// <summary>
    /// When true, reverse Direction 2. Default false.
    /// </summary>
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool ReverseDir2 { get; init; }

    /// <summary>
    /// When true, requests a geometry pattern. Default false.
    /// </summary>
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool GeometryPattern { get; init; }

    /// <summary>
    /// Optional child-component PathName to pattern.
    /// </summary>
    public string? ComponentPath { get; init; }
}
