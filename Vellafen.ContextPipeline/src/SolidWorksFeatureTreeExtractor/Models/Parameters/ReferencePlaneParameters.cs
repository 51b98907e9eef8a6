/*
 * Holds one reference plane's settings: up to three ReferenceEntity records it is built from,
 * offset and angle values, and arrays for normal, origin and transform. ReferenceEntity is a
 * record, so instances with equal members compare equal.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;

public sealed class ReferencePlaneParameters
{
    public int PlaneType { get; init; }
    public string PlaneTypeName { get; init; } = "";
    public double? OffsetDistanceMeters { get; init; }
    public double? AngleRadians { get; init; }
    /// <summary>
    /// Set separately from AngleRadians; nothing here keeps the two consistent.
    /// </summary>
    public double? AngleDegrees { get; init; }
    public bool ReverseDirection { get; init; }
    public bool FlipOffset { get; init; }
    public ReferenceEntity? FirstReference { get; init; }
    public ReferenceEntity? SecondReference { get; init; }
    public ReferenceEntity? ThirdReference { get; init; }
    public double[]? Normal { get; init; }
    public double[]? Origin { get; init; }
    public double[]? TransformMatrix { get; init; }
}

public sealed record ReferenceEntity
{
    public string? Name { get; init; }
    public string? EntityType { get; init; }
    public string? PersistentReferenceId { get; init; }
    public bool IsBasePlane { get; init; }
    public int? ConstraintType { get; init; }
    public string? ConstraintTypeName { get; init; }
}
