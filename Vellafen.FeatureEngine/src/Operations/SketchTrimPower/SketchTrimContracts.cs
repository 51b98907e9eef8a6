/*
 * Carries a power-trim request as immutable records. A spec picks one sketch by name or PID and
 * holds a list of trims. Each trim names a mode, a target segment PID, optional boundary PIDs and
 * optional pick coordinates in meters.
 */
namespace Vellafen.FeatureEngine.Operations.SketchTrimPower;

public sealed record SketchTrimSegmentPick
{
    public string SegmentPid { get; init; } = "";
    public double PickXMeters { get; init; }
    public double PickYMeters { get; init; }
    public double PickZMeters { get; init; }
}

public sealed record SketchTrimPick
{
    public SketchTrimPowerMode Mode { get; init; }
    public string SegmentPid { get; init; } = "";
    public string? BoundarySegmentPid { get; init; }
    public IReadOnlyList<string> BoundarySegmentPids { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> TargetSegmentPids { get; init; } = Array.Empty<string>();
    public IReadOnlyList<SketchTrimSegmentPick> Segments { get; init; } = Array.Empty<SketchTrimSegmentPick>();
    /// <summary>
    /// These coordinates are nullable, so an absent pick can be told apart from zero, unlike the
    /// non-nullable coordinates in SketchTrimSegmentPick.
    /// </summary>
    public double? PickXMeters { get; init; }
    public double? PickYMeters { get; init; }
    public double? PickZMeters { get; init; }
    public double? BoundaryPickXMeters { get; init; }
    public double? BoundaryPickYMeters { get; init; }
    public double? BoundaryPickZMeters { get; init; }
}

public sealed record SketchTrimPowerSpec : Vellafen.FeatureEngine.Contracts.IFeatureTargetedSpec
{
    /// <summary>
    /// Only SketchName feeds the targeted-feature name, so a spec identified by SketchPid alone
    /// yields null here.
    /// </summary>
    public string? TargetFeatureName => SketchName;

    /// <summary>
    /// Name of an existing sketch to edit.
    /// </summary>
    public string? SketchName { get; init; }

    /// <summary>
    /// Base64 PID of an existing sketch. Alternative to
    /// <see cref="SketchName"/>.
    /// </summary>
    public string? SketchPid { get; init; }

    public IReadOnlyList<SketchTrimPick> Trims { get; init; } = Array.Empty<SketchTrimPick>();
}
