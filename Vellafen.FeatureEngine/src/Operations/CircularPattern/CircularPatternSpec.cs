using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.CircularPattern;

/// <summary>
/// Result of CircularPatternInputNormalizer.Parse. When it is built there, Count is 2 to 1000 and
/// at least one of AxisName and FacePid is non-blank.
/// </summary>
public sealed record CircularPatternSpec : IComponentScopedSpec
{
    // Name of the feature to be repeated (a hole wizard, cut, boss, etc).
    public string SeedFeatureName { get; init; } = "";

    // Name of the rotation axis, or "" when FacePid supplies the axis instead.
    public string AxisName { get; init; } = "";

    // Total number of instances, including the seed.
    [JsonPropertyName("totalInstances")]
    [JsonConverter(typeof(FlexibleInt32JsonConverter))]
    public int Count { get; init; }

    // true → equal angular spacing. false → use SpacingAngleDeg as-is.
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool EqualSpacing { get; init; } = true;

    // Angle between successive instances, in degrees.
    // Only used when EqualSpacing == false.
    [JsonConverter(typeof(FlexibleDoubleJsonConverter))]
    public double SpacingAngleDeg { get; init; }

    // Face PID of the seed bore/cut face; used for the rotation axis when
    // AxisName is empty.
    public string? FacePid { get; init; }

    // SW's GeometryPattern option: instances are geometry-only copies (no
    // independent feature edits). Quieter / faster feature tree.
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool GeometryPattern { get; init; }

    // Reverse pattern direction.
    [JsonConverter(typeof(FlexibleBoolJsonConverter))]
    public bool ReverseDir { get; init; }

    public string? ComponentPath { get; init; }
}
