using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>One hole group a <c>callout_title_holes</c> marker calls out: a cylindrical wall
/// of one diameter where the volume's authored holes lie along one shared, unsigned axis —
/// the head-face vocabulary. <c>CalledOut</c> is true where a slot's count sentence
/// (<c>&lt;count&gt; X <c>&lt;symbol&gt;</c> <c>&lt;dia&gt;</c>±tol</c>) already names the group.</summary>
public readonly record struct HoleCalloutTarget(
    double DiameterMm,
    Vec3? Axis,
    int Holes,
    bool CalledOut);

public readonly record struct HoleCalloutResult(
    int Added,
    int Groups,
    IReadOnlyList<HoleCalloutTarget> Targets)
{
    /// <summary>
    /// Zero counts and an empty target list, so callers never get a null result or null targets.
    /// </summary>
    public static HoleCalloutResult None { get; } = new(0, 0, Array.Empty<HoleCalloutTarget>());
}
