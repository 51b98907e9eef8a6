using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.PatternEdit;

/// <summary>
/// One edit of a pattern feature already in the document's feature tree.
///
/// Every directive is optional: a null field leaves that aspect of the pattern untouched.
/// Lengths are metres and angles radians throughout.
/// </summary>
public sealed record PatternEditSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Name of the pattern feature as the feature tree shows it, e.g. "CirPattern1" or "LPattern1".
    /// </summary>
    public required string FeatureName { get; init; } = "";

    /// <summary>
    /// Explicit interface member so shared feature-lookup code can read the target name without
    /// knowing this spec type.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    /// <summary>
    /// Total instance count in direction 1, seed included.
    /// </summary>
    public int? Instances { get; init; }

    /// <summary>
    /// Instance-to-instance spacing in metres on a linear pattern.
    /// </summary>
    public double? SpacingMeters { get; init; }

    /// <summary>
    /// Angular step in radians between adjacent instances of a circular pattern.
    /// </summary>
    public double? SpacingRadians { get; init; }

    /// <summary>
    /// Equal-spacing setting of the pattern. Null leaves it untouched.
    /// </summary>
    public bool? EqualSpacing { get; init; }

    /// <summary>
    /// Flips direction 1. Null leaves the current setting untouched.
    /// </summary>
    public bool? ReverseDirection { get; init; }

    /// <summary>
    /// Instance count in the second direction of a linear pattern; 1 collapses the
    /// pattern to a single row.
    /// </summary>
    public int? Instances2 { get; init; }

    /// <summary>
    /// Second-direction spacing in metres on a linear pattern.
    /// </summary>
    public double? Spacing2Meters { get; init; }

    /// <summary>
    /// Flips the second direction of a linear pattern. Null leaves the current setting untouched.
    /// </summary>
    public bool? ReverseDirection2 { get; init; }

    /// <summary>
    /// 1-based instance indices to skip; instance 1 is the seed. Null leaves the skipped
    /// instances untouched.
    /// </summary>
    public IReadOnlyList<int>? SkipInstances { get; init; }

    /// <summary>
    /// Optional component scope in an assembly.
    /// </summary>
    public string? ComponentPath { get; init; }
}
