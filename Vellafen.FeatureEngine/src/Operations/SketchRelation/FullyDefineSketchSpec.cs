using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Clean spec model for <c>fully_define_sketch</c>: drive the named sketch to fully defined
/// with SolidWorks' <i>Automatic Dimensions and Relations</i>.
/// </summary>
/// <remarks>
/// The spec names an existing sketch rather than producing one, so the operation carries
/// <see cref="IFeatureTargetedSpec"/>; <see cref="TargetFeatureName"/> is the sketch name.
/// </remarks>
public sealed record FullyDefineSketchSpec : IFeatureTargetedSpec
{
    /// <inheritdoc />
    public string? TargetFeatureName => SketchName;

    /// <summary>
    /// Name of the target sketch.
    /// </summary>
    public string? SketchName { get; init; }

    /// <summary>
    /// Persistent-id string for the target sketch, as an alternative to
    /// <see cref="SketchName"/>.
    /// </summary>
    public string? SketchPid { get; init; }

    /// <summary>Whether relations may be added. Defaults to true.</summary>
    public bool AddRelations { get; init; } = true;

    /// <summary>Whether dimensions may be added. Defaults to true.</summary>
    public bool AddDimensions { get; init; } = true;
}
