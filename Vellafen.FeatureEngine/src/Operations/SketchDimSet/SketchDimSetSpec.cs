using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

/// <summary>
/// Strongly-typed, normalized specification for the <c>sketch_set_dimension</c> tool.
///
/// Supports BOTH:
///  - FLAT components → <see cref="ComponentPath"/> = null
///  - ASSEMBLIES → <see cref="ComponentPath"/> names the component holding the sketch.
/// </summary>
public sealed class SketchDimSetSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>Required: the sketch to modify (e.g., 'Sketch1', 'Esbozo'). Normalized from sketchName/sketch_name/sketch.</summary>
    [JsonPropertyName("sketchName")]
    public string SketchName { get; init; } = "";

    /// <inheritdoc />
    [JsonIgnore]
    public string TargetFeatureName => SketchName;

    /// <summary>Optional: name of the existing dimension to modify. Empty = use first dimension matching orientation.</summary>
    [JsonPropertyName("dimensionName")]
    public string? DimensionName { get; init; }

    /// <summary>New dimension value in meters (API native unit). Already converted.</summary>
    [JsonPropertyName("valueMeters")]
    public double ValueMeters { get; init; }

    /// <summary>
    /// Dimension to drive: <c>horizontal</c> (X axis) or <c>vertical</c> (Y axis). Defaults to
    /// <c>horizontal</c>.
    /// </summary>
    [JsonPropertyName("orientation")]
    public string Orientation { get; init; } = "horizontal";

    /// <summary>
    /// <c>true</c> when the caller EXPLICITLY asked for an orientation, which must then be
    /// honoured as an axis choice.
    /// </summary>
    [JsonIgnore]
    public bool IsOrientationExplicit { get; init; }

    /// <summary>
    /// Explicit component path; null when none was given.
    /// </summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}
