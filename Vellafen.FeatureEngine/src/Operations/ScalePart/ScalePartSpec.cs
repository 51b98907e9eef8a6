using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ScalePart;

/// <summary>
/// Wire contract for the <c>scale_part</c> tool. Claude sends
/// <c>{"scaleFactor": 2.0, "centroidType": "centroid"}</c> and we scale
/// the selected solid body uniformly around its centroid (or the part origin).
///
/// Examples:
///   scale_part(scaleFactor=2.0)                         — scale around body centroid
///   scale_part(scaleFactor=0.5,  centroidType="origin")  — scale around part origin
///   scale_part(scaleFactor=1.5, componentPath="rod-1")  — scale a sub-part in assembly
/// </summary>
public sealed class ScalePartSpec : IComponentScopedSpec
{
    /// <summary>Uniform scale factor: 2.0 doubles the size; 0.5 halves it.</summary>
    [JsonPropertyName("scaleFactor")]
    public double ScaleFactor { get; init; } = 2.0;

    /// <summary>"centroid" (default) or "origin" — the scale centre point.</summary>
    [JsonPropertyName("centroidType")]
    public string CentroidType { get; init; } = "centroid";

    /// <summary>
    /// Null or blank means the active part itself rather than a component of an assembly.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
