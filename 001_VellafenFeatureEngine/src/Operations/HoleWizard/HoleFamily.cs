namespace Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>The Hole Wizard hole family (its numeric value is the host's general hole type); Ansi, Drilled and Tapped classify holes read back from existing features.</summary>
public enum HoleFamily
{
    Counterbore,
    Countersink,
    Simple,
    Tap,
    PipeTap,
    Legacy,
    Ansi,
    Drilled,
    Tapped,
}
