namespace Vellafen.FeatureEngine.Operations.CombineBodies;

/// <summary>What combining bodies does with them.</summary>
public enum CombineOperation
{
    Add,
    Subtract,
    Common,
}
