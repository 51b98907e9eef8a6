namespace Vellafen.FeatureEngine.Base;

/// <summary>
/// Whether a dissolve keeps or removes the feature run it extracts bodies from.
/// </summary>
public enum AbsorbedSubFeatures
{
    /// <summary>
    /// Keep the feature run in the tree and promote the extracted bodies.
    /// </summary>
    Keep,
    /// <summary>
    /// Dissolve and remove the feature run, leaving its result as plain bodies.
    /// </summary>
    Remove,
}
