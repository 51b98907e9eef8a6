namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>How candidate edges are ranked when one is picked by rule.</summary>
public enum EdgeRank
{
    None,
    Longest,
    Shortest,
    LargestRadius,
    SmallestRadius,
    Direction,
}
