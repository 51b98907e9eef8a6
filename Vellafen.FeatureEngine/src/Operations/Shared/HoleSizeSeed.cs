namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Where the size a hole is edited from came from.</summary>
public enum HoleSizeSeed
{
    Default,
    DrilledHole,
    HoleWizardSize = DrilledHole,
    SketchedCircle,
}
