using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchStretch;

/// <summary>
/// Stretches a sketch by dragging its geometry from a base point to a destination
/// point.
/// </summary>
/// <remarks>
/// Coordinates are caller-supplied in sketch mm.
/// </remarks>
public sealed record SketchStretchSpec : IFeatureTargetedSpec
{
    /// <inheritdoc />
    public string TargetFeatureName => SketchName;

    /// <summary>Name of the live sketch to stretch (e.g. "Sketch1").</summary>
    public string SketchName { get; init; } = null!;

    /// <summary>
    /// PID of the target sketch. When set, it identifies the exact sketch the edit
    /// is meant for.
    /// </summary>
    public string? SketchPid { get; init; }

    /// <summary>
    /// Pid strings (one per segment) for the sketch segments to move.
    /// </summary>
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();

    /// <summary>Base point X in millimetres.</summary>
    public double BaseXMm { get; init; }

    /// <summary>Base point Y in millimetres.</summary>
    public double BaseYMm { get; init; }

    /// <summary>Destination X in millimetres.</summary>
    public double DestXMm { get; init; }

    /// <summary>Destination Y in millimetres.</summary>
    public double DestYMm { get; init; }

    /// <summary>
    /// Whether existing relations are kept through the stretch.
    /// </summary>
    public bool KeepRelations { get; init; }
}
