namespace Vellafen.FeatureEngine.Operations.SketchSplit;

/// <summary>Whether a split entity is open or closed.</summary>
public enum SketchSplitMode
{
    Open,
    Closed,
}
