using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Base
{
    /// <summary>The measured spatial summaries of a model's features, with a
    /// flag telling whether the measurement was cut short.</summary>
    public readonly record struct FeatureSpatialSnapshot(
        IReadOnlyList<FeatureSpatialIndex.FeatureSpatialSummary> Features,
        bool Truncated = false)
    {
        /// <summary>
        /// False when there are no features or the walk was truncated: either
        /// way the set is missing pieces and an empty result proves nothing —
        /// callers must not infer "nothing was built".
        /// </summary>
        public bool IsMeasured => Features != null && !Truncated;
    }

    /// <summary>
    /// Spatial corroboration of one created feature: the engine's expectation
    /// together with the spatial snapshots taken before and after the feature.
    /// </summary>
    public readonly record struct SpatialOutcomeProbe(
        /// <summary>The engine's predicted spatial outcome.</summary>
        SpatialExpectation Expectation,

        /// <summary>The snapshot measured before the feature.</summary>
        FeatureSpatialSnapshot Before,

        /// <summary>The snapshot measured after the feature.</summary>
        FeatureSpatialSnapshot After,

        /// <summary>The feature's name — diagnostics only.</summary>
        string FeatureName);

    /// <summary>
    /// The model's own predicted spatial outcome for one feature create —
    /// captured in the engine, where the before/after bounding boxes are
    /// measured, so a consumer verifies the result against the engine's
    /// expectation rather than measuring child geometry relationships itself.
    /// </summary>
    public sealed record SpatialExpectation(
        /// <summary>The target's box (mm).</summary>
        double[] TargetBoxMm,

        /// <summary>Slack (mm) — the model's positional tolerance.</summary>
        double ToleranceMm,

        /// <summary>Reporting text naming target and expectation.</summary>
        string Description,

        /// <summary>How the target's and the new geometry's boxes must relate.</summary>
        SpatialFit Fit = SpatialFit.Intersects);
}
