namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>The tangency a loft keeps at its start or end profile.</summary>
public enum LoftEndTangency
{
    None,
    NormalToProfile,
    AllFaces,
}
