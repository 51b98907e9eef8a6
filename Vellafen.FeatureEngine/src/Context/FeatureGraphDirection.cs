namespace Vellafen.FeatureEngine.Context;

/// <summary>One direction of the feature-relation graph. Consumers walk it with <see cref="FeatureGraphWalk.Walk{TNode}"/>.</summary>
public enum FeatureGraphDirection
{
    /// <summary>Toward the features built on top: what a change to a node can consume.</summary>
    Downstream,

    /// <summary>Toward the features this document builds on: what a node depends on.</summary>
    Upstream,
}
