using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchRotate;

/// <summary>
/// Immutable input for one rotate call, built only by the normalizer.
/// </summary>
public sealed record SketchRotateSpec : IFeatureTargetedSpec
{
    /// <summary>
    /// Null when the sketch is targeted by PID alone.
    /// </summary>
    public string TargetFeatureName => SketchName;

    public string? SketchName { get; init; }
    public string? SketchPid { get; init; }

    /// <summary>Per-segment PIDs (preferred) so duplicate geometry does not mis-select.</summary>
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();

    /// <summary>Rotation center X in <b>sketch-plane</b> mm (same frame as segment coordinates).</summary>
    public double CenterXMm { get; init; }

    /// <summary>Rotation center Y in <b>sketch-plane</b> mm.</summary>
    public double CenterYMm { get; init; }

    /// <summary>Rotation center Z in mm; defaults to 0.</summary>
    public double CenterZMm { get; init; }

    /// <summary>
    /// Rotation axis X; defaults to 0. The axis components are passed as given to
    /// <c>IModelDocExtension.RotateOrCopy</c>.
    /// </summary>
    public double AxisXMm { get; init; }
    /// <summary>
    /// Rotation axis Y; defaults to 0.
    /// </summary>
    public double AxisYMm { get; init; }
    /// <summary>Rotation axis Z; defaults to 1 (rotation in the sketch plane).</summary>
    public double AxisZMm { get; init; } = 1.0;

    /// <summary>
    /// Degrees, counter-clockwise positive in the sketch plane; converted to radians only at the
    /// call.
    /// </summary>
    public double AngleDegrees { get; init; }

    public bool Copy { get; init; }
    /// <summary>
    /// Passed to RotateOrCopy even when Copy is false; the readback counts copies only when Copy is
    /// true.
    /// </summary>
    public int NumCopies { get; init; } = 1;
    public bool KeepRelations { get; init; }
}
