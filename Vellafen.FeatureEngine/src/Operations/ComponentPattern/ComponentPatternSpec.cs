using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>
/// One request to pattern component instances, named by the shape it produces.
/// <see cref="Kind"/> decides what the spacing fields mean.
/// </summary>
public sealed record ComponentPatternSpec
{
    /// <summary>
    /// Kind decides which spacing fields are read and how many instances one seed is expected to
    /// yield.
    /// </summary>
    public ComponentPatternKind Kind { get; init; }

    /// <summary>One or more member components.</summary>
    public IReadOnlyList<string> ComponentPaths { get; init; } = [];

    /// <summary>The entity the instances repeat along.</summary>
    public string Reference { get; init; } = "";

    /// <summary>
    /// Total instances along the pattern, seed included.
    /// </summary>
    public int Count { get; init; }

    /// <summary>
    /// Read as the pitch between neighbouring instances in the single-direction linear readback,
    /// where copy n is expected at n times this value.
    /// </summary>
    public double SpacingMm { get; init; }
    public bool EqualSpacing { get; init; }
    /// <summary>
    /// The ring readback only runs when this is at least 360 with equal spacing, so partial arcs
    /// are never measured.
    /// </summary>
    public double AngleDeg { get; init; }
    public bool Reverse { get; init; }

    /// <summary>Second direction of a <see cref="ComponentPatternKind.Linear"/> pattern.</summary>
    public string? Reference2 { get; init; }

    /// <summary>Instances along the second direction; 1 for a one-direction pattern.</summary>
    public int Count2 { get; init; } = 1;

    /// <summary>
    /// The second-direction fields only apply to a linear pattern with Reference2 set.
    /// </summary>
    public double Spacing2Mm { get; init; }
    public bool Reverse2 { get; init; }

    /// <summary>
    /// <see cref="ComponentPatternKind.PatternDriven"/> only: put each instance in
    /// the same orientation as its seed rather than following the pattern member.
    /// </summary>
    public bool? AlignToSeed { get; init; }

    /// <summary>
    /// How many new instances one seed yields, the seed itself not counted. For a
    /// linear pattern this covers both directions: the product of their counts,
    /// less the seed.
    /// </summary>
    public int ExpectedInstancesPerSeed => Kind switch
    {
        ComponentPatternKind.Linear => Count * System.Math.Max(1, Count2) - 1,

        // One instance per driving instance, however many seeds matched — the driving
        // pattern decides both.
        ComponentPatternKind.PatternDriven => 0,

        _ => Count - 1,
    };
}
