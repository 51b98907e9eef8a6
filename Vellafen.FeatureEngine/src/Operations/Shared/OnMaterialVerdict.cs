namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Whether a placement point sits on material.</summary>
public enum OnMaterialVerdict
{
    Unchecked,
    OnMaterial,
    OverVoid,
    Moved,
}
