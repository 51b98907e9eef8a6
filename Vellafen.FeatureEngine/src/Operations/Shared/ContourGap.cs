namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// One place where a contour does not join up, in millimetres.
/// </summary>
public sealed class ContourGap
{
    /// <summary>X coordinate of the gap.</summary>
    public double AtXmm { get; init; }

    /// <summary>Y coordinate of the gap.</summary>
    public double AtYmm { get; init; }

    /// <summary>How wide the gap is.</summary>
    public double DistanceMm { get; init; }

    /// <summary>The index of the entity the gap follows.</summary>
    public int AfterEntityIndex { get; init; }

    /// <summary>What kind of gap this is.</summary>
    public string Kind { get; init; } = "junction";
}
