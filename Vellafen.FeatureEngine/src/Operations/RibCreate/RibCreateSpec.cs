using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.RibCreate;

/// <summary>
/// One measured rib profile endpoint: its position, how far it is from the
/// body, and where the caller asked it to land, all in millimetres.
/// </summary>
/// <param name="Label">Which endpoint this row measured.</param>
/// <param name="XMm">The endpoint's X position, millimetres.</param>
/// <param name="YMm">The endpoint's Y position, millimetres.</param>
/// <param name="ZMm">The endpoint's Z position, millimetres.</param>
/// <param name="GapMm">How far the endpoint is from the body, millimetres.</param>
/// <param name="TargetXMm">Requested X position, millimetres.</param>
/// <param name="TargetYMm">Requested Y position, millimetres.</param>
/// <param name="TargetZMm">Requested Z position, millimetres.</param>
public readonly record struct RibEndpointReach(
    string Label, double XMm, double YMm, double ZMm, double GapMm,
    double TargetXMm = 0, double TargetYMm = 0, double TargetZMm = 0);

/// <summary>
/// Typed spec for <c>create_rib</c>.
/// </summary>
public sealed class RibCreateSpec : IComponentScopedSpec
{
    /// <summary>Rib wall thickness in metres (converted from mm by the normalizer).</summary>
    [JsonPropertyName("thicknessMeters")]
    public double ThicknessMeters { get; init; }

    /// <summary>
    /// When true the rib is built on both sides of the sketch plane. Default false
    /// (one-sided rib). Passed as <c>InsertRib</c>'s first argument.
    /// </summary>
    [JsonPropertyName("isTwoSided")]
    public bool IsTwoSided { get; init; }

    /// <summary>
    /// When true the rib's material grows on the opposite side of the profile from
    /// the insertion builder's convention (still selected by name). Default false.
    /// </summary>
    [JsonPropertyName("reverseDirection")]
    public bool ReverseDirection { get; init; }

    /// <summary>
    /// Forwarded to <c>InsertRib</c>'s sketch-normal argument. Default false.
    /// </summary>
    [JsonPropertyName("isNormToSketch")]
    public bool IsNormToSketch { get; init; }

    /// <summary>
    /// Optional feature-stage sketch name to use as the rib profile.
    /// When absent, the executor resolves the profile sketch from the feature tree.
    /// </summary>
    [JsonPropertyName("sketchName")]
    public string? SketchName { get; init; }

    /// <inheritdoc cref="IComponentScopedSpec.ComponentPath"/>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
