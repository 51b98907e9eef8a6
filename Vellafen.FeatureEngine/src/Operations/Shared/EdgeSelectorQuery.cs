namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// A parsed edge-selection predicate. Every property left at its default narrows nothing.
/// </summary>
public sealed record EdgeSelectorQuery
{
    /// <summary>
    /// The selector text as given; empty means no selector text was kept.
    /// </summary>
    public string Raw { get; init; } = "";
    public bool All { get; init; }
    public EdgeRank Rank { get; init; }
    /// <summary>
    /// Direction components; left at zero they narrow nothing.
    /// </summary>
    public double DirX { get; init; }
    public double DirY { get; init; }
    public double DirZ { get; init; }
    public string? DirectionToken { get; init; }
    /// <summary>
    /// Null applies no sharpness predicate; true or false filters either way.
    /// </summary>
    public bool? RequireSharp { get; init; }
    /// <summary>Minimum adjacent cylindrical-face radius in millimetres.</summary>
    public double FilletRadiusMm { get; init; }
    /// <summary>Require at least one adjacent cylindrical face. Null = no boundary predicate.</summary>
    public bool? RequireFilletBoundary { get; init; }
    /// <summary>Required curve type. Null = no type predicate.</summary>
    public string? RequireType { get; init; }
    /// <summary>Required axis direction. Null = no axis predicate. <see cref="AxisToken"/> is the echo value.</summary>
    public double[]? RequireAxis { get; init; }
    public string? AxisToken { get; init; }
}
