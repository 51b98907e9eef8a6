using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// Input for suppress_pattern_instance.
/// FeatureName targets the pattern feature by name (e.g. "CirPattern1").
/// InstanceNumbers is 1-based. "Unsuppress" re-enables previously suppressed instances.
/// </summary>
public sealed record PatternSuppressSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Defaults to empty rather than null, so validators only need the whitespace check.
    /// </summary>
    public string FeatureName { get; init; } = "";

    /// <summary>Satisfies IFeatureTargetedSpec: FeatureName is the pattern to suppress within.</summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>1-based pattern-instance indices to suppress (or unsuppress).</summary>
    public IReadOnlyList<int> InstanceNumbers { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Optional. When true, clears the suppression on the named instances instead of
    /// adding to the suppressed set. Default false (suppress).
    /// </summary>
    public bool Unsuppress { get; init; }

    /// <summary>
    /// Optional. Component instance name / chain when active doc is an Assembly.
    /// IComponentScopedSpec contract; consumers null-check before chained lookups.
    /// </summary>
    public string? ComponentPath { get; init; }
}
