/*
 * Carries one parsed revolve request, serialised under the camel-case JSON names below. It
 * implements IComponentScopedSpec so the optional component path travels with it.
 * RevolveInputParser sets every property, so the initializer defaults here apply only to specs
 * built or deserialised without those values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.Shared;

public sealed class RevolveSpec : IComponentScopedSpec
{
    [JsonPropertyName("sketchName")]
    public string? SketchName { get; init; }

    /// <summary>
    /// 360 is a full revolution. The parser does not rely on this default; it falls back to
    /// RevolveAngleRange.DefaultDegrees instead.
    /// </summary>
    [JsonPropertyName("angleDeg")]
    public double AngleDeg { get; init; } = 360;

    [JsonPropertyName("revolveType")]
    public RevolveDirectionMode RevolveType { get; init; }

    [JsonPropertyName("angle2Deg")]
    public double Angle2Deg { get; init; }

    [JsonPropertyName("reverseDir")]
    public bool ReverseDir { get; init; }

    [JsonPropertyName("axisName")]
    public string? AxisName { get; init; }

    [JsonPropertyName("axisPid")]
    public string? AxisPid { get; init; }

    [JsonPropertyName("axisEntityType")]
    public string AxisEntityType { get; init; } = "AXIS";

    [JsonPropertyName("thinFeature")]
    public bool ThinFeature { get; init; }

    /// <summary>
    /// Stored in meters, already converted from any millimetre input, and 0 when no thickness was
    /// given.
    /// </summary>
    [JsonPropertyName("wallThicknessMeters")]
    public double WallThicknessMeters { get; init; }

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    [JsonPropertyName("merge")]
    public bool Merge { get; init; } = true;

    /// <summary>
    /// Inputs that were accepted but had no effect, such as a second angle
    /// when revolveType revolves in one direction only. Populated by the
    /// parser.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> IgnoredInputs { get; init; } = Array.Empty<string>();
}
