namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Whether the material under a placement was checked.</summary>
public enum PlacementMaterial
{
    NotProbed,
    Unchecked,
    OnMaterial,
}
