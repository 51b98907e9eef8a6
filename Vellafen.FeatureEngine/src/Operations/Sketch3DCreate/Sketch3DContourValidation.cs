/*
 * Immutable init-only records for the outcome of checking a 3D sketch contour: whether it closes,
 * how many path entities and closed shapes were counted, and each gap's kind, position and
 * distance in millimetres.
 */
namespace Vellafen.FeatureEngine.Operations.Sketch3DCreate;

internal sealed class Sketch3DContourValidationResult
{
    public bool Closed { get; init; }

    public int PathEntityCount { get; init; }

    public int ClosedShapeCount { get; init; }

    public IReadOnlyList<Sketch3DContourGap> Gaps { get; init; } = Array.Empty<Sketch3DContourGap>();

    public string Summary { get; init; } = "";
}

internal sealed class Sketch3DContourGap
{
    public string Kind { get; init; } = "junction";

    public double AtXmm { get; init; }

    public double AtYmm { get; init; }

    public double AtZmm { get; init; }

    public double DistanceMm { get; init; }

    public int AfterEntityIndex { get; init; }
}
