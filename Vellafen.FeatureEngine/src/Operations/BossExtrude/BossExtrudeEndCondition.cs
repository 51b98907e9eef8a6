namespace Vellafen.FeatureEngine.Operations.BossExtrude;

/// <summary>Where the first direction of a boss extrude ends.</summary>
public enum BossExtrudeEndCondition
{
    Blind,
    ThroughAll,
    UpToNext,
    UpToSurface,
    MidPlane,
}
