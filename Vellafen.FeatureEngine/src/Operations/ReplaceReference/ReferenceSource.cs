namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>Which kind of new reference a replacement supplies.</summary>
public enum ReferenceSource
{
    Plane,
    Face,
    Edges,
}
