using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// This is the validated output of RefPlaneInputNormalizer.Parse. The offset and angle are already
/// in metres and radians, and the offset is always non-negative, with its side carried only by
/// FlipOffset.
/// </summary>
public sealed class RefPlaneSpec : IComponentScopedSpec {
    /// <summary>
    /// The geometric construction for the new plane.
    /// "offset"  — inserts a plane parallel to the reference face at a signed distance.
    /// "angle"   — inserts a plane at angleRadians from the reference face.
    /// "threePoint" — inserts a plane through three vertices.
    /// "midplane" — a plane halfway between two others.
    /// "parallelThroughPoint" — a plane parallel to the reference and passing through a vertex.
    /// "face" — promote the reference face to a construction plane as-is.
    /// Defaults to "offset" when not supplied.
    /// </summary>
    [JsonPropertyName("planeType")]
    public string PlaneType { get; init; } = "offset";

    /// <summary>
    /// Primary reference entity:
    ///   "face"        — a planar face PID or a standard plane name ("Front Plane", "Top Plane", "Right Plane")
    ///   "threePoint"  — first vertex PID
    /// </summary>
    [JsonPropertyName("reference1")]
    public string Reference1 { get; init; } = "";

    /// <summary>Offset in metres along the reference face normal. Used when planeType == "offset".</summary>
    [JsonPropertyName("offsetMeters")]
    public double OffsetMeters { get; init; }

    /// <summary>Angle in radians. Used when planeType == "angle".</summary>
    [JsonPropertyName("angleRadians")]
    public double AngleRadians { get; init; }

    /// <summary>
    /// When true, the created plane appears on the opposite side.
    /// Default: false.
    /// </summary>
    [JsonPropertyName("flipOffset")]
    public bool FlipOffset { get; init; }

    /// <summary>
    /// Secondary reference entity:
    ///   "threePoint" — second vertex PID
    ///   "midplane" — second plane or planar face
    ///   "parallelThroughPoint" — vertex the plane passes through
    /// </summary>
    [JsonPropertyName("reference2")]
    public string Reference2 { get; init; } = "";

    /// <summary>
    /// Tertiary reference entity:
    ///   "threePoint" — third vertex PID
    /// Not used for other plane types.
    /// </summary>
    [JsonPropertyName("reference3")]
    public string Reference3 { get; init; } = "";

    /// <summary>
    /// Null means the plane is built outside any component. The value comes from
    /// ComponentPathReader.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
