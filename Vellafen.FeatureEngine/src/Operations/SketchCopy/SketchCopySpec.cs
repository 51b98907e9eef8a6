using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SketchCopy;

/// <summary>Normalized input for <c>sketch_copy_entities</c>.</summary>
/// <remarks>
/// Copies the named segments to <c>(DestXMm, DestYMm)</c> (or by a delta from the
/// base point) using copy mode on <c>IModelDocExtension.MoveOrCopy</c>.
/// </remarks>
public sealed record SketchCopySpec : IFeatureTargetedSpec
{
    /// <inheritdoc />
    public string? TargetFeatureName => SketchName;

    /// <summary>Optional sketch feature name.</summary>
    public string? SketchName { get; init; }

    /// <summary>Optional master-sketch PID; identifies the sketch alongside <see cref="SketchName"/>.</summary>
    public string? SketchPid { get; init; }

    /// <summary>Required segment PIDs.</summary>
    public IReadOnlyList<string> SegmentPids { get; init; } = Array.Empty<string>();

    /// <summary>Number of copies; defaults to 1.</summary>
    public int NumCopies { get; init; } = 1;

    /// <summary>Base pivot X in millimetres; defaults to 0.0.</summary>
    public double BaseXMm { get; init; }

    /// <summary>Base pivot Y in millimetres; defaults to 0.0.</summary>
    public double BaseYMm { get; init; }

    /// <summary>Base pivot Z in millimetres; defaults to 0.0.</summary>
    public double BaseZMm { get; init; }

    /// <summary>Destination X in millimetres.</summary>
    public double DestXMm { get; init; }

    /// <summary>Destination Y in millimetres.</summary>
    public double DestYMm { get; init; }

    /// <summary>Destination Z in millimetres.</summary>
    public double DestZMm { get; init; }

    /// <summary>
    /// When true, sketch relations on the entities remain attached (SolidWorks <c>keepRelations</c>).
    /// The input normalizer defaults it to true.
    /// </summary>
    public bool KeepRelations { get; init; }
}
