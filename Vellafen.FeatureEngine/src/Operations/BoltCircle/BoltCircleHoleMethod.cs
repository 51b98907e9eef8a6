namespace Vellafen.FeatureEngine.Operations.BoltCircle;

/// <summary>How the holes of a bolt circle are made.</summary>
public enum BoltCircleHoleMethod
{
    Auto,
    HoleWizard,
    CutExtrude,
}
