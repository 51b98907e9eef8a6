/*
 * Immutable record carrying one parsed sketch_extend request, built by the normalizer after all
 * required fields pass. TargetFeatureName maps the shared targeted-spec interface onto the sketch
 * name. As a record, it compares by value and supports with-expressions.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchExtend;

/// <summary>
/// Parameters for extending one sketch line, identified by its segment PID, toward a
/// picked point.
///
/// <b>Implements <see cref="IFeatureTargetedSpec"/></b> through
/// <see cref="TargetFeatureName"/>, which is the sketch name.
///
/// <b>Why a pick point and not just a PID.</b>
/// A PID identifies the entity; it does not say <i>which end</i> to extend. The pick
/// point lies near the endpoint to extend, in the direction of the target boundary.
/// </summary>
public sealed record SketchExtendSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// Computed on each read, so a with-expression that changes SketchName changes the target too.
    /// </summary>
    public string TargetFeatureName => SketchName;

    public required string SketchName { get; init; }
    /// <summary>
    /// Marked required, so it must appear in every initializer, yet it may be null; the normalizer
    /// passes through whatever the sketch-target parser returned.
    /// </summary>
    public required string? SketchPid { get; init; }

    /// <summary>Segment PID from <c>get_sketch_introspection</c> (<c>segments[].pid</c>).</summary>
    public string SegmentPid { get; init; } = "";

    /// <summary>
    /// The pick point, in millimetres: near the endpoint to extend, in the direction of
    /// the target boundary.
    /// </summary>
    public required double PickXMm { get; init; }
    public required double PickYMm { get; init; }

    /// <summary>
    /// Z in millimetres; 0 when the input omits it.
    /// </summary>
    public double PickZMm { get; init; }
}
