namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>The Hole Wizard hole family (its numeric value is the host's general hole type); Ansi classifies holes read back from existing features; Drilled and Tapped are what a hole read back without its wizard type is called, Simple and Tap.</summary>
public enum HoleFamily
{
    Counterbore,
    Countersink,
    Simple,
    Tap,
    PipeTap,
    Legacy,
    Ansi,
    Drilled = Simple,
    Tapped = Tap,
}
