namespace Vellafen.FeatureEngine.Operations.LoftBoss;

/// <summary>How far a loft guide curve reaches.</summary>
public enum LoftGuideCurveInfluence
{
    ToNextGuide,
    ToNextSharpEdge,
    ToNextEdge,
    Global,
}
