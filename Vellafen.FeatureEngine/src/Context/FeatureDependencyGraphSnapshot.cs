namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// A model's dependency graph, one adjacency entry per feature. <c>Empty</c> stands for a missing or empty
/// model.
/// </summary>
public sealed record FeatureDependencyGraphSnapshot(IReadOnlyList<FeatureAdjacency> Features)
{
    /// <summary>
    /// The number of features in the whole tree walk, which can be larger than <c>Features</c> —
    /// <see cref="Truncated"/> says whether the bound cut the listing short.
    /// </summary>
    public int TotalFeatureCount { get; init; }

    /// <summary>
    /// True only when at least one feature past the cap was walked but not listed.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Empty carries a zero total count and Truncated false, so it cannot be told apart from a
    /// model with no features.
    /// </summary>
    public static FeatureDependencyGraphSnapshot Empty { get; } = new(Array.Empty<FeatureAdjacency>());
}
