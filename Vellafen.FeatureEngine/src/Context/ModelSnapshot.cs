using System;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One feature of the part's design tree — a name, the SolidWorks feature type behind
/// it, whether it is suppressed, and the design facts already known about it.
/// </summary>
/// <param name="Facts">
/// What is already known about this feature. Empty when nothing extra is known.
/// </param>
public sealed record ModelSnapshotFeature(
    string Name,
    string TypeName,
    bool? Suppressed,
    IReadOnlyList<string> Facts);

/// <summary>
/// One model dimension at the time of the snapshot — the value SolidWorks reports for
/// it, its unit, and whether something drives it.
/// </summary>
public sealed record ModelSnapshotDimension(
    string Name,
    double Value,
    string Unit,
    bool? Driven = null);

/// <summary>
/// The model's own tree and dimensions, captured at a point in time — the baseline a
/// verification builds on rather than re-deriving.
/// </summary>
/// <param name="DetailCaveat">
/// What this snapshot cannot promise, when the tree may not be the whole truth.
/// </param>
public sealed record ModelSnapshot(
    string Id,
    string DocumentTitle,
    DateTimeOffset TakenAtUtc,
    IReadOnlyList<ModelSnapshotFeature> Features,
    IReadOnlyList<ModelSnapshotDimension> Dimensions,
    string? DetailCaveat = null);
