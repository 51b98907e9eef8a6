namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// The reach each <see cref="FeatureTreeDetail"/> tier buys — named once here
/// so its gating call sites read as what they gate.
/// </summary>
internal static class FeatureTreeDetailReach
{
    /// <summary>
    /// Whether the tier reads a node's own declared parameters at all — true
    /// for every tier above Identity.
    /// </summary>
    public static bool ReadsOwnParameters(this FeatureTreeDetail detail) => detail is not FeatureTreeDetail.Identity;

    /// <summary>
    /// Whether the tier opens each feature's incoming references and names
    /// the features they point at — only the Full tier does.
    /// </summary>
    public static bool ResolvesWhatAFeaturePointsAt(this FeatureTreeDetail detail) => detail is FeatureTreeDetail.Full;
}
