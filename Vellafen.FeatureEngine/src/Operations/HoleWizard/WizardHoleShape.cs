namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>The hole shape a Hole Wizard feature reports.</summary>
public enum WizardHoleShape
{
    Unknown,
    CounterBore,
    CounterSink,
    Hole,
    Tap,
    PipeTap,
    LegacySimple,
    LegacyCounterBored,
    LegacyCounterSunk,
    LegacyCounterDrilled,
    LegacyTapered,
    CounterBoreSlot,
    CounterSinkSlot,
    HoleSlot,
}
