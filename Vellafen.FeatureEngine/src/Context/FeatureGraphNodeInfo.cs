namespace Vellafen.FeatureEngine.Context;

/// <summary>Identity-relevant read-only view of the features reached during the current graph read.</summary>
public readonly record struct FeatureGraphNodeInfo(
    string Name,
    string TypeName,
    bool IsSketch,
    long Identity);
