namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// How far the extractor reads each part's own feature tree.
/// </summary>
public enum FeatureTreeDetail
{
    /// <summary>
    /// Unnamed features are collapsed into one aggregate per subtree;
    /// named and organizational features are kept and recursed into.
    /// </summary>
    Identity,

    /// <summary>
    /// Identity plus each branch feature's own driving parameters on
    /// its representative row.
    /// </summary>
    OwnParameters,

    /// <summary>No folding: every feature becomes its own node.</summary>
    Full,
}
