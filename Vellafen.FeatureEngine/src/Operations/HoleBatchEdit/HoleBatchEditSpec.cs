using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.HoleBatchEdit;

/// <summary>One hole in a <c>edit_hole_batch</c> batch.</summary>
public sealed record HoleBatchItem
{
    /// <summary>Hole feature name (or filter / DM id) of the hole to edit.</summary>
    public string FeatureName { get; init; } = "";
    /// <summary>New diameter for this hole, meters; 0 when none was given.</summary>
    public double DiameterMeters { get; init; }
    /// <summary>Standard hole-wizard size designation, e.g. "M3"; null when none was given.</summary>
    public string? Size { get; init; }
    /// <summary>This hole's own relative change; <see cref="RelativeMagnitude.None"/> when none was given.</summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;
}

/// <summary>
/// Typed form of <c>edit_hole_batch</c>'s input. A batch either shares one absolute or relative target
/// across all matched holes (<see cref="UniformDiameterMeters"/> / <see cref="Size"/> /
/// <see cref="Relative"/>) or gives each entry in <see cref="Edits"/> its own
/// (<see cref="HoleBatchItem.DiameterMeters"/> / <see cref="HoleBatchItem.Size"/> /
/// <see cref="HoleBatchItem.Relative"/>).
/// </summary>
public sealed record HoleBatchEditSpec : IAssemblyScopedBatchSpec, IComponentScopedSpec
{
    /// <summary>SQL LIKE filter on hole feature name, e.g. 'Tap-8-32%'. Null/empty for no name filter.</summary>
    public string? NameFilter { get; init; }
    /// <summary>Uniform diameter for every matched hole, meters. 0 when none was given.</summary>
    public double UniformDiameterMeters { get; init; }
    /// <summary>Standard hole-wizard size designation, e.g. "M3". Null when none was given.</summary>
    public string? Size { get; init; }
    /// <summary>A top-level relative instruction for the matched holes.</summary>
    public RelativeMagnitude Relative { get; init; } = RelativeMagnitude.None;
    /// <summary>
    /// Clamps the resolved diameter before it is written; <see cref="SizeBounds.None"/> when the
    /// caller asked for no bound.
    /// </summary>
    public SizeBounds Bounds { get; init; } = SizeBounds.None;
    /// <summary>Full component path e.g. "Sub1#1/Leaf#2"; required on assembly docs.</summary>
    public string? ComponentPath { get; init; }
    /// <summary>
    /// When <see langword="true"/> on an assembly, matches holes in every instance of
    /// <see cref="ComponentPath"/> across the document instead of exactly one. Ignored on a part.
    /// </summary>
    public bool AllComponents { get; init; }
    /// <summary>Per-hole overrides; an empty list means every matched hole shares the top-level target fields (uniform diameter, <see cref="Size"/> or <see cref="Relative"/>).</summary>
    public IReadOnlyList<HoleBatchItem> Edits { get; init; } = [];
}
