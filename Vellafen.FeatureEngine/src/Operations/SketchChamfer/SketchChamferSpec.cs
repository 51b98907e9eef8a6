using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchChamfer;

/// <summary>
/// A sketch chamfer — bevels the corner between two connected segments of an existing sketch
/// via <c>ISketchManager.CreateChamfer</c>.
///
/// It edits EXISTING sketch geometry in place; readback is a sketch-segment delta.
///
/// The mode follows the request: <c>distanceMm</c> alone = distance+angle with the default 45°;
/// <c>distanceMm + distance2Mm</c> = distance+distance; <c>distanceMm + angleDeg</c> =
/// distance+angle with a custom angle.
/// </summary>
public sealed record SketchChamferSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// Sketch edits are targeted by sketch name; null when only a pid was given.
    /// </summary>
    public string TargetFeatureName => SketchName;

    /// <summary>The sketch to edit — a chamfer modifies an existing sketch.</summary>
    public string? SketchName { get; init; }

    /// <summary>
    /// Alternative sketch identifier; name or pid is resolved when entering the sketch edit.
    /// </summary>
    public string? SketchPid { get; init; }

    /// <summary>The two sketch-segment pids whose shared corner is chamfered.</summary>
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The chamfer kind derived from the request — <c>DistanceDistance</c> iff the request supplied
    /// <c>distance2Mm</c>, otherwise <c>DistanceAngle</c>.
    /// </summary>
    public SketchChamferMode Mode { get; init; } = SketchChamferMode.DistanceAngle;

    /// <summary>The first chamfer distance (metres).</summary>
    public double DistanceMeters { get; init; }

    /// <summary>The second distance (metres) — only used under <c>DistanceDistance</c> (<c>distance2Mm</c>).</summary>
    public double Distance2Meters { get; init; }

    /// <summary>The chamfer angle (radians) — only used under <c>DistanceAngle</c>.</summary>
    public double AngleRadians { get; init; }
}

/// <summary>The two chamfer kinds.</summary>
public enum SketchChamferMode
{
    /// <summary>A distance chamfer at an angle (<c>distanceMm</c>, optionally with <c>angleDeg</c>).</summary>
    DistanceAngle,

    /// <summary>A two-distance chamfer (<c>distanceMm</c> + <c>distance2Mm</c>).</summary>
    DistanceDistance
}
