namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>The kind of component pattern.</summary>
public enum ComponentPatternKind
{
    Linear,
    Circular,
    PatternDriven,
    Curve,
}
