namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// How an edit changes a held circular hole's shape.
/// </summary>
public enum HoleEditStrategy
{
    /// <summary>
    /// The named strategies each edit the hole through the feature that produced it.
    /// </summary>
    HoleWizard,

    SimpleHole,

    CircleSketch,

    RevolveRadialDim,

    /// <summary>
    /// A hole that cannot be edited reliably in place, so the edit is refused rather
    /// than executed.
    /// </summary>
    Unsupported,
}
