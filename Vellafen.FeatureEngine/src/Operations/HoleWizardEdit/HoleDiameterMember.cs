namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>The Hole Wizard data member a diameter is written to.</summary>
public enum HoleDiameterMember
{
    Diameter,
    HoleDiameter,
    ThruHoleDiameter,
    TapDrillDiameter,
    ThreadDiameter,
    MajorDiameter,
    MinorDiameter,
    CounterBoreDiameter,
    CounterSinkDiameter,
    CounterDrillDiameter,
}
