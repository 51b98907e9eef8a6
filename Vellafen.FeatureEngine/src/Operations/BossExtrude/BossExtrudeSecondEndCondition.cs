namespace Vellafen.FeatureEngine.Operations.BossExtrude;

/// <summary>Where the second direction of a boss extrude ends; None for one direction only.</summary>
public enum BossExtrudeSecondEndCondition
{
    None,
    Blind,
    ThroughAll,
}
