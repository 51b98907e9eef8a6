using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Context;

/// <summary>The difference between two model snapshots of the same document. Lists are in snapshot order (after-order for the after-side lists, before-order for removed ones). Matching is by name.</summary>
public sealed record ModelSnapshotDelta(
    IReadOnlyList<ModelSnapshotFeature> AddedFeatures,
    IReadOnlyList<ModelSnapshotFeature> RemovedFeatures,
    IReadOnlyList<FeatureChange> ChangedFeatures,
    IReadOnlyList<DimensionChange> ChangedDimensions,
    int UnchangedFeatureCount)
{
    /// <summary>True when the two snapshots differ in any way worth reporting.</summary>
    public bool AnyChange => AddedFeatures.Count > 0 || RemovedFeatures.Count > 0 || ChangedFeatures.Count > 0 || ChangedDimensions.Count > 0;
}
