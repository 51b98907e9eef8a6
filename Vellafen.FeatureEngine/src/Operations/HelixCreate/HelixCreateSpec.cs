using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Operations.HelixCreate;

/// <summary>
/// Typed, immutable inputs to create_helix.
///
/// Every length is in metres.
/// </summary>
public sealed class HelixCreateSpec
{
    /// <summary>Profile sketch the helix is built on.</summary>
    [JsonPropertyName("sketchName")]
    public string SketchName { get; init; }

    /// <summary>Which two of the three core dimensions the caller is fixing.</summary>
    [JsonPropertyName("definedBy")]
    public HelixDefinition DefinedBy { get; init; }

    /// <summary>Axial rise per revolution in metres.</summary>
    [JsonPropertyName("pitchMeters")]
    public double PitchMeters { get; init; }

    /// <summary>Total turns. May be fractional.</summary>
    [JsonPropertyName("revolutions")]
    public double Revolutions { get; init; }

    /// <summary>Total axial length in metres.</summary>
    [JsonPropertyName("heightMeters")]
    public double HeightMeters { get; init; }

    /// <summary>Rotation start angle in degrees, [0, 360).</summary>
    [JsonPropertyName("startAngleDegrees")]
    public double StartAngleDegrees { get; init; }

    /// <summary>Winding hand.</summary>
    [JsonPropertyName("handedness")]
    public HelixHandedness Handedness { get; init; }

    /// <summary>Apparent-direction flip.</summary>
    [JsonPropertyName("reverseDirection")]
    public bool ReverseDirection { get; init; }

    /// <summary>Taper angle in degrees. 0 is a plain cylindrical helix.</summary>
    [JsonPropertyName("taperAngleDegrees")]
    public double TaperAngleDegrees { get; init; }

    /// <summary>Whether the taper grows outward.</summary>
    [JsonPropertyName("taperOutward")]
    public bool TaperOutward { get; init; }

    /// <summary>
    /// Only a strictly positive angle counts; Validate has already refused negative ones.
    /// </summary>
    public bool IsTapered => TaperAngleDegrees > 0;

    /// <summary>
    /// Apparent winding direction as a caller would draw it, combining the hand
    /// with the reverse flag. Threads are right-hand by convention.
    /// </summary>
    public bool Clockwise => Handedness == HelixHandedness.Right ? ReverseDirection : !ReverseDirection;
}
