namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>Where a Hole Wizard hole ends.</summary>
public enum HoleEndCondition
{
    Blind,
    ThroughAll,
}
