namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// SolidWorks version adapter — lets the engine work against a stable,
/// version-independent contract while per-version implementations report
/// which SolidWorks release they target.
/// </summary>
public interface ISolidWorksApiAdapter
{
    /// <summary>
    /// The SolidWorks release year this adapter targets.
    /// </summary>
    int SolidWorksAdapterTargetYear { get; }
}
