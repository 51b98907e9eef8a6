/*
 * Holds the deserialized input for a base revolve: the sketch to revolve, the axis, the angles and
 * optional thin-wall settings, with JSON names set by the attributes. SketchName, RevolveType and
 * AxisName are required. The other members default to a full 360-degree, single-direction,
 * non-thin revolve about an entity of type "AXIS".
 */
using System.Text.Json.Serialization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveBase;

// ─── Input ───────────────────────────────────────────────────────────────────

public sealed class RevolveBaseSpec
{
    [JsonPropertyName("sketchName")]
    public required string SketchName { get; init; }

    [JsonPropertyName("revolveType")]
    public required RevolveType RevolveType { get; init; }

    /// <summary>Angle in degrees.</summary>
    [JsonPropertyName("angleDeg")]
    public double AngleDeg { get; init; } = 360.0;

    /// <summary>Second direction angle (degrees).</summary>
    [JsonPropertyName("angle2Deg")]
    public double Angle2Deg { get; init; } = 0.0;

    [JsonPropertyName("reverseDir")]
    public bool ReverseDir { get; init; } = false;

    /// <summary>Axis of revolution.</summary>
    [JsonPropertyName("axisName")]
    public required string AxisName { get; init; }

    [JsonPropertyName("axisEntityType")]
    public string AxisEntityType { get; init; } = "AXIS";

    [JsonPropertyName("thinFeature")]
    public bool ThinFeature { get; init; } = false;

    /// <summary>
    /// Given in meters, unlike the angles, which are in degrees. The default of 0 goes with
    /// ThinFeature off.
    /// </summary>
    [JsonPropertyName("wallThicknessMeters")]
    public double WallThicknessMeters { get; init; } = 0.0;

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
